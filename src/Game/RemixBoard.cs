/*
 * Drives a remix board, where pieces are freely rearranged and muted rather than solved. A drag
 * picks up the piece under the cursor (OnBeginDrag), moves it with the pointer clamped inside the
 * grid while highlighting the target cell (OnDragged), and on release swaps it with the piece
 * under the cursor (OnEndDrag); a double click toggles a piece's mute. These three methods share
 * the drag fields, which OnEndDrag resets. On restart the layout and piece mutes come from the
 * level description, and IsSolved reports false.
 */
using UnityShim;

public class RemixBoard : LevelBoard
{
    private Piece m_swappingPiece;
    private Vector2 m_swappingStart;
    private CellReference m_swappingReference;
    private Vector3 m_swapStartClickPos;
    private LevelDescription2 m_levelDescription;
    protected override bool hasHole { get { return false; } }
    protected override bool muteIncorrectTiles { get { return false; } }
    protected override bool isRemix { get { return true; } }
    protected override bool hasMuteButtons { get { return true; } }

    public RemixBoard(BoardDescription description, LevelDescription2 levelDescription)
    : base(description, levelDescription.gameskin.resource)
    {
        m_levelDescription = levelDescription;
    }

    public override void Terminate()
    {
        base.Terminate();
    }

    protected override void OnRestart()
    {
        base.OnRestart();

        Debug.Log("Restarting the remix board");
        // A stored remix layout and its piece mutes are restored; with no stored layout the board
        // starts from the solved arrangement.
        if (!string.IsNullOrEmpty(m_levelDescription.CURRENT_REMIX_LAYOUT)) {
            Debug.Log("Setting layout:" + m_levelDescription.CURRENT_REMIX_LAYOUT);
            layout = m_levelDescription.CURRENT_REMIX_LAYOUT;
            mutePieces = m_levelDescription.REMIX_MUTE_PIECE_STATE;
        }
        else {
            Debug.Log("Setting solved");
            SetSolved();
        }
    }

    public override void Render(float zValue)
    {
        base.Render(zValue);
    }

    public override bool IsSolved()
    {
        // A remix board is never considered solved
        return false;
    }

    /// <summary>
    /// Toggles the mute of the piece under the cursor and reports the board change; the touch
    /// selection is cleared either way, and input is ignored while frozen.
    /// </summary>
    protected override void OnDoubleClick(Vector3 cursorPos)
    {
        if (frozen) {
            return;
        }

        CellReference cursorSquare = ControlToBoardPos(cursorPos);
        if (BoardPosValidPiece(cursorSquare)) {
            Piece piece = GetPiece(cursorSquare.x, cursorSquare.y);
            piece.Muted = !piece.Muted;
            OnBoardChanged();
        }

        clear_touch_selection();
    }

    protected override void OnBeginDrag(Vector3 cursorPos)
    {
        if (frozen) {
            return;
        }

        keySelectionActive = false;

        CellReference cursorSquare = ControlToBoardPos(cursorPos);
        if (BoardPosValidPiece(cursorSquare)) {
            m_swappingPiece = GetPiece(cursorSquare.x, cursorSquare.y);
            if (m_swappingPiece != null) {
                m_swappingReference = cursorSquare;
                m_swappingStart = m_swappingPiece.position;
                m_swapStartClickPos = cursorPos;
                m_swappingPiece.zboost = true;
                m_swappingPiece.Selected = true;
            }
        }
    }

    protected override void OnEndDrag(Vector3 cursorPos)
    {
        CellReference cursorSquare = ControlToBoardPos(cursorPos);
        if (m_swappingPiece != null) {
            // A drop on the origin cell or off the board swaps nothing; either way the board is
            // repositioned and the drag state is cleared.
            if (BoardPosValidPiece(cursorSquare) && cursorSquare != m_swappingReference) {
                Piece piece = GetPiece(cursorSquare.x, cursorSquare.y);
                if (piece != null) {
                    swap_piece(cursorSquare, m_swappingReference);
                }
            }
            PositionBoard(true);
            m_swappingPiece.zboost = false;
            m_swappingPiece.Selected = false;
        }
        m_swappingPiece = null;
        m_swappingReference = CellReference.INVALID;
        update_selection(CellReference.INVALID);
    }

    protected override void OnDragged(Vector3 dragDelta)
    {
        if (m_swappingPiece != null) {
            Vector2 delta3 = new Vector2(dragDelta.x, dragDelta.y);
            // The piece follows the pointer from where it started, and the target cell is found
            // from the original click plus the same delta.
            Vector2 position = m_swappingStart + delta3;
            clip_position(ref position);
            m_swappingPiece.position = position;
            m_swappingPiece.displayPosition = position;
            Vector3 deltaClickPos = m_swapStartClickPos + dragDelta;
            CellReference currentSquare = ControlToBoardPos(deltaClickPos);
            update_selection(currentSquare);
        }
    }

    /// <summary>
    /// Mute follows the row unless it was set individually: a piece whose mute equals its own row's
    /// takes the other row's mute, and a piece muted differently from its row keeps its flag. For
    /// example, a piece moving from muted row 0 to unmuted row 2 becomes unmuted. The two cells
    /// then exchange piece IDs.
    /// </summary>
    private void swap_piece(CellReference a, CellReference b)
    {
        int idA = GetPieceID(a);
        int idB = GetPieceID(b);

        Piece pieceA = GetPiece(a.x, a.y);
        if (pieceA.Muted == RowMuted(a.y)) {
            pieceA.Muted = RowMuted(b.y);
        }

        Piece pieceB = GetPiece(b.x, b.y);
        if (pieceB.Muted == RowMuted(b.y)) {
            pieceB.Muted = RowMuted(a.y);
        }

        SetPieceID(a, idB);
        SetPieceID(b, idA);

        OnBoardChanged();
    }

    private void clip_position(ref Vector2 position)
    {
        // Keeps the position between 0 and grid size minus one cell size on each axis: a 400-wide
        // grid of 100-wide cells allows x from 0 to 300.
        position.x = Mathf.Max(Mathf.Min(position.x, m_gridSize.x - m_gridCellSize.x), 0.0f);
        position.y = Mathf.Max(Mathf.Min(position.y, m_gridSize.y - m_gridCellSize.y), 0.0f);
    }

    /// <summary>
    /// Leaves at most two pieces selected: the hovered valid cell other than the origin, plus the
    /// dragged piece.
    /// </summary>
    private void update_selection(CellReference currentSquare)
    {
        foreach (Piece piece in m_pieces) {
            piece.Selected = false;
        }

        if ((currentSquare != CellReference.INVALID) &&
            BoardPosValidPiece(currentSquare) &&
            (currentSquare != m_swappingReference)) {

            Piece piece = GetPiece(currentSquare.x, currentSquare.y);
            if (piece != null) {
                piece.Selected = true;
            }
        }

        if (m_swappingPiece != null) {
            m_swappingPiece.Selected = true;
        }
    }

    /// <summary>
    /// Every piece is shown as correct, and only the piece whose ID matches the dragged piece is
    /// selected.
    /// </summary>
    protected override void UpdatePieceState(Piece piece)
    {
        piece.Correct = true;

        if ((m_swappingPiece != null) && (piece.id == m_swappingPiece.id)) {
            piece.Selected = true;
        } else {
            piece.Selected = false;
        }
    }
}
