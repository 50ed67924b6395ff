using UnityShim;
using System.Collections;
using System.Collections.Generic;

public abstract class Board
{
	public class MuteKeyEventArgs : System.EventArgs
	{
		public MuteKeyEventArgs(int muteRow) { this.muteRow = muteRow; }
		public int muteRow;
	}

	public event System.EventHandler<MuteKeyEventArgs> MuteKeyEvent;
	public event System.EventHandler<MuteKeyEventArgs> MuteSelectionEvent;

	private const float MINIWIN_FLASH_FREQUENCY = 12f;
	
	private const float PIECE_Z_OFFSET = 2f;
	
	private const float HAS_MOVED_TIMESTEP = 0.05f;
	
	public const string SAVE_ALPHABET = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

	protected int		HOLE_ID;
	
	private int			m_numCellsX;
	
	private int			m_numCellsY;
	
	private Vector2		m_gridCells;
	
	protected Vector2	m_gridSize;
	
	protected Vector2	m_gridCellSize;
	
	private Vector2		m_gridInvSize;
	
	public bool		m_scissor;
	
	private Vector2		m_position;
	
	private BoardDescription m_description;
	
	private static Vector2	m_pieceSize;
	
	private static Vector2	m_pieceUVSize;
	
	public enum State
	{
		NORMAL,
		SELECT_HINT,
	}
	
	public delegate void BoardChangedEvent(Board board);

	protected abstract bool hasMuteButtons
	{
		get;
	}
	
	public virtual bool scissor
	{
		get
		{
			return m_scissor;
		}
		set
		{
			m_scissor = value;
		}
	}
	
	protected virtual bool hasHole
	{
		get
		{
			return true;
		}
	}
	
	protected virtual bool hasFinalPiece
	{
		get
		{
			return true;
		}
	}
		
	public bool IsMoving
	{
		get
		{
			foreach (Piece piece in m_pieces)
			{
				if (piece.IsMoving)
				{
					return true;
				}
			}
			return m_mover != null;
		}
	}
	
	public Vector2 position
	{
		get { return m_position; }
		set { m_position = value; }
	}
	
	public BoardDescription description
	{
		get { return m_description; }
	}
	
	public State state
	{
		get { return m_state; }
		set
		{
			State prev = m_state;
			m_state = value;
			if (m_state != prev)
			{
				OnStateExit(prev);
				OnStateEnter(m_state);
			}
		}
	}

	public WinStateArray solvedState
	{
		get { return m_solvedState; }
	}

	protected bool keySelectionActive
	{
		get { return m_keySelectionActive; }
		set
		{
			m_keySelectionActive = value;
			update_key_selection();
		}
	}
	
	protected Piece finalPiece
	{
		get { return m_finalPiece; }
	}

    protected int[,] grid
    {
        get { return m_grid; }
    }

	// Returns the number of tiles in the x direction.
	public int CountX
	{
		get { return m_numCellsX; }
	}

	// Returns the number of tiles in the y direction.
	public int CountY
	{
		get { return m_numCellsY; }
	}

	// Get the width of each tile (static over all instances called).
	public int TileWidth
	{
		get { return (int)m_pieceSize.x; }
	}

	// Get the height of each tile (static over all instances called).
	public int TileHeight
	{
		get { return (int)m_pieceSize.y; }
	}

	// Store the state of the board, i.e whether or not a tile is selected
	// and where their destination is.
	private State m_state;

	private bool[] m_muted;

	private Mover m_mover;

	private WinStateArray m_solvedState;

	protected CellReference m_holePosition;

	protected CellReference m_holeHome;

	protected CellReference m_keySelection;

	private bool m_keySelectionActive;

	protected List<Piece> m_pieces;

	private Piece m_finalPiece;

	private int[,] m_grid;

	private System.Random m_shufflerRandom;

	private bool m_frozen;

	public bool frozen
	{
		get { return m_frozen; }
		set
		{
			m_frozen = value;
			if (m_frozen)
			{
				clear_touch_selection();
			}
		}
	}

	public bool showFinalPiece
	{
		get
		{
			bool returnMe = false;
			if (m_finalPiece != null)
			{
				returnMe = m_finalPiece.enabled;
			}
			return returnMe;
		}
		set
		{
			if (m_finalPiece != null)
			{
				m_finalPiece.enabled = value;
			}
		}
	}

	/// <summary>
	/// Encodes the grid row by row, one SAVE_ALPHABET character per cell id. A 3x3 board with the
	/// hole at home gives "012345678". The alphabet has 62 characters, so boards above 62 cells
	/// throw.
	/// </summary>
	public string layout
	{
		get
		{
			int	total = CountX * CountY;
			if (total > SAVE_ALPHABET.Length)
			{
				throw new System.InvalidOperationException("Attempt to Serialise with insufficient alphabet");
			}

			char[] result = new char[total];
			int	index = 0;
			
			for (int y = 0; y < CountY; ++y)
			{
				for (int x = 0; x < CountX; ++x)
				{
					int cell = m_grid[x, y];
					
					result[index++] = SAVE_ALPHABET[cell];
				}
			}

			return new string(result);
		}

		// Rejects a string of the wrong length, an unknown character, or any id that is missing.
		// Because the length must equal the cell count, a missing id means another id is
		// duplicated. The grid is replaced only after every check passes, so a failed set leaves
		// the board unchanged.
		set
		{
			int	total = CountX * CountY;
			if (total > SAVE_ALPHABET.Length)
			{
				throw new System.InvalidOperationException("Attempt to Serialise with insufficient alphabet");
			}
			if (value.Length != total)
			{
				string error = string.Format("Wrong number of characters in layout string '{2}' to specify the board.  Found: {0}. Expected {1}",
				                             value.Length, total, value);
				throw new System.InvalidOperationException(error);
			}

			bool[] flags = new bool[total];
			for (int i = 0; i < total; ++i)
			{
				flags[i] = false;
			}

			int[,] grid = new int[CountX, CountY];
			
			for (int r = 0; r < value.Length; ++r)
			{
				int x = r % CountX;
				int y = r / CountX;
				char id = value[r];

				// A character whose alphabet index is at or above the cell count is rejected too.
				int cell = SAVE_ALPHABET.IndexOf(id);
				if (cell == -1 || cell >= total)
				{
					throw new System.InvalidOperationException("Unexpected character found in board layout string");
				}
				flags[cell] = true;
				grid[x, y] = cell;
			}

			for (int i = 0; i < total; ++i)
			{
				if (flags[i] == false)
				{
					throw new System.InvalidOperationException("Not all tile positions were specified in the board layout");
				}
			}

			m_grid = grid;
			// PositionBoard also finds the new hole position from the grid, so the loaded layout
			// needs no separate hole field.
			PositionBoard(true);
			OnBoardChanged();
		}
	}

	/// <summary>
	/// Saves only tiles muted on their own. Tiles in a muted row are left out, because the row
	/// state is restored separately through muteState.
	/// </summary>
	public string mutePieces
	{
		get
		{
			int	total = CountX * CountY;
			if (total > SAVE_ALPHABET.Length)
			{
				throw new System.InvalidOperationException("Attempt to use mutePieces with insufficient alphabet");
			}

			System.Text.StringBuilder result = new System.Text.StringBuilder();
			foreach (Piece piece in m_pieces)
			{
				if (piece.Muted)
				{
					if (!RowMuted(piece.CurReference.y))
					{
						result.Append(SAVE_ALPHABET[piece.id]);
					}
				}
			}

			return result.ToString();
		}

		// A null or empty string leaves every current mute as it is. The setter only adds mutes
		// and never clears them.
		set
		{
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			int	total = CountX * CountY;
			if (total > SAVE_ALPHABET.Length)
			{
				throw new System.InvalidOperationException("Attempt to use mutePieces with insufficient alphabet");
			}

			foreach (Piece piece in m_pieces)
			{
				char id = SAVE_ALPHABET[piece.id];
				if (value.IndexOf(id) >= 0)
				{
					piece.Muted = true;
				}
			}
			OnBoardChanged();
		}
	}

	public bool isSane
	{
		get
		{
			return is_sane_grid(m_grid, m_holePosition);
		}
	}

	protected CellReference find_piece(int[,] grid, int pieceID)
	{
		for (int y = 0; y < m_numCellsY; ++y)
		{
			for (int x = 0; x < m_numCellsX; ++x)
			{
				if (grid[x,y] == pieceID)
				{
					return new CellReference(x,y);
				}
			}
		}

		return CellReference.INVALID;
	}

	public event System.EventHandler BoardChanged;

	public Board(BoardDescription description)
	{
		Debug.Log("Begin Board construct");

		m_state = State.NORMAL;

		m_description = description;

		m_numCellsX = description.cellCount.x;
		m_numCellsY = description.cellCount.y;

		// The hole id is the last index. On a 4x4 board it is 15, the home cell at the bottom
		// right, so the row-major home order puts it last.
		HOLE_ID = m_numCellsX * m_numCellsY - 1;

		m_gridSize = new Vector2(description.size.x, description.size.y);
		m_gridInvSize = new Vector2(1 / m_gridSize.x, 1 / m_gridSize.y);

		m_gridCells = new Vector2(description.cellCount.x, description.cellCount.y);

		m_gridCellSize = new Vector2(m_gridSize.x / m_numCellsX, m_gridSize.y / m_numCellsY);

		// Integer division happens before the cast, so a 512-pixel tileset over 3 cells gives 170,
		// not 170.67. The value is static, so the latest board built sets TileWidth for every
		// board.
		m_pieceSize = new Vector2((float)(TileSetBase.current.width / m_numCellsX), (float)(TileSetBase.current.height / m_numCellsY));
		m_pieceUVSize = new Vector2(1 / (float)m_numCellsX, 1 / (float)m_numCellsY);

		m_muted = new bool[m_numCellsY];

		TheControls.instance.RegisterHandler(TheControls.eEvent.BEGIN_DRAG, OnBeginDrag);
		TheControls.instance.RegisterHandler(TheControls.eEvent.END_DRAG, OnEndDrag);
		TheControls.instance.RegisterHandler(TheControls.eEvent.DRAGGED, OnDragged);
		TheControls.instance.RegisterHandler(TheControls.eEvent.CLICK_DOWN, OnClickDown);
		TheControls.instance.RegisterHandler(TheControls.eEvent.CLICK_UP, OnClickUp);
		TheControls.instance.RegisterHandler(TheControls.eEvent.DOUBLE_CLICK, OnDoubleClick);
		TheControls.instance.RegisterHandler(TheControls.eEvent.SELECTED_ITEM_UP, OnSelectionUp);
		TheControls.instance.RegisterHandler(TheControls.eEvent.SELECTED_ITEM_DOWN, OnSelectionDown);
		TheControls.instance.RegisterHandler(TheControls.eEvent.SELECTED_ITEM_LEFT, OnSelectionLeft);
		TheControls.instance.RegisterHandler(TheControls.eEvent.SELECTED_ITEM_RIGHT, OnSelectionRight);
		TheControls.instance.RegisterHandler(TheControls.eEvent.SELECT_ITEM, OnSelected);

		m_solvedState = new WinStateArray(CountX * CountY);

		m_shufflerRandom = new System.Random();
		
		if (hasHole)
		{
			m_holeHome = new CellReference(m_numCellsX - 1, m_numCellsY - 1);
		}
		else
		{
			m_holeHome = CellReference.INVALID;
		}

		// These Piece settings are static and shared by every board, so building a board changes
		// them for all pieces.
		Piece.springForce = description.springForce;
		Piece.dampingRatio = description.dampingRatio;
		Piece.maximumTileDimension = Mathf.Max(m_pieceSize.x, m_pieceSize.y);
		
		CreatePieces();

		InitialiseGrid();

		m_scissor = false;
	}

	public void Start()
	{
	}

	public virtual void OnUpdate()
	{
		// Both keys must be held at once. The mask compares against the pair, so either key alone
		// does nothing.
		if ((Input.allKeys & (KeyCode.Escape | KeyCode.R)) == (KeyCode.Escape | KeyCode.R))
		{
			if (TheGame.instance.cheatsEnabled)
			{
				if (!IsSolved())
				{
					SetSolved();
					Debug.Log("Cheating to level complete");
				}
			}
		}

		check_piece_update_states();

		float deltaT = TheTime.instance.delta_time;
		foreach (Piece piece in m_pieces)
		{
			piece.Update(deltaT);
		}

		// MiniWin flashing. We know how long we are on for (10 seconds or whatever) but its just a case of representing it on the tiles.
		// This can all be done with one state (well, 2, but one that is global) which can then be read by the individual tiles in their Update() function..
		// We just work out what state the miniwin flash is in (off/on) and set the state so that it can be read in the optimised function. This is a slight
		// compromise over the way we used to blend the vertex colours, but its probably all a lot quicker.
		{
			// The flash toggles each 1/12 s, so each on/off cycle lasts 1/6 s. It is one global
			// state, so every MiniWin tile flashes in step.
			float flashTime = (TheTime.instance.world_time * MINIWIN_FLASH_FREQUENCY);
			bool flashState = ((int)flashTime & 1) == 0;
			Piece.flashState = flashState;
		}

	}

    // Make sure we clean up after this board
    public virtual void Terminate()
    {
        TheControls.instance.RemoveHandler(TheControls.eEvent.SELECT_ITEM, OnSelected);
        TheControls.instance.RemoveHandler(TheControls.eEvent.SELECTED_ITEM_RIGHT, OnSelectionRight);
        TheControls.instance.RemoveHandler(TheControls.eEvent.SELECTED_ITEM_LEFT, OnSelectionLeft);
        TheControls.instance.RemoveHandler(TheControls.eEvent.SELECTED_ITEM_DOWN, OnSelectionDown);
        TheControls.instance.RemoveHandler(TheControls.eEvent.SELECTED_ITEM_UP, OnSelectionUp);
        TheControls.instance.RemoveHandler(TheControls.eEvent.DOUBLE_CLICK, OnDoubleClick);
        TheControls.instance.RemoveHandler(TheControls.eEvent.CLICK_UP, OnClickUp);
        TheControls.instance.RemoveHandler(TheControls.eEvent.CLICK_DOWN, OnClickDown);
        TheControls.instance.RemoveHandler(TheControls.eEvent.DRAGGED, OnDragged);
        TheControls.instance.RemoveHandler(TheControls.eEvent.END_DRAG, OnEndDrag);
        TheControls.instance.RemoveHandler(TheControls.eEvent.BEGIN_DRAG, OnBeginDrag);

        foreach (Piece p in m_pieces)
        {
            p.Term();
        }
        m_pieces.Clear();
        if (m_finalPiece != null)
        {
            m_finalPiece.Term();
            m_finalPiece = null;
        }
    }
	
    public virtual void Restart()
    {
    }
	
	protected virtual void OnStateExit(State state)
	{
	}
	
	protected virtual void OnStateEnter(State state)
	{
	}

	/// <summary>
	/// Fills the grid with a random permutation of all ids, hole included, drawing without
	/// replacement. This does not check solvability, so about half the results fail is_sane_grid.
	/// Shuffle is the method that keeps a board solvable.
	/// </summary>
	public void Randomise(bool snap)
	{
		// Build a list of grid positions
		List<int> pieces = new List<int>();
		for (int i = 0; i < CountX* CountY; ++i)
		{
			pieces.Add(i);
		}

		for (int y = 0; y < CountY; ++y)
		{
			for (int x = 0; x < CountX; ++x)
			{
				int randomIndex = m_shufflerRandom.Next(pieces.Count);
				int selection = pieces[randomIndex];

				m_grid[x, y] = selection;
				pieces.RemoveAt(randomIndex);
			}
		}

		PositionBoard(snap);
		OnBoardChanged();
	}

	public virtual void Render(float zValue)
	{
		foreach (Piece piece in m_pieces)
		{
			piece.Render(position, zValue - PIECE_Z_OFFSET);
		}
		
		if (m_finalPiece != null)
		{			
			m_finalPiece.Render(position, zValue - PIECE_Z_OFFSET);
		}
	}
	
	private void CreatePieces()
	{
		int count = (m_numCellsX * m_numCellsY) - (hasHole ? 1 : 0);
		
		m_pieces = new List<Piece>(m_numCellsX * m_numCellsY);
		for (int i = 0; i < count; ++i)
		{			
			Piece piece = new Piece(i, m_pieceSize);
			m_pieces.Add(piece);
		}

		if (hasHole && hasFinalPiece)
		{
			m_finalPiece = new Piece(HOLE_ID, m_pieceSize);
			m_finalPiece.enabled = false;
		}
		else
		{
			m_finalPiece = null;
		}
	}

	/// <summary>
	/// Random legal moves from the solved grid always give a solvable layout. A step does nothing
	/// when no piece can move, so fewer than numSteps moves may be made.
	/// </summary>
	public void Shuffle(int numSteps)
	{
		// Start with a solved layout
		InitialiseGrid();

		// Then perform a number of random moves
		for (int step = 0; step < numSteps; ++step)
		{
			Selection selection = GetAllMoveablePieces();
			if (selection.count > 0)
			{
				int index = m_shufflerRandom.Next(selection.count);
				Piece piece = selection[index];
				
				// MovePiece slides every tile between this one and the hole, so a single step can
				// shift several tiles.
				MovePiece(piece.CurReference);
				// MovePiece changes only the grid; positioning the pieces brings their current cells
				// up to date for the next step.
				PositionBoard(true);
			}
		}
		
		PositionBoard(true);
		OnBoardChanged();
	}

	public void SetBar(int x, int y, Bar bar)
	{
		Piece piece = GetPieceFromHome(x, y);
		if (piece != null)
		{
			piece.Bar = bar;
		}
	}

	public Bar GetBar(int x, int y)
	{
		Bar returnMe = null;
		Piece piece = GetPiece(x, y);
		if (piece != null)
		{
			returnMe = piece.Bar;
		}
		return returnMe;
	}

	public void MuteRow(int rowNo, bool isMuted)
	{
		do_mute_row(rowNo, isMuted);
		OnBoardChanged();
	}

	public bool RowMuted(int rowNo)
	{
		return m_muted[rowNo];
	}

	private void do_mute_row(int rowNo, bool isMuted)
	{
		for (int i = 0; i < CountX; ++i)
		{
			Piece piece = GetPiece(i, rowNo);
			if (piece != null)
			{
				piece.Muted = isMuted;
			}
		}
		m_muted[rowNo] = isMuted;
	}

	/// <summary>
	/// Bit i of the value mutes row i, so 5 mutes rows 0 and 2. Bits at or above CountY are
	/// ignored.
	/// </summary>
	public uint muteState
	{
		set
		{
			for (int i = 0; i < CountY; ++i)
			{
				bool muted = (value & 1 << i) != 0;
				do_mute_row(i, muted);
			}
			OnBoardChanged();
		}
	}

	// Take a WinStateArray and apply it to the Pieces so we know what to flash
	public void SetMiniWinState(WinStateArray winningBits)
	{
		// Sanity check
		if(winningBits.Length != m_solvedState.Length)
			return;

		// Set our pieces
		for(int i=0; i < winningBits.Length; ++i)
		{
			// No pieces for the background?
			if(i < m_pieces.Count)
			{
				// Are we in a winning bit or not? The optimised render function will display winning tiles in a different
				// way until the group is finished.
				if(winningBits[i])
				{
					m_pieces[i].MiniWin = true;
				}
				else
				{
					m_pieces[i].MiniWin = false;
				}
			}
		}
	}

	private void InitialiseGrid()
	{
		m_grid = new int[m_numCellsX, m_numCellsY];

		int pieceID = 0;
		for (int y = 0; y < m_numCellsY; ++y)
		{
			for (int x = 0; x < m_numCellsX; ++x)
			{
				// pieceID still counts up at the hole cell, so on a board with no hole it matches
				// the cell index. On a board with a hole, the hole cell comes last, so no later
				// piece is skipped.
				if (x != m_holeHome.x || y != m_holeHome.y)
				{
					Piece piece = m_pieces[pieceID];
					piece.HomeReference = new CellReference(x, y);
					
					TexturePiece(x, y, piece);
					
					m_grid[x, y] = piece.id;
				}
				++pieceID;
			}
		}

		m_holePosition = m_holeHome;
		if (hasHole)
		{
			m_grid[m_holeHome.x, m_holeHome.y] = HOLE_ID;
			
			if (m_finalPiece != null)
			{
				m_finalPiece.HomeReference = m_holeHome;
				
				TexturePiece(m_holeHome.x, m_holeHome.y, m_finalPiece);
			}
		}

		PositionBoard(true);
		// Setting keySelectionActive runs update_key_selection, which clears Selected on every
		// piece.
		keySelectionActive = false;
		m_keySelection = new CellReference(0, 0);
	}

	/// <summary>
	/// A cell with no piece is taken to be the hole. The hole's slot in the solved state is set
	/// here by hand, because the hole has no Piece to update.
	/// </summary>
	protected virtual void PositionBoard(bool snapPosition)
	{		
		for (int y = 0; y < m_numCellsY; ++y)
		{
			for (int x = 0; x < m_numCellsX; ++x)
			{
				Piece piece = GetPiece(x, y);
				if (piece != null)
				{
					PositionPiece(x, y, piece, snapPosition);
					UpdatePieceState(piece);
				}
				else if (hasHole)
				{
					// position of hole.
					m_holePosition = new CellReference(x, y);
					// have to manually set these as the hole is NOT a piece (doesnt have an id)
					if (m_holePosition == m_holeHome)
					{
						m_solvedState[HOLE_ID] = true;
					}
					if (m_holePosition != m_holeHome)
					{
						m_solvedState[HOLE_ID] = false;
					}
				}
			}
		}

		if (m_finalPiece != null)
		{
			PositionPiece(m_holeHome.x, m_holeHome.y, m_finalPiece, snapPosition);
		}
	}

	private string print_board_state(WinStateArray state)
	{
		System.Text.StringBuilder stateBuilder = new System.Text.StringBuilder();
		for (int index = 0; index < state.Count; index++)
		{
			if (state[index])
			{
				stateBuilder.Append(1);
			}
			else
			{
				stateBuilder.Append(0);
			}
		}
		return stateBuilder.ToString();
	}
	
	public void UpdateAllPieceStates()
	{
		foreach (Piece piece in m_pieces)
		{
			UpdatePieceState(piece);
		}
	}

	/// <summary>
	/// A piece that lands in its home cell while still animating is marked for later.
	/// check_piece_update_states finishes it once motion stops, so a tile only counts as correct
	/// after it settles.
	/// </summary>
	protected virtual void UpdatePieceState(Piece piece)
	{
		if (piece.IsSolved)
		{
			if (!piece.IsMoving)
			{
				piece.Correct = true;
				m_solvedState[piece.id] = true;
			}
			else
			{
				piece.NeedStateUpdate = true;
			}
		}
		else
		{
			piece.Correct = false;
			m_solvedState[piece.id] = false;
		}
		
		if (IsMuted(piece.CurReference))
		{
			piece.Muted = true;
		}
		else
		{
			piece.Muted = false;
		}
	}

	private void check_piece_update_states()
	{
		foreach (Piece piece in m_pieces)
		{
			if (piece.NeedStateUpdate && !piece.IsMoving)
			{
				UpdatePieceState(piece);
				piece.NeedStateUpdate = false;
			}
		}
	}

	protected virtual bool IsMuted(CellReference cellRef)
	{
		return m_muted[cellRef.y];
	}

	/// <summary>
	/// Looks up by home cell, not current cell. Index y*CountX+x matches the ids given out in
	/// InitialiseGrid.
	/// </summary>
	protected Piece GetPieceFromHome(int x, int y)
	{
		int index = (y * CountX) + x;

		// Early out for the non-existent final tile
        if (hasHole && (x == (CountX - 1)) && (y == (CountY - 1)))
		{
            if (hasFinalPiece)
            {
                return finalPiece;
            }
            return null;
		}

		return m_pieces[index];
	}

	protected Piece GetPiece(int x, int y)
	{
		Piece returnValue = null;

		// The hole id has no entry in m_pieces, so it must be filtered out before indexing.
		int ID = m_grid[x, y];

		if (!hasHole || ID != HOLE_ID)
		{
			returnValue = m_pieces[ID];
		}

		return returnValue;

	}

	protected int GetPieceID(CellReference cell)
	{
		return m_grid[cell.x, cell.y];
	}

	protected void SetPieceID(CellReference cell, int ID)
	{
		m_grid[cell.x, cell.y] = ID;
	}

	protected void PositionPiece(float x, float y, Piece piece, bool snap)
	{
		// Need to set the piece's board position even if the render position
		// has not yet changed.
		Vector2 pos = CellToBoard(new Vector2(x, y));
		piece.position = pos;
		piece.CurReference = new CellReference((int)x, (int)y);

		if (snap)
		{
			piece.displayPosition = piece.position;
		}
	}

	protected Vector2 CellToBoard(Vector2 cellPos)
	{
		Vector2 boardPos;
		// Writes the raw fields and then clamps, so a cell coordinate past the last column lands
		// on the last cell and never goes past the board edge.
		boardPos.m_x = cellPos.x / m_numCellsX;
		boardPos.m_y = cellPos.y / m_numCellsY;

		boardPos.x = Mathf.Clamp(boardPos.x, 0, ((float)(m_numCellsX - 1)) / m_numCellsX);
		boardPos.y = Mathf.Clamp(boardPos.y, 0, ((float)(m_numCellsY - 1)) / m_numCellsY);

		return Vector2.Scale(boardPos, m_gridSize);
	}

	protected Vector2 BoardToCell(Vector2 boardPos)
	{
		Vector2 returnValue = Vector2.Scale(boardPos, m_gridInvSize);
		returnValue = Vector2.Scale(returnValue, m_gridCells);
		return returnValue;
	}

	protected CellReference BoardToCellReference(Vector2 boardPos)
	{
		return new CellReference(BoardToCell(boardPos));
	}

	private void TexturePiece(float x, float y, Piece piece)
	{
		// Position within board space [0, 1]
		float uvX = x / m_numCellsX;
		float uvY = y / m_numCellsY;

		uvX = Mathf.Clamp(uvX, 0, ((float)(m_numCellsX - 1)) / m_numCellsX);
		uvY = Mathf.Clamp(uvY, 0, ((float)(m_numCellsY - 1)) / m_numCellsY);

		// V is flipped so that row 0, the top of the board, samples the top of the texture.
		Vector2 uvPos = new Vector2(uvX, 1-uvY);
		piece.SetUVs(uvPos, m_pieceUVSize);
	}

	protected virtual void OnClickDown(Vector3 cursorPos)
	{
		handle_click(cursorPos);
	}

	protected virtual void OnClickUp(Vector3 ignore)
	{
		clear_touch_selection();
	}

	protected virtual void OnDoubleClick(Vector3 cursorPos)
	{
		handle_click(cursorPos);
	}

	private void handle_click(Vector3 cursorPos)
	{
		if (frozen)
		{
			return;
		}

		CellReference cell = ControlToBoardPos(cursorPos);
		if (BoardPosValidPiece(cell))
		{
			keySelectionActive = false;
			if (CellMayMove(cell))
			{
				Debug.Log("BOARD: handle_click " + cell);
				OnSelectCell(cell);
			}
		}
	}

	protected virtual void OnSelectCell(CellReference cellPos)
	{
		Selection selection = GetSelection(cellPos);
		m_mover = new Mover(selection, GetAvailableMovement(cellPos));
		m_keySelection = cellPos;
	}

	protected virtual void OnBeginDrag(Vector3 cursorPos)
	{
		if (frozen)
		{
			return;
		}

		CellReference cell = ControlToBoardPos(cursorPos);
		if (BoardPosValidPiece(cell) && CellMayMove(cell))
		{
			Debug.Log("BOARD: handle_click " + cell);
			OnSelectCell(cell);
		}
	}

	protected virtual void OnEndDrag(Vector3 cursorPos)
	{
		if (m_mover != null)
		{
			Vector3 velocity = TheControls.instance.dragVelocity;
			Vector2 realVelocity = m_mover.GetRealVelocity(velocity);
			// A release moves the tiles only if the flick would carry them past 75% of one cell,
			// as shown by the simulated coasting below.
			if (m_mover.WillCrossThreshold(realVelocity, 0.75f))
			{
				// Current logic expects the cell as it was released, i.e at the threshold
				MovePiece(m_mover.selection.cellReference);
				m_mover.ApplyPieceVelocity(realVelocity);
				// Update pieces to snap back into place
				PositionBoard(false);
				OnBoardChanged();
			}
			else
			{
				PositionBoard(false);
			}
			m_mover.Finished();
			m_mover = null;
		}
	}

	protected virtual void OnDragged(Vector3 dragDelta)
	{
		if (m_mover != null)
		{
			m_mover.OnDrag(dragDelta);
		}
	}
	
	private class Selection
	{
		private System.Collections.ArrayList m_pieces;

		private CellReference m_cellReference;

		public Selection(CellReference cellRef)
		{
			m_pieces = new System.Collections.ArrayList();
			m_cellReference = cellRef;
		}

		public Selection()
		{
			m_pieces = new System.Collections.ArrayList();
		}

		public CellReference cellReference
		{
			get { return m_cellReference; }
		}

		public int count
		{
			get { return m_pieces.Count; }
		}

		public Piece this[int index]
		{
			get { return m_pieces[index] as Piece; }
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return m_pieces.GetEnumerator();
		}

		public void Add(Piece piece)
		{
			m_pieces.Add(piece);
		}
	}

	private class Mover
	{
		private const int NUM_VELOCITY_HISTORIES = 3;
		private const int MAX_ITERATIONS = 60;
		private const float ITERATION_STEP = 1/60f;
		private Selection m_selection;

		private Vector2 m_originalPos;

		private Vector2 m_minPos;

		private Vector2 m_maxPos;

		private Vector2 m_availableMovement;

		private Vector2 m_movementAxis;

		private Vector2 m_lastDelta;

		private Vector2[] m_velocityHistory;

		private int m_velocityWrite;

		private int m_velocityRead;

		private Vector2 m_averageVelocity;

		public Selection selection
		{
			get { return m_selection; }
		}

		public Mover(Selection selection, Vector2 availableMovement)
		{
			m_velocityHistory = new Vector2[NUM_VELOCITY_HISTORIES];
			m_velocityWrite = 0;
			m_velocityRead = -1;

			m_selection = selection;
			if (selection.count > 0)
			{
				m_originalPos = selection[0].position;
				m_availableMovement = availableMovement;
				m_movementAxis = availableMovement.Normalize();
				m_movementAxis.x = Mathf.Abs(m_movementAxis.x);
				m_movementAxis.y = Mathf.Abs(m_movementAxis.y);
				Vector2 altPos = m_originalPos + availableMovement;
				m_minPos.x = Mathf.Min(m_originalPos.x, altPos.x);
				m_maxPos.x = Mathf.Max(m_originalPos.x, altPos.x);
				m_minPos.y = Mathf.Min(m_originalPos.y, altPos.y);
				m_maxPos.y = Mathf.Max(m_originalPos.y, altPos.y);
				m_lastDelta = new Vector2(0, 0);
				foreach (Piece piece in selection)
				{
					piece.Selected = true;
				}
			}
		}

		public void Finished()
		{
			foreach (Piece piece in selection)
			{
				piece.Selected = false;
			}
		}

		public void OnDrag(Vector3 dragDelta)
		{
			Vector2 delta = new Vector2(dragDelta.x, dragDelta.y);
			update_velocity(delta);
			// The drag delta is the total since the press, not per frame. The previous offset is
			// therefore taken off before the new clamped one is added.
			Vector2 newPos = m_originalPos + delta;
			newPos.x = Mathf.Clamp(newPos.x, m_minPos.x, m_maxPos.x);
			newPos.y = Mathf.Clamp(newPos.y, m_minPos.y, m_maxPos.y);
			Vector2 movePos = newPos - m_originalPos;

			foreach (Piece piece in selection)
			{
				piece.position -= m_lastDelta;
				piece.position += movePos;
				piece.displayPosition = piece.position;
			}
			m_lastDelta = movePos;
		}

		public bool InNewHalf
		{
			get
			{
				bool returnMe = false;
				Vector2 check = m_lastDelta;
				check *= 2;
				if (check.sqrMagnitude > m_availableMovement.sqrMagnitude)
				{
					returnMe = true;
				}
				return returnMe;
			}
		}

		public Vector2 GetRealVelocity(Vector3 fingerVelocity)
		{
			Vector2 fingerVelocity2 = new Vector2(fingerVelocity.x, fingerVelocity.y);
			return Vector2.Scale(fingerVelocity2, m_movementAxis);
		}

		public bool WillCrossThreshold(Vector2 realVelocity, float threshold)
		{
			
			Vector2 thresholdPos = m_availableMovement * threshold;
			float thresholdSqr = thresholdPos.sqrMagnitude;
			Vector2 posToCheck = m_lastDelta;
			// A flick pointing away from the hole never commits the move, however far the tile was
			// dragged.
			if (Vector2.Dot(m_availableMovement, realVelocity) < 0)
			{
				return false;
			}
			
			// Up to 60 steps of 1/60 s cover one second of coasting, with speed falling by 0.8*dt
			// each step.
			for (int step = 0; step < MAX_ITERATIONS; ++step)
			{
				// Add this final frame's movement onto the vector 
				posToCheck += realVelocity * ITERATION_STEP;
				
				float sqrBeyond = posToCheck.sqrMagnitude;
				
				if (sqrBeyond > thresholdSqr)
				{
					// We have moved past the threshold
					return true;
				}
				
				// Apply 80% air resistance to velocity
				// Not physically accurate, but should be ok.
				realVelocity += (-realVelocity) * 0.8f * ITERATION_STEP;
			}
			
			return false;
		}

		public void ApplyPieceVelocity(Vector2 pieceVelocity)
		{
			foreach (Piece piece in selection)
			{
				piece.velocity = pieceVelocity;
				piece.kinematics = true;
			}
		}

		public bool HasMoved
		{
			get
			{
				return InNewHalf;
			}
		}

		private void update_velocity(Vector2 dragDelta)
		{
			m_velocityHistory[m_velocityWrite] = dragDelta;
			m_velocityRead = m_velocityWrite++;
			
			if (m_velocityWrite >= NUM_VELOCITY_HISTORIES)
			{
				m_velocityWrite = 0;
			}
			
			int velocityCount = 0;
			Vector2 velocityTotal = Vector2.Zero;
			// When the write index has just wrapped to 0, this loop does not run, velocityCount
			// stays 0, and the average becomes a division by zero.
			for (int i = m_velocityRead; i < m_velocityWrite; ++i)
			{
				if (i >= NUM_VELOCITY_HISTORIES)
				{
					i = 0;
				}
				velocityTotal += m_velocityHistory[i];
				++velocityCount;
			}
			m_averageVelocity = velocityTotal * (1.0f / velocityCount);
		}
	}

	//---------------------------------------------------------------------------

	protected virtual void OnSelectionUp(Vector3 ignore)
	{
		handle_selection_key(new CellReference(0, -1));
	}

	protected virtual void OnSelectionDown(Vector3 ignore)
	{
		handle_selection_key(new CellReference(0, 1));
	}

	protected virtual void OnSelectionLeft(Vector3 ignore)
	{
		handle_selection_key(new CellReference(-1, 0));
	}

	protected virtual void OnSelectionRight(Vector3 ignore)
	{
		handle_selection_key(new CellReference(1, 0));
	}

	protected virtual void OnSelected(Vector3 ignore)
	{
		if (frozen)
		{
			return;
		}

		if (CellMayMove(m_keySelection))
		{
			MovePiece(m_keySelection);
			PositionBoard(false);
			OnBoardChanged();
			
			update_key_selection();
		}
		else if (hasMuteButtons)
		{
			// Column -1 is the mute-button column to the left of the board, so it cannot reach
			// here when the board has no mute buttons.
			if (m_keySelection.x == -1)
			{
				if (MuteKeyEvent != null)
				{
					MuteKeyEvent(this, new MuteKeyEventArgs(m_keySelection.y));
				}
			}
		}
	}


	private void handle_selection_key(CellReference offset)
	{
		if (frozen)
		{
			return;
		}
		
		SFX.PlayEffect(SoundEffect.KEY_PRESS);
		
		clear_touch_selection();
		
		if (keySelectionActive)
		{
			increment_selection_key(offset);
		}
		else
		{
			keySelectionActive = true;
		}
		
		// The key selection skips over the hole, because the hole holds no tile to select.
		if (m_keySelection == m_holePosition)
		{
			increment_selection_key(offset);
		}
		
		OnSelectionChanged();
	}

	protected virtual void OnSelectionChanged()
	{
		update_key_selection();
	}

	private void increment_selection_key(CellReference offset)
	{
		m_keySelection += offset;

        // for muted boards we have another row on the left
		int xStart = hasMuteButtons ? -1 : 0;

		if (m_keySelection.x < xStart)
		{
            // With mute buttons there are CountX+1 columns from -1 up to CountX-1, so wrapping
            // adds or takes away that width.
            m_keySelection.x = m_keySelection.x + (m_numCellsX - xStart);
		}
		else if (m_keySelection.x >= m_numCellsX)
		{
            m_keySelection.x = m_keySelection.x - (m_numCellsX - xStart);
		}

		if (m_keySelection.y < 0)
		{
			m_keySelection.y = m_keySelection.y + m_numCellsY;
		}
		else if (m_keySelection.y >= m_numCellsY)
		{
			m_keySelection.y = m_keySelection.y - m_numCellsY;
		}
	}

	private void update_key_selection()
	{
		foreach (Piece piece in m_pieces)
		{
			if (keySelectionActive && piece.CurReference == m_keySelection)
			{
				piece.Selected = true;
			}
			else
			{
				piece.Selected = false;
			}
		}

		if (hasMuteButtons)
		{
			if (MuteSelectionEvent != null)
			{
				if (m_keySelection.x == -1)
				{
					MuteSelectionEvent(this, new MuteKeyEventArgs(m_keySelection.y));
				}
				else
				{
					MuteSelectionEvent(this, new MuteKeyEventArgs(-1));
				}
			}
		}
	}

	protected void clear_touch_selection()
	{
		if (m_mover != null)
		{
			PositionBoard(false);
			m_mover.Finished();
			m_mover = null;
		}
	}

	private Selection GetSelection(CellReference cellRef)
	{
		Selection selection = new Selection(cellRef);

		int direction = 1;

		// Selecting along a row
		if (cellRef.x == m_holePosition.x)
		{
			if (cellRef.y > m_holePosition.y)
			{
				direction = -1;
			}

			// Walks from the picked cell toward the hole, so every tile between them moves as one
			// group.
			for (int y = cellRef.y; y != m_holePosition.y; y += direction)
			{
				selection.Add(GetPiece(cellRef.x, y));
			}
		}
		else if (cellRef.y == m_holePosition.y)
		{
			if (cellRef.x > m_holePosition.x)
			{
				direction = -1;
			}

			for (int x = cellRef.x; x != m_holePosition.x; x += direction)
			{
				selection.Add(GetPiece(x, cellRef.y));
			}
		}

		return selection;
	}

	private Selection GetAllMoveablePieces()
	{
		Selection selection = new Selection();
		
		// Adds every piece in the hole's row and column. The hole cell itself gives null and is
		// skipped, so each movable piece appears once.
		for (int index = 0; index < m_numCellsX; ++index)
		{
			Piece piece = GetPiece(index, m_holePosition.y);
			if (piece != null)
			{
				selection.Add(piece);
			}
		}

		for (int index = 0; index < m_numCellsY; ++index)
		{
			Piece piece = GetPiece(m_holePosition.x, index);
			if (piece != null)
			{
				selection.Add(piece);
			}
		}

		return selection;
	}

	protected CellReference ControlToBoardPos(Vector3 controlPos)
	{
		Vector2 boardPos = new Vector2(controlPos.x, controlPos.y);

		// Subtracting the board position gives local coordinates. Points left of or above the
		// board become (-1,-1), which the validity checks reject.
		boardPos -= m_position;

		boardPos = Vector2.Scale(boardPos, m_gridInvSize);
		boardPos = Vector2.Scale(boardPos, m_gridCells);

		CellReference returnValue;
		if (boardPos.x >= 0 && boardPos.y >= 0)
		{
			returnValue = new CellReference((int)boardPos.x, (int)boardPos.y);
		}
		else
		{
			returnValue = CellReference.INVALID;
		}

		return returnValue;
	}

	protected bool BoardPosValid(CellReference boardPos)
	{
		bool returnValue = false;

		if (boardPos.x >= 0 && boardPos.x < m_numCellsX && boardPos.y >= 0 && boardPos.y < m_numCellsY)
		{
			returnValue = true;
		}

		return returnValue;
	}

	// Is the board position valid, given the current position of the 'hole'.
	protected bool BoardPosValidPiece(CellReference boardPos)
	{
		bool returnValue = BoardPosValid(boardPos);

		if (returnValue && boardPos == m_holePosition)
		{
			returnValue = false;
		}

		return returnValue;
	}

	protected virtual bool CellMayMove(CellReference cellToTest)
	{
		// Look to see if we are in the same row or column as the hole
		// as well as being able to reach our destination with free cells.

		bool returnValue = false;

        if (cellToTest.x < 0)
        {
            return false;
        }

		if (cellToTest != m_holePosition)
		{
			// We are in the correct column, can we reach the hole position
			// without hitting a cell that cannot be moved?
			if (cellToTest.x == m_holePosition.x)
			{
				int direction = ((cellToTest.y < m_holePosition.y) ? 1 : -1);
				
				// Start at the selected cell and move to the hole, 1 at a time
				for (int cellIndex = cellToTest.y; cellIndex != m_holePosition.y;  cellIndex += direction)
				{
					Piece piece = GetPiece(cellToTest.x, cellIndex);
					if (piece == null || !piece.enabled)
					{
						return returnValue;
					}
				}
				
				// If we make it here then we can move ok.
				returnValue = true;
			}

			if (cellToTest.y == m_holePosition.y)
			{
				int direction = ((cellToTest.x < m_holePosition.x) ? 1 : -1);
				
				// Start at the selected cell and move to the hole, 1 at a time
				for (int cellIndex = cellToTest.x; cellIndex != m_holePosition.x;  cellIndex += direction)
				{
					Piece piece = GetPiece(cellIndex, cellToTest.y);
					if (piece == null || !piece.enabled)
					{
						return returnValue;
					}
				}
				
				// If we make it here then we can move ok.
				returnValue = true;
			}
		}

		return returnValue;
	}

	private Vector2 GetAvailableMovement(CellReference cellPos)
	{
		Vector2 returnValue = new Vector2(0, 0);

		if (cellPos.x == m_holePosition.x)
		{
			// Moving along a column
			if (cellPos.y < m_holePosition.y)
			{
				returnValue.y = m_gridCellSize.y;
			}
			else
			{
				returnValue.y = -m_gridCellSize.y;
			}
		}
		else if (cellPos.y == m_holePosition.y)
		{
			// Moving along a row
			if (cellPos.x < m_holePosition.x)
			{
				returnValue.x = m_gridCellSize.x;
			}
			else
			{
				returnValue.x = -m_gridCellSize.x;
			}
		}

		return returnValue;
	}

	private void MovePiece(CellReference cellRef)
	{
		if (CellMayMove(cellRef))
		{
			// Tiles are copied toward the hole starting next to it, so each value is read before
			// it is overwritten. The hole is then placed at the picked cell.
			if (cellRef.x == m_holePosition.x)
			{
				if (cellRef.y > m_holePosition.y)
				{
					for (int cell = m_holePosition.y + 1; cell <= cellRef.y; ++cell)
					{
						m_grid[cellRef.x, cell - 1] = m_grid[cellRef.x, cell];
					}
				}
				else
				{
					for (int cell = m_holePosition.y - 1; cell >= cellRef.y; --cell)
					{
						m_grid[cellRef.x, cell + 1] = m_grid[cellRef.x, cell];
					}
				}
			}
			else
			{
				if (cellRef.x > m_holePosition.x)
				{
					for (int cell = m_holePosition.x + 1; cell <= cellRef.x; ++cell)
					{
						m_grid[cell - 1, cellRef.y] = m_grid[cell, cellRef.y];
					}
				}
				else
				{
					for (int cell = m_holePosition.x - 1; cell >= cellRef.x; --cell)
					{
						m_grid[cell + 1, cellRef.y] = m_grid[cell, cellRef.y];
					}
				}
			}
			
			PositionHole(cellRef);
		}
	}

	private void PositionHole(CellReference cellRef)
	{
		if (hasHole)
		{
			m_grid[cellRef.x, cellRef.y] = HOLE_ID;
			m_holePosition = cellRef;
		}
	}

	protected void SetSolved()
	{

		// Setting each piece's home id rebuilds the solved layout from the pieces themselves,
		// whatever the grid held before.
		foreach (Piece piece in m_pieces)
		{
			m_grid[piece.HomeReference.x, piece.HomeReference.y] = piece.id;
		}

		// Move the hole back to the home position
		if (hasHole)
		{
			m_grid[m_holeHome.x, m_holeHome.y] = HOLE_ID;
		}

		// Force the changes to the board
		PositionBoard(false);
		OnBoardChanged();
	}

	public virtual bool IsSolved()
	{
		bool isSolved = true;
		foreach (Piece piece in m_pieces)
		{
			if (!piece.IsSolved)
			{
				isSolved = false;
				break;
			}
		}

		return isSolved;
	}

	protected void OnBoardChanged()
	{
		if (BoardChanged != null)
		{
			BoardChanged(this, System.EventArgs.Empty);
		}
	}

	// Check that the passed grid holds a legal combination of numbers and can be solved.
	protected bool is_sane_grid(int[,] grid, CellReference holePosition)
	{
		// 1st step is to see if all the pieces are there and in the correct positions.
		int[,] checkGrid = new int[m_numCellsX,m_numCellsY];

		// Copy the grid to be evaluated to the check array.
		System.Array.Copy(grid, checkGrid, m_numCellsX * m_numCellsY);

		// Given a proper set of pieces the value should equal the piece's index.
		int pieceValue = 0;
		// How far away a piece is from its home position.
		int numInversions = 0;

		for (int y = 0; y < m_numCellsY; ++y)
		{
			for (int x = 0; x < m_numCellsX; ++x)
			{
				if (checkGrid[x,y] != pieceValue)
				{
					// squirt the missing piece here, swapping with the one that should be here.
					// Since the whole thing is ending up as a horrible double loop with reverse linear searching plus an inversion count I can see this getting
					// a bit slow for large boards (something that isn't that important for this level calculator since the boards are deliberately small).
					// Might be worthwhile figureing out a decent O(n) shifting procedure for this, especially for the final level count program and especially
					// since its going to need to soak test tons of randomly generated boards to make sure they're solvable.
					numInversions++;
					// find_piece only scans forward from cells not yet fixed, so the source is
					// always found when the grid holds each id exactly once. A duplicated or
					// missing id makes it return INVALID, and indexing with that throws.
					CellReference sourceRef = find_piece(checkGrid, pieceValue);
					int piece = checkGrid[x,y];
					checkGrid[x,y] = checkGrid[sourceRef.x, sourceRef.y];
					checkGrid[sourceRef.x, sourceRef.y] = piece;
				}
				++pieceValue;
			}
		}

		// If we make it here then we know this is a proper set of numbers ok, since all numbers are present and at the correct position.

		// 2nd step, use the information about the board to see if its solvable
		// Only need to check the row the hole is missing from, since the row it is on can be
		// swapped arbitrarily into place with the hole and hence is always correct (thinking about
		// 2 & 3 on a 3x3 board swapping back and forth around the hole).
		CellReference distanceFromHomePosition = m_holeHome - holePosition;
		int numMoves = distanceFromHomePosition.taxiCabDistance;

		// The number of inversions is added (mod 2) to the numMoves. If the value is even then
		// it won't affect numMoves per se, but if it is odd then the value will have to always travel in the other
		// direction. Hence a grid that needs placing 2 less than home is an error and can never be solved.
		// Easiest way to reason about this is by simulation of a larger puzzle with random pieces and counting how many moves
		// you make (remembering that each move is just a move in each direction then back again).
		// If the result is an error then we need to switch our numbers around at the end of the board somewhere to fix it.
		// Of course this process might make it sane at the expense of not generating solvable boards. We'll solve that by
		// generating more than one board at a time and then picking out the best ones.

		// So now we compare the number of "swaps/inversions" we had to do in order to make the board into numbers in approximately the right place
		// to the number of moves. If they are not the same parity then there are a number of things that need doing.
		// 1) If the final move is required to cause an inversion we will have to cause an inversion in the previous row as well as to make things solvable.
		// 2) if the final move is directed away from the position to get into, then we still end up with an un-reachable hole, this time because we moved
		//    a piece away in order to make the previous checking pass.
		// _so_, the upshot of all this is that we always have an error if we need to move in an odd direction to get where we should be AND we need to
		// cause an inversion, in which case there is NO CHANCE AT ALL OF A SOLUTION.
		// Here we just use the hole position as a guide to see where to check, as well as some taxicab distance checking. It may be worth while
		// double checking if we need to be able to change the hole position to the taxicab as well, but I suspect that won't make ANY difference.
		return ( (numInversions & 1) == (numMoves & 1));

	}
}
