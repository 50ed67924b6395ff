/*
 * Adds a hint mode to a LevelBoard grid of pieces and one hole. Entering SELECT_HINT selects the
 * first unsolved piece, dims solved tiles and pauses the music. Clicks then pick a piece, and
 * drags, double-clicks and selections are ignored. HandleHint moves the chosen piece to its home
 * cell. do_hint does this by testing cyclic rotations of 2, 3, then 4 grid cells on the shared
 * grid, undoing each test, and applying the shortest rotation that leaves a sane grid. The hint
 * sets m_hintDone, and the next OnUpdate returns the board to NORMAL.
 */
using System;
using System.Collections.Generic;
using UnityShim;

public class GameplayBoard : LevelBoard
{
    // Global
    private static HintSorter ms_hintSorter = new HintSorter();
    private const float SELECT_FLASH_FREQUENCY = 12.0f; // flashes per sec
    /// <summary>
    /// Shared by all boards and only used to number the hint log lines, so the count keeps growing
    /// across boards and restarts.
    /// </summary>
    private static int ms_globalHintCount = 0;
    /// <summary>
    /// Shared by all boards; used by hint_tester to pick a random unsolved piece.
    /// </summary>
    private static System.Random ms_random = new System.Random();

    // Instance
    private LevelDescription2 m_levelDescription;
    /// <summary>
    /// Set by handle_hint and cleared by the next OnUpdate, so the switch back to NORMAL happens on
    /// the update after the hint rather than inside the input handler.
    /// </summary>
    private bool m_hintDone;

    #region abstract properties of BoardScreen
    protected override bool isRemix
    {
        get
        {
            return false;
        }
    }

    protected override bool hasMuteButtons
    {
        get
        {
            return true;
        }
    }
    #endregion


    public GameplayBoard(BoardDescription description, LevelDescription2 levelDescription) : base(description, levelDescription.gameskin.resource)
    {
        m_levelDescription = levelDescription;
    }

    protected override bool muteIncorrectTiles
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// The base restart runs first; its result is then replaced here by either a fixed layout or a
    /// shuffle.
    /// </summary>
    protected override void OnRestart()
    {
        base.OnRestart();    // do shuffle stuff

        // Hax
        if (m_levelDescription.CURRENT_BOARD_LAYOUT.Length > 0)
        {
            // A non-empty CURRENT_BOARD_LAYOUT from the level description takes priority, so the
            // board starts from that exact layout instead of a random one.
            layout = m_levelDescription.CURRENT_BOARD_LAYOUT;
        }
        else
        {
            // An empty layout falls back to a shuffle with argument 100.
            Shuffle(100);
        }
    }

    public override void Terminate()
    {
        base.Terminate();
    }

    public override void OnUpdate()
    {
        // Changing state runs OnStateExit(SELECT_HINT), which unselects the pieces, restores
        // dimming and resumes music, all before the base update runs.
        if (m_hintDone)
        {
            state = State.NORMAL;
            m_hintDone = false;
        }
        base.OnUpdate();
    }

    /// <summary>
    /// Entering hint mode drops any touch selection and puts the keyboard selection on the first
    /// unsolved piece, so HandleHint has a target straight away.
    /// </summary>
    protected override void OnStateEnter(State state)
    {
        base.OnStateEnter(state);

        switch (state)
        {
            case State.SELECT_HINT:
                {
                    clear_touch_selection();
                    select_first_available_hint();
                    keySelectionActive = true;

                    // Dims solved tiles so the unsolved pieces that can take a hint stand out;
                    // OnStateExit puts this back to 1.0.
                    TileSetBase.current.dimCorrect = 0.2f;
                    music.Pause(true);
                    break;
                }
        }
    }

    /// <summary>
    /// Leaving NORMAL clears touch and key selection. Leaving SELECT_HINT undoes every change
    /// OnStateEnter made.
    /// </summary>
    protected override void OnStateExit(State state)
    {
        base.OnStateExit(state);

        switch (state)
        {
            case State.NORMAL:
                {
                    clear_touch_selection();
                    keySelectionActive = false;
                    break;
                }
            case State.SELECT_HINT:
                {
                    TileSetBase.current.dimCorrect = 1.0f;
                    foreach (Piece p in m_pieces)
                    {
                        p.Selected = false;
                    }
                    music.Pause(false);
                    break;
                }
        }
    }

    /// <summary>
    /// In hint mode a click only picks a hint target and never reaches the base handler, so no
    /// piece can be moved.
    /// </summary>
    protected override void OnClickDown(Vector3 cursorPos)
    {
        if (state == State.SELECT_HINT)
        {
            OnHintSelect(cursorPos);
        }
        else
        {
            base.OnClickDown(cursorPos);
        }
    }

    /// <summary>
    /// Double-clicks are dropped entirely in hint mode, not redirected.
    /// </summary>
    protected override void OnDoubleClick(Vector3 cursorPos)
    {
        if (state != State.SELECT_HINT)
        {
            base.OnDoubleClick(cursorPos);
        }
    }

    private void OnHintSelect(Vector3 cursorPos)
    {
        CellReference cellRef = ControlToBoardPos(cursorPos);
        // The bounds check runs before is_valid_hint_square, which reads the piece at the cell
        // without checking the bounds. A click on a solved piece or outside the board leaves the
        // current selection unchanged.
        if (BoardPosValid(cellRef) && is_valid_hint_square(cellRef))
        {
            m_keySelection = cellRef;
            keySelectionActive = true;
            OnSelectionChanged();
        }
    }

    /// <summary>
    /// Returns false and changes nothing when the key selection is not an unsolved piece. Returns
    /// true after moving that piece home.
    /// </summary>
    public bool HandleHint()
    {
        // Called by SinglePlayerScreen when the user presses the hint button
        bool result;
        if (is_valid_hint_square(m_keySelection))
        {
            handle_hint(m_keySelection);
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    #region Override input events not affected by the pause menu
    /// <summary>
    /// Blocking drags and selections in hint mode stops the player from moving pieces while
    /// choosing one.
    /// </summary>
    protected override void OnBeginDrag(Vector3 cursorPos)
    {
        if (state != State.SELECT_HINT)
        {
            base.OnBeginDrag(cursorPos);
        }
    }
    protected override void OnSelected(Vector3 ignore)
    {
        if (state != State.SELECT_HINT)
        {
            base.OnSelected(ignore);
        }
    }

    #endregion

    #region Hints
    /// <summary>
    /// A cell can take a hint only if it holds a piece that is not yet solved. An empty cell or a
    /// solved piece gives false.
    /// </summary>
    private bool is_valid_hint_square(CellReference cellRef)
    {
        bool result = false;
        Piece p = GetPiece(cellRef.x, cellRef.y);
        if (p != null && !p.IsSolved)
        {
            result = true;
        }
        return result;
    }

    private void handle_hint(CellReference cellPos)
    {
        if (BoardPosValidPiece(cellPos))
        {
            Piece p = GetPiece(cellPos.x, cellPos.y);
            if (p != null && !p.IsSolved)
            {
                // The hint targets the piece's home cell, so the piece the player selected is the
                // one that gets placed correctly.
                do_hint(p.HomeReference);
                // Deferred: OnUpdate applies the state change on the next frame.
                m_hintDone = true;
            }
        }
    }

    private void select_first_available_hint()
    {
        // Scans row by row from the top-left, so with several unsolved pieces the lowest y, then
        // lowest x, wins. If every piece is solved, the selection stays as it was.
        for (int yy = 0; yy < this.CountY; ++yy)
        {
            for (int xx = 0; xx < this.CountX; ++xx)
            {
                Piece p = GetPiece(xx, yy);
                if (p != null && !p.IsSolved)
                {
                    m_keySelection = p.CurReference;
                    OnSelectionChanged();
                    return;
                }
            }
        }
    }

    private void do_hint(CellReference cellToSolve)
    {
        Debug.Log(string.Format("Hint: Trying to hint ({2}) with board '{0}' piece {1}", layout, cellToSolve, (++ms_globalHintCount)));

        // Row-major index of the home cell, used as the id of the piece that belongs there; with
        // CountX = 4, cell (1,2) gives 2*4+1 = 9.
        int cellToSolveId = (cellToSolve.y * CountX) + cellToSolve.x;

        // firstCell is where the piece that belongs at cellToSolve is now (or the hole, if the
        // hole belongs there). The rotation moves it from here into cellToSolve.
        CellReference firstCell;
        if (cellToSolveId != HOLE_ID)
        {
            Piece p = m_pieces[cellToSolveId];
            firstCell = p.CurReference;
        }
        else
        {
            firstCell = m_holePosition;
        }

        // Get a list of all the pieces that are available to be moved
        List<int> availablePieces = new List<int>();
        // Solved pieces are left out so a hint never disturbs them. The hole is added only when it
        // is away from its home cell.
        foreach (Piece p in m_pieces)
        {
            if (!p.IsSolved)
            {
                availablePieces.Add(p.id);
            }
        }
        if (m_holeHome != m_holePosition)
        {
            availablePieces.Add(HOLE_ID);
        }

        // will be the number of squares in the shuffle.  Eg. if its 3 we will rotate a 3 cell block within the puzzle
        int numCells = 2;
        // Escalates only when the smaller cycle yields no sane result: a plain swap first, then
        // one extra cell, then two extra cells.
        List<CellReference[]> hintResult = pick_hint_cells(numCells, firstCell, cellToSolve, availablePieces);
        if (hintResult == null)
        {
            numCells = 3;
            hintResult = pick_hint_cells(numCells, firstCell, cellToSolve, availablePieces);
        }
        if (hintResult == null)
        {
            numCells = 4;
            hintResult = pick_hint_cells(numCells, firstCell, cellToSolve, availablePieces);
        }

        if (hintResult == null || hintResult.Count == 0)
        {
            throw new System.InvalidOperationException("Hint Failed: Not able to pick cells to move, to make a sane board");
        }

        // pick_hint_cells returns the list sorted, so element 0 is the candidate with the smallest
        // total step distance among the extra cells.
        CellReference[] destCell = hintResult[0];

        if (destCell.Length < 2)
        {
            throw new System.InvalidOperationException("Hint Failed: Not enough shuffling");
        }

        // Applies the chosen cycle to the real grid, then refreshes piece positions and notifies
        // the board, before the sanity check below.
        rotate_forward(grid, destCell);
        PositionBoard(false);
        OnBoardChanged();

        if (!isSane)
        {
            throw new System.InvalidOperationException("Board is not sane after using a hint");
        }
    }

    /// <summary>
    /// Returns every sane cycle of numCells cells that starts at firstCell and continues to
    /// secondCell. It returns null, not an empty list, when none is sane. For 3 and 4 cells, the
    /// extra cells are current positions of available pieces or the hole, other than the two
    /// already in the cycle.
    /// </summary>
    private List<CellReference[]> pick_hint_cells(int numCells, CellReference firstCell, CellReference secondCell, List<int> availablePieces)
    {
        Debug.Log("Picking hint cells, with " + numCells + " allowed");

        List<CellReference[]> result = new List<CellReference[]>();

        // Reused for every candidate; test_hint copies it when a candidate passes.
        CellReference[] testCells = new CellReference[numCells];
        testCells[0] = firstCell;
        testCells[1] = secondCell;

        // Ids already in the cycle, with -1 marking unused slots. The Array.Exists checks below
        // use it so no piece appears twice in one cycle.
        int[] testPieces = new int[numCells];
        for (int i = 0; i < numCells; ++i)
        {
            testPieces[i] = -1;
        }
        testPieces[0] = grid[firstCell.x, firstCell.y];
        testPieces[1] = grid[secondCell.x, secondCell.y];  // pointless

        switch (numCells)
        {
            case 2:
                {
                    test_hint(result, testCells);
                    break;
                }
            case 3:
                {
                    // testPieces[2] stays -1 here, so every available id other than the first two
                    // is tried once as the third cell.
                    for (int ii = 0; ii < availablePieces.Count; ++ii)
                    {
                        int testID = availablePieces[ii];
                        if (!Array.Exists(testPieces, elem => { if (elem == testID) return true; return false; }))
                        {

                            if (testID != HOLE_ID)
                            {
                                testCells[2] = m_pieces[testID].CurReference;
                            }
                            else
                            {
                                testCells[2] = m_holePosition;
                            }
                            test_hint(result, testCells);
                        }
                    }
                    break;
                }
            case 4:
                {
                    for (int ii = 0; ii < availablePieces.Count; ++ii)
                    {
                        int thirdID = availablePieces[ii];
                        if (!Array.Exists(testPieces, elem => { if (elem == thirdID) return true; return false; }))
                        {
                            // Recording the third id keeps it from also being chosen as the
                            // fourth. The next outer pass overwrites it.
                            testPieces[2] = thirdID;
                            if (thirdID != HOLE_ID)
                            {
                                testCells[2] = m_pieces[thirdID].CurReference;
                            }
                            else
                            {
                                testCells[2] = m_holePosition;
                            }
                            // Tries every ordered pair of distinct extra pieces. For example, with
                            // 5 available ids outside the first two, that is 5*4 = 20 tests.
                            for (int jj = 0; jj < availablePieces.Count; ++jj)
                            {
                                int forthID = availablePieces[jj];
                                if (!Array.Exists(testPieces, elem => { if (elem == forthID) return true; return false; }))
                                {
                                    Debug.Log(string.Format("Testing {0},{1}", ii, jj));

                                    if (forthID != HOLE_ID)
                                    {
                                        testCells[3] = m_pieces[forthID].CurReference;
                                    }
                                    else
                                    {
                                        testCells[3] = m_holePosition;
                                    }
                                    test_hint(result, testCells);
                                }
                            }

                            testPieces[3] = -1;
                        }
                    }
                    break;
                }
            default:
                throw new System.InvalidOperationException("pick_hint_cells called with wrong number of cells");
        }

        // Turning an empty list into null lets do_hint test only for null before moving on to a
        // larger cycle.
        if (result.Count == 0)
        {
            result = null;
        }
        else
        {
            result.Sort(ms_hintSorter);
        }

        return result;
    }

    /// <summary>
    /// Tests one candidate in place on the live grid. It rotates forward, checks sanity from the
    /// hole's position, and then rotates back. The rotate back must always run, or the grid would
    /// keep the test move. It throws if the hole cannot be found after the rotation.
    /// </summary>
    private void test_hint(List<CellReference[]> result, CellReference[] testCells)
    {
        rotate_forward(grid, testCells);

        CellReference cr = find_piece(grid, HOLE_ID);
        if (cr == CellReference.INVALID)
        {
            throw new System.InvalidOperationException("Unable to find the hole");
        }

        if (is_sane_grid(grid, cr))
        {
            // The copy is needed because the caller keeps overwriting testCells for later
            // candidates.
            CellReference[] addResult = new CellReference[testCells.Length];
            System.Array.Copy(testCells, addResult, testCells.Length);

            result.Add(addResult);
        }

        rotate_backward(grid, testCells);
    }

    /// <summary>
    /// Each cell takes the value of the cell before it in the list, and the first cell takes the
    /// value of the last. For cells A, B, C holding 5, 7, 9, the result is A=9, B=5, C=7, so the
    /// value from cell 0 lands in cell 1.
    /// </summary>
    private static void rotate_forward(int[,] grid, CellReference[] shuffleCells)
    {
        int cur = grid[shuffleCells[0].x, shuffleCells[0].y];

        for (int ii = 0; ii < shuffleCells.Length; ++ii)
        {
            int nextIndex = ii + 1;
            if (nextIndex >= shuffleCells.Length)
            {
                nextIndex = 0;
            }
            CellReference tc = shuffleCells[nextIndex];
            int tmp = grid[tc.x, tc.y];
            grid[tc.x, tc.y] = cur;
            cur = tmp;
        }
    }

    /// <summary>
    /// Exact inverse of rotate_forward: each cell takes the value of the cell after it, and the
    /// last cell takes the value of the first. Applied to A=9, B=5, C=7, it gives back 5, 7, 9.
    /// </summary>
    private static void rotate_backward(int[,] grid, CellReference[] shuffleCells)
    {
        int cur = grid[shuffleCells[shuffleCells.Length - 1].x, shuffleCells[shuffleCells.Length - 1].y];

        for (int ii = shuffleCells.Length - 1; ii >= 0; --ii)
        {
            int nextIndex = ii - 1;
            if (nextIndex < 0)
            {
                nextIndex = shuffleCells.Length - 1;
            }
            CellReference tc = shuffleCells[nextIndex];
            int tmp = grid[tc.x, tc.y];
            grid[tc.x, tc.y] = cur;
            cur = tmp;
        }

    }

    /// <summary>
    /// Hints a randomly chosen unsolved piece through the same do_hint path as a player hint. It
    /// throws when the board has no unsolved pieces.
    /// </summary>
    public void hint_tester()
    {
        List<Piece> candidates = new List<Piece>();
        foreach (Piece p in m_pieces)
        {
            if (!p.IsSolved)
            {
                candidates.Add(p);
            }
        }

        if (candidates.Count == 0)
        {
            throw new System.InvalidOperationException("HintTester: did not find any unsolved pieces");
        }

        Piece candidate = candidates[ms_random.Next(candidates.Count)];

        do_hint(candidate.HomeReference);
    }

    // Comparer to sort hints
    private class HintSorter : IComparer<CellReference[]>
    {
        /// <summary>
        /// Only hints from one pick_hint_cells call are compared, and they always share their first
        /// two cells, so a mismatch throws. The cost is the sum of distSquared over the steps from
        /// cell 1 to cell 2 and from cell 2 to cell 3. A 2-cell hint costs 0, so smaller cost sorts
        /// first.
        /// </summary>
        int IComparer<CellReference[]>.Compare(CellReference[] x, CellReference[] y)
        {
            if (x[0] != y[0] || x[1] != y[1])
            {
                throw new System.InvalidOperationException("Hints were expected to contain 2 identical references, source and dest");
            }

            int distX = 0;
            for (int ii = 2; ii < x.Length; ++ii)
            {
                CellReference distRef = x[ii] - x[ii - 1];
                distX += distRef.distSquared;
            }

            int distY = 0;
            for (int ii = 2; ii < y.Length; ++ii)
            {
                CellReference distRef = y[ii] - y[ii - 1];
                distY += distRef.distSquared;
            }

            // Equal costs return 0, so ties keep no defined order under List.Sort.
            if (distX < distY)
            {
                return -1;
            }
            if (distX > distY)
            {
                return 1;
            }
            return 0;
        }
    }
    #endregion
}
