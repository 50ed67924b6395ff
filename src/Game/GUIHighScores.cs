using UnityShim;
using Online;
using System;
using System.Collections.Generic;

public class GUIHighScores : GUIComponent, IGameXml
{
    /********************
    *  GameXML Setup    *
    *********************/
    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
        size = reader.ParseIGameXml<IntVector2>("size");
        rankX = reader.ParseInt32("rankX");
        nameX = reader.ParseInt32("nameX");
        timeX = reader.ParseInt32("timeX");
        font = reader.ParseCustom<GenericResourceBinding<FontResource>>("font");
        positionColour = reader.ParseIGameXml<Color>("positionColour");
        nameColour = reader.ParseIGameXml<Color>("nameColour");
        timeColour = reader.ParseIGameXml<Color>("timeColour");
        playerColour = reader.ParseIGameXml<Color>("playerColour");
        internetEnabled = reader.ParseBoolean("internetEnabled");
    }

    private readonly int NUM_PAGES             = 4;

    /**
     * Size and location of the high scores area.
     */
    private IntVector2 m_size;

    /** 
     * The x offset to render the player ranking, local to whereever the score is drawn.
     */
    private int m_rankX;

    /**
     * The x offset to render the player name, local to whereever the score is drawn.
     */
    private int m_nameX;

    /**
     * The x offset to render the player score, local to whereever the score is drawn.
     */
    private int m_timeX;

    /**
     * The font to draw the high score text with.
     */
    private GenericResourceBinding<FontResource> m_font = new GenericResourceBinding<FontResource>();

    /**
     * The colour of the ranking
     */
    private Color m_positionColour = Color.white;

    /**
     * The colour of high scoring player's name.
     */
    private Color m_nameColour = Color.white;

    /**
     * The colour of high scoring player's time.
     */
    private Color m_timeColour = Color.white;

    /**
     * Colour to represent the player in the high scores table.
     */
    private Color m_playerColour = Color.white;

    /**
     * Determines whether we try to download scores from the network.
     */
    private bool m_internetEnabled = true;


    /*************************************
     *  Initialise and destroy resources *
     *************************************/
    protected override void Instantiate()
    {
        // Remember the original size so it can be restored when retired,
        // then scale it to the screen.
        m_originalSize.x = size.x;
        m_originalSize.y = size.y;
        TheScaler.Instance.ScaleCoord(ref m_size.m_x, ref m_size.m_y);

        base.Instantiate();

        // Now we work out how many lines we'll need. For efficiency, we'll
        // get the lines we'll need, times a few pages.
        m_numLines = (int)((float)(size.y) / (float)font.resource.font.lineHeight);
        // Ring size is numLines times NUM_PAGES with a floor of 20. For example, numLines 7 gives
        // 28 slots, and numLines 3 gives 20.
        int maxEntries = Math.Max(m_numLines*NUM_PAGES, HighScoreTable.MAX_ENTRIES); // Make sure there's at least 20 to load a full board
        // A scroll starts a speculative fetch while fewer than this many loaded rows lie beyond
        // the visible block. For example, numLines 7 gives 4, using integer division.
        m_targetCache = m_numLines * 2 / 3;

        // Now we create the entries.
        m_entries = new HighScoreEntry[maxEntries];
        for (int i = 0; i < maxEntries; ++i)
        {
            m_entries[i] = new HighScoreEntry();                
        }

        // Create the list for recording fetch transactions
        m_scoresFetch = new List<HighScoresGetScore>();

        // Set the level
        currentLevel = TheGame.instance.currentLevel;

        // Grab our inputs.
        grab_controls();
        // The buttons are looked up in OnReset, where grab_buttons searches the topmost screen for
        // them.
        m_grabbedButtons = false;
        
        // Create a bunch of buffers to store strings in.
        if (m_numLines > 0)
        {
            // One buffer per drawn row: up to numLines+1 rows while dragging, plus the loaded row
            // above the display.
            m_timeStrings = new char[m_numLines+2][];
            for (int i=0; i < m_numLines+2; ++i)
            {
                // Nine characters hold "mm:ss.mmm".
                m_timeStrings[i] = new char[9];    
            }
        }

        Debug.Log("Num Lines = " + m_numLines);
    }

    public override void OnReset()
    {
       base.OnReset();

       // Buttons are gathered only once per instantiation.
       if( !m_grabbedButtons)
       {
          grab_buttons();        
       }
    }

    /**
     * Destroys the data structures used to store the data fed in
     * for the displaying of the high score table, as well as the
     * strings used for the formatting of the time.
     */
    protected override void Retire()
    {
        // Abort any big transactions if we don't need them anymore
        foreach(Transaction trans in m_scoresFetch)
        {
            // Aborts every queued transaction so no completion runs after the entries are dropped.
            trans.abort();
        }
        m_scoresFetch = null;        

        // Destroy the buffer we use to store the time strings in.
        if (m_timeStrings != null)
        {   
            m_timeStrings = null;
        }

        // UnGrab our inputs.
        release_controls();

        // Drop our resources
        if (m_activatedResource != null)
        {
            m_activatedResource.Deactivate();
            m_activatedResource = null;
        }
        m_entries = null;
        m_currentLevel = -1;

        // Resort to the original icon if we had one.
        if (m_iconTexture != null)
        {
            // Puts back the icon the screen had before any level icon replaced it.
            if (m_originalIcon != null)
            {
                m_iconTexture.texture.resource = m_originalIcon;
            }
            m_iconTexture = null;
        }
        m_originalIcon = null;
        
        base.Retire();

        // The size is restored after base.Retire, so the next Instantiate scales the original size
        // rather than an already scaled one.
        m_size.x = m_originalSize.x;
        m_size.y = m_originalSize.y;
    }

    public override void ForEachResourceBinding(BindingAction action)
    {
        base.ForEachResourceBinding(action);
        action(m_font);
    }

    public override void ForEachContainedResource(ResourceAction action)
    {
        base.ForEachContainedResource(action);

        if (m_scrollUp != null)
        {
            action(m_scrollUp);
        }
        if (m_scrollDown != null)
        {
            action(m_scrollDown);
        }
        if (m_scrollLeft != null)
        {
            action(m_scrollLeft);
        }
        if (m_scrollRight != null)
        {
            action(m_scrollRight);
        }
        if (m_iconTexture != null)
        {
            action(m_iconTexture);
        }
        if (m_originalIcon != null)
        {
            action(m_originalIcon);
        }
        if (m_activatedResource != null)
        {
            action(m_activatedResource);
        }
    }

    protected override void OnPush()
    {
        base.OnPush();
        // The "levelname" string handler is live only while this component is pushed.
        StringManager.instance.RegisterHandler("levelname", get_level_name);
    }

    protected override void OnPop()
    {
        StringManager.instance.UnRegisterHandler("levelname");
        base.OnPop();
    }

    /**
     * Adds a high score to the list. It's added at the back.
     * This can be used to preload scores from Waveform or a networked service.
     * 
     * @param rank          The player's rank in the high score board.
     * @param name          The name of the player.
     * @param time          The time the player scored.
     * @param isPlayer      Is this the player's score we're entering.
     */
    public void AddEntry(int rank, string name, float time, bool isPlayer)
    {
        // Try the next index if we've got one.
        int newBackIndex = m_backIndex >= 0 ? m_backIndex + 1 : 0;
        // Wraps the back index around the ring.
        if (newBackIndex >= m_entries.Length)
        {
            newBackIndex -= m_entries.Length;
        }

        // Put the entry in.
        HighScoreEntry entry = m_entries[newBackIndex];
        entry.isPlayers = isPlayer;
        entry.isSet = true;
        entry.playerName = name;
        entry.rank = rank;
        entry.time = time;          

        // If this is the first one, set the top.
        if (m_frontRank == 0)
        {
            m_frontRank = rank;
        }

        // displayIndex is always initialised to 0, so only set it here.
        if (displayRank == 0)
        {
            m_displayRank = rank;
        }                                    

        // Set the front and backranks.
        if (m_backRank < rank)
        {
            m_backRank = rank;
        }

        // Set the maxRank if required.
        if (rank > m_maxRank)
        {
            m_maxRank = rank;
        }                            

        m_backIndex = newBackIndex;
    }

    /**
     * Clears any remembered entries.
     */
    public void ClearEntries()
    {
        // With m_backIndex at -1, the first AddEntry writes to slot 0.
        m_displayIndex    = 0;
        m_frontIndex      = 0;
        m_backIndex       = -1;

        // We don't use index 0 for anything so with the initialisations to 0,
        // and checkes like ((frontrank == 0)) we can tell when data
        // hasn't been loaded.
        m_displayRank  = 0;
        m_frontRank    = 0;
        m_backRank     = 0;
        m_maxRank      = 0; 
        m_requestRank  = 0;
    }

    /*******************
     *  Updatables     *
     *******************/

    protected override void OnUpdate()
    {
        var f = font.resource.font;
        base.OnUpdate();
        
        if (m_velocityTracking)
        {    
            // Apply existing velocity as displacement
            float dt     = TheTime.instance.delta_time;

            // Apply some damping to the velocity. Integrate to get displacement.
            float deltaV = -m_dragEndVelocity * VELOCITY_DAMPING;
            m_dragEndVelocity += deltaV * dt;

            float dDrag  = m_dragEndVelocity * dt;
            float dragNoOverflow    = m_dragOffset + dDrag;
            
            float oldDragApplied    = m_dragApplied;
            float oldDragOffset     = m_dragOffset;
            update_delta_drag(dragNoOverflow); // This will apply our flick, but not past the end of the list.

            // If we got to the end of the list we've no need to continue velocity.
            if (m_dragOffset == oldDragOffset && m_dragApplied == oldDragApplied )
            {
               m_dragEndVelocity = 0.0f;
            }

            // With exponential damping, the end position is given by d0 - (v0 / lambda) ... so solve for 0.0:
            // note the deltaV is already the value of a0, not a, since we've applied dt. With no
            // velocity left (deltaV 0) the list ends where it is, not at 0/0.
            float endPosition = deltaV == 0.0f ? 0.0f : (-m_dragEndVelocity*m_dragEndVelocity) / (2.0f * deltaV);

            // Now work out what the closest target point will be, in terms of the row.
            m_targetPosition = (float)Math.Round((m_dragOffset + endPosition) / f.lineHeight) * f.lineHeight;

            // Set up the filter to dampen the sliding scroll to that position.
            m_positionDamping.previousValue = m_dragOffset;
            m_positionDamping.enabled       = true;

            // When we're sliding, if we're close enough the scroll velocity's not doing much, just stop tracking it.
            if (Math.Abs(m_targetPosition) <= f.lineHeight && Math.Abs(m_dragEndVelocity) < VELOCITY_END)
            {
                m_velocityTracking = false;
                m_dragEndVelocity = 0.0f;
            }
        }

        // We do range checks when doing the drag initially (See OnDragged()) so we should not go past the
        // ends of the range in this. Also if we're not moving this filter will have no effect anyway.
        if (!(m_velocityTracking) && m_positionDamping.enabled)
        {
            float dragTick = m_positionDamping.tick(m_targetPosition);
            update_delta_drag(dragTick);
        }
        // Update button state. Do this in case the list is slipping horizontally.
        update_buttons();
    }

    public override Rect GetRect()
    {
        Vector2 pos = GetDrawPosition(size.x, (float)size.y);
        return new Rect(pos.x,pos.y,size.x,size.y);
    }

    protected override void DoRender(ref float zValue)
    {
        // Only render once it actually works.
        if (m_entries != null && m_hidden == false)
        {                  
            var f = font.resource.font;
            Vector2 screenPos = GetDrawPosition(size.x, (float)size.y);
            
            FontRenderer.instance.SetScissor((int)(screenPos.x), 
                                             (int)screenPos.y,
                                             size.x, size.y);

            // yPos runs downward from the top of the area. The drag offset shifts every row by the
            // same sub-line amount.
            float yPos = screenPos.y + f.ascender + m_dragOffset;

            // Determine which row to start rendering at. This is the lowest and we
            // need to view it if it's not blank 
            int ourIndex     = displayIndex - 1;
            if (ourIndex < 0)
            {
                ourIndex += m_entries.Length;
            }

            // We're displaying everything we always are.
            int rowStartIndex = displayIndex;
            int numDisplayedRows = numDisplayed;
            // The row above is drawn only if it holds the rank right before the displayed one, so
            // a slot holding another rank is never shown here.
            bool dispRowEntryPos = m_entries[ourIndex].isSet && // It's been loaded
                                 (m_entries[ourIndex].rank == (m_entries[displayIndex].rank - 1)); // It's not a fake entry (So the player's rank is never shown as '2' on all boards.

            if (dispRowEntryPos)
            {
                // If the row above exists then we'll shift a row up and show it as well
                yPos -= f.lineHeight;
                rowStartIndex = ourIndex;
                numDisplayedRows += 1;
            }

            // Render our entries
            for (int i=0; i < numDisplayedRows; ++i)
            {
                // Get an entry.
                if (rowStartIndex >= m_entries.Length)
                {
                    rowStartIndex -= m_entries.Length;
                }
                HighScoreEntry entry = m_entries[rowStartIndex];

                // Grab the strings to use for the rank, name and time.
                string positionString = entry.rank + ".";
                string nameString     = entry.playerName;
                // Each drawn row uses its own buffer. Buffer i matches the i-th drawn row, not the
                // entry's slot.
                char[] timeString     = m_timeStrings[i];
                format_time(timeString,entry.time);

                // Determine the layout for the string.
                float yDisplayPos     = (float)(Screen.height) - yPos;

                Color posColour  = positionColour;
                Color nameColour = this.nameColour;
                Color timeColour = this.timeColour;

                // If this is the player, update the colours.
                if (entry.isPlayers == true)
                {
                    Color pc = playerColour;
                    timeColour = pc;
                    nameColour = pc;
                    posColour = pc;
                }

                // Format a string which represents the rank, which is right-aligned.
                FontRenderer.instance.colour = posColour;
                TextDimensions dim = FontRenderer.GetTextDimensions(positionString,f);
                Vector2 loc;
                // The rank is right-aligned so that it ends at rankX.
                loc.m_x = rankX + screenPos.x - dim.width;
                loc.m_y = yDisplayPos;
                FontRenderer.instance.RenderText(positionString,f,loc);                        

                // Format a string which represents the player's name.
                FontRenderer.instance.colour = nameColour;
                loc.x = nameX + screenPos.x;
                FontRenderer.instance.RenderText(nameString, f, loc);

                // Format a string which represents the player's score.
                FontRenderer.instance.colour = timeColour;
                loc.x  = timeX + screenPos.x;
                FontRenderer.instance.RenderText(timeString, f, loc);

                // Move to the next line.
                yPos += f.lineHeight;

                ++rowStartIndex;
            }
            FontRenderer.instance.ClearScissor();
        }
    }


    /********************
     *  Events          *
     ********************/ 
    void grab_controls()
    {
        // Only grab them if they're actually doing anything
        if(internetEnabled)
        {
            // The scroll and drag inputs are used only for online boards, and release_controls
            // removes them under the same condition.
            GUIButton.RegisterHandler(GUIButtonLogic.HIGHSCORES_SCROLL_UP, do_scroll_up);
            GUIButton.RegisterHandler(GUIButtonLogic.HIGHSCORES_SCROLL_DOWN, do_scroll_down);
            GUIButton.RegisterHandler(GUIButtonLogic.HIGHSCORES_SCROLL_LEFT, do_scroll_left);
            GUIButton.RegisterHandler(GUIButtonLogic.HIGHSCORES_SCROLL_RIGHT, do_scroll_right);
            TheControls.instance.RegisterHandler(TheControls.eEvent.BEGIN_DRAG,OnBeginDragged);
            TheControls.instance.RegisterHandler(TheControls.eEvent.END_DRAG,OnEndDragged);
            TheControls.instance.RegisterHandler(TheControls.eEvent.DRAGGED,OnDragged);
        }
    }

    /**
     * This can't throw exceptions.
     */
    private string get_level_name()
    {
        return TheGame.instance.LevelName(currentLevel);
    }

    void grab_buttons()
    {
        // Only grab them if they're actually doing anything
        if(internetEnabled)
        {
            // Find all those up/down buttons and icon for lazyness
            GUIScreen screen = GUIManager.instance.topMost;
            foreach (Resource res in screen.components)
            {
                GUIButton button = res as GUIButton;
                if (button != null)
                {
                    if (button.logic == GUIButtonLogic.HIGHSCORES_SCROLL_UP)
                    {
                        m_scrollUp = button;
                    }
                    else if (button.logic == GUIButtonLogic.HIGHSCORES_SCROLL_DOWN)
                    {
                        m_scrollDown = button;
                    }
                    else if (button.logic == GUIButtonLogic.HIGHSCORES_SCROLL_LEFT)
                    {
                        m_scrollLeft = button;
                    }
                    else if (button.logic == GUIButtonLogic.HIGHSCORES_SCROLL_RIGHT)
                    {
                        m_scrollRight = button;
                    }
                }
            }

            m_iconTexture = screen.FindComponent<GUITexture>(TheGame.instance.highScoreGUIIcon);
            if (m_iconTexture != null)
            {
                swap_icon_image();
            }
            
        }
    }

    void release_controls()
    {
        if(internetEnabled)
        {
            TheControls.instance.RemoveHandler(TheControls.eEvent.DRAGGED,OnDragged);
            TheControls.instance.RemoveHandler(TheControls.eEvent.END_DRAG,OnEndDragged);
            TheControls.instance.RemoveHandler(TheControls.eEvent.BEGIN_DRAG,OnBeginDragged);
            GUIButton.RemoveHandler(GUIButtonLogic.HIGHSCORES_SCROLL_RIGHT);
            GUIButton.RemoveHandler(GUIButtonLogic.HIGHSCORES_SCROLL_LEFT);
            GUIButton.RemoveHandler(GUIButtonLogic.HIGHSCORES_SCROLL_DOWN);
            GUIButton.RemoveHandler(GUIButtonLogic.HIGHSCORES_SCROLL_UP);

            m_scrollUp = null;
            m_scrollDown = null;
            m_scrollLeft = null;
            m_scrollRight = null;
        }
    }

    private void do_scroll_up(GUIComponent component, string parameter)
    {
        scroll_up();
    }

    private bool can_up()
    {
        return (displayRank > 1);
    }

    private bool scroll_up()
    {
        bool ok = false;    
        if (can_up())
        {
            m_requestRank = displayRank - 1;

            // Scrolls at once only if the rank is already in the ring. Otherwise a fetch is
            // forced, and m_requestRank is applied when it succeeds.
            if (is_loaded_rank(m_requestRank))
            {
                // If we're caching we shouldn't always subtract.
                if (upCached < m_targetCache)
                {
                    // If we're caching less than our targetCache (suggested amount of scores)
                    // Get the next row up if we have space.
                    speculate_fetch_front();
                }

                // Returns true even when only a fetch was started, so drag loops keep consuming
                // the delta.
                displayRank -= 1;
            }
            else
            {
                force_fetch_internet_score(m_requestRank);
            }
            ok = true;
        }

        return ok;
    }

    private void do_scroll_down(GUIComponent component, string parameter)
    {
        scroll_down();
    }

    private bool can_down()
    {
        // Until the board's end has been seen, scrolling down is always allowed. After that it
        // stops once the last rank fills the bottom row.
        if (displayRank <= maxRank - m_numLines || !m_seenEnd)
        {
            return true;
        }
        return false;
    }

    private bool scroll_down()
    {
        bool ok = false;    
        if (can_down())
        {
            m_requestRank = displayRank + 1;

            // We need to check is_loaded_rank for the bottom ones, because of jumping further than 1 row
            if ( is_loaded_rank(m_requestRank + (m_numLines - 1)) )
            {
                if (downCached < m_targetCache)
                {
                    // Get the next row down if we have space.
                    speculate_fetch_back();
                }

                displayRank += 1;
            }
            else
            {
                force_fetch_internet_score(m_requestRank + (m_numLines -1));
            }
            ok = true;
        }

        return ok;
    }

    private void do_scroll_left(GUIComponent component, string parameter)
    {
        int newLevel = leftLevel;
        if (newLevel != -1)
        {
            currentLevel = newLevel;
        }
    }

    private void do_scroll_right(GUIComponent component, string parameter)
    {
        int newLevel = rightLevel;
        if (newLevel != -1)
        {
            currentLevel = newLevel;
        }
    }

    private void update_buttons()
    {
        if(m_scrollLeft != null)
        {
            if(leftLevel != -1)
            {
                m_scrollLeft.active = true;
            }
            else
            {
                m_scrollLeft.active = false;
            }
        }

        if(m_scrollRight != null)
        {
            if(rightLevel != -1)
            {
                m_scrollRight.active = true;
            }
            else
            {
                m_scrollRight.active = false;
            }
        }

        if (m_scrollUp != null)
        {
            if (displayRank > 1)
            {
                m_scrollUp.active = true;
            }
            else
            {
                m_scrollUp.active = false;
            }
        }
        if (m_scrollDown != null)
        {
            if (can_down())
            {
                m_scrollDown.active = true;
            }
            else
            {
                m_scrollDown.active = false;
            }
        }
    }

    private void swap_icon_image()
    {
        if (internetEnabled)
        {
            bool ok = false;
            if (m_iconTexture != null)
            {
                // Deactivate any resource we've activated.
                if (m_activatedResource != null)
                {
                    // Only one level icon stays activated at a time. The previous one is released
                    // before the next is activated.
                    m_activatedResource.Deactivate();
                    m_activatedResource = null;
                }

                TextureResource texture = TheGame.instance.GetLevelDescription(m_currentLevel).iconImage.resource;
                
                // The screen's own icon is kept once, so a level without an icon and Retire can
                // put it back.
                if (m_originalIcon == null)
                {
                    m_originalIcon = m_iconTexture.texture.resource;
                }
                if (texture != null)
                {
                    texture.Activate();
                    m_activatedResource = texture;
                    m_iconTexture.instantiatedTexture = texture.texture;
                    ok = true;
                }

                if (!ok)
                {
                    m_iconTexture.instantiatedTexture = m_originalIcon.texture;
                }
            }
        }
    }

    /// <summary>
    /// Writes the time as mm:ss.mmm into a reused buffer, so drawing allocates no string. For
    /// example, 75.25 seconds gives "01:15.250". Minutes are capped at 99.
    /// </summary>
    private void format_time(char[] timeStr, float timeValue) 
    {
        int iMinutes = (int)(timeValue / 60.0f);
        iMinutes = Math.Min(99, iMinutes); // We cap our score at 99:59
        int iSeconds = (int)(timeValue - (iMinutes * 60.0f));
        iSeconds = Math.Min(99, iSeconds); 
        // The milliseconds are what is left after whole minutes and seconds are taken off,
        // truncated and then capped at 999.
        int iMilliseconds = (int)((timeValue - iSeconds - iMinutes * 60) * 1000);
        iMilliseconds = Math.Min(999, iMilliseconds); 

        // Convert to ints
        int iMinutesTens       = iMinutes / 10;
        int iMinutesUnits      = iMinutes - (iMinutesTens * 10);

        int iSecondsTens       = iSeconds/10;
        int iSecondsUnits      = iSeconds - (iSecondsTens*10);
        int iMillisecondsHun   = (int)(iMilliseconds / 100.0f);
        int iMillisecondsTens  = (iMilliseconds - iMillisecondsHun*100) / 10;
        int iMillisecondsUnits = iMilliseconds - (iMillisecondsTens*10) - (iMillisecondsHun*100);

        timeStr[0] = (char)('0' + iMinutesTens);
        timeStr[1] = (char)('0' + iMinutesUnits);
        timeStr[2] = ':';
        timeStr[3] = (char)('0' + iSecondsTens);
        timeStr[4] = (char)('0' + iSecondsUnits);
        timeStr[5] = '.';
        timeStr[6] = (char)('0' + iMillisecondsHun);
        timeStr[7] = (char)('0' + iMillisecondsTens);
        timeStr[8] = (char)('0' + iMillisecondsUnits);
    }

    private void fetch_internet_score(int levelNo, int rank, int count, int insertEntry, bool loadOnFront)
    {
        if (internetEnabled)
        {
            if (TheOnline.DISABLED == false)
            {
                if (rank < 1) Debug.LogError("Rank too low");

                HighScoresGetScore getScore = new HighScoresGetScore(levelNo, rank - 1, count, insertEntry, loadOnFront);
                getScore.OnCompleteEvent += update_network_scores;
                
                // If the scores fetch is empty then transactions must already be running so
                // we just put ourselves on the end.
                if (m_scoresFetch.Count == 0)
                {
                    getScore.process();
                }

                // Add it to our list of transactions.
                m_scoresFetch.Add(getScore);
            }
        }
    }
    
    private void force_fetch_internet_score(int loadRank)
    {
        if (internetEnabled)
        {
            if (TheOnline.DISABLED == false)
            {
                //First of all we need to stop loading the current scores.
                if (m_scoresFetch.Count != 0) {
                    // First we check if any of the transactions in progress contain or partly contain the loadRank.
                    if ( m_scoresFetch[0].ContainsRank( loadRank ) == true ) {
                        return;
                    }
                    // If we want to jump back we should cancel the one in progress
                    m_scoresFetch[0].abort();
                    m_scoresFetch.Clear();
                }

                // Now we can continue as if the transaction's cancelled.
                int firstRank, count;
                bool onFront;
                if (!find_fetch_range(loadRank, out firstRank, out count, out onFront))
                {
                    Debug.LogError("force_fetch_internet_score is trying to load something that's not adjacent");
                }

                // Hides the table until the load completes. The handler added below shows it again
                // whether or not the load succeeded.
                show_loading();

                // Here and in the other fetches, the level number is passed as currentLevel + 1
                // and the first rank is passed zero-based.
                HighScoresGetScore getScore = new HighScoresGetScore(currentLevel + 1, firstRank - 1, count, -1, onFront);
                getScore.OnCompleteEvent += update_network_scores;
                // Moves the display to m_requestRank only if the load succeeds, so a failed fetch
                // leaves the view where it was.
                getScore.OnSuccessEvent  += set_request_rank;
                getScore.OnCompleteEvent += do_remove_loading;

                // Note we need to process it as soon as we add it, because if we don't
                // we won't know if it succeded at load.
                getScore.process();

                // If we had an empty list it'll go at the front.
                m_scoresFetch.Insert(0,getScore);
            }
        }
    }

    private void speculate_fetch_front()
    {
        if (internetEnabled)
        {
            if (TheOnline.DISABLED == false)
            {
                // Ranks start at 1, so there is nothing to fetch above rank 1.
                int newRank = m_frontRank - 1;
                if (newRank > 0)
                {
                    // First of all we check to see if we're already waiting for this rank to be loaded.
                    foreach(HighScoresGetScore trans in m_scoresFetch)
                    {
                        // If we are already waiting for this row to be loaded, we
                        // don't need to start a new load.
                        if (trans.ContainsRank(newRank) == true)
                        {
                            return;
                        }
                    }

                    // Now we can continue as if the transaction's cancelled.
                    int firstRank = -1, count = -1;
                    bool onFront = true;
                    if (!find_fetch_range(newRank, out firstRank, out count, out onFront))
                    {
                        Debug.LogError("force_fetch_internet_score is trying to load something that's not adjacent");
                    }

                    if(onFront == false)
                    {
                       Debug.LogError("speculate_fetch_front should not be putting on the back");
                    }

                    HighScoresGetScore getScore = new HighScoresGetScore(currentLevel + 1, firstRank - 1, count, -1, onFront);
                    getScore.OnCompleteEvent    += update_network_scores;
                    getScore.process();

                    // It's at the back because since we're catching completions when we specualte, specualtion
                    // completions will clear the list, and when we can't specualte the load is taking too long 
                    // so someone has pressed a bunch of scroll buttons.
                    m_scoresFetch.Add(getScore);
                }
            }
        }
    }

    private void speculate_fetch_back()
    {
        if (internetEnabled)
        {
            if (TheOnline.DISABLED == false)
            {
                int newRank = m_backRank + 1;
                // Until the end of the board has been seen, ranks past maxRank may still exist, so
                // fetching below them is allowed.
                if (!m_seenEnd || newRank <= m_maxRank)
                {
                    // First of all we check to see if we're already waiting for this rank to be loaded.
                    foreach(HighScoresGetScore trans in m_scoresFetch)
                    {
                        // If we are already waiting for this row to be loaded, we
                        // don't need to start a new load.
                        if (trans.ContainsRank(newRank) == true)
                        {
                            return;
                        }
                    }

                    // Now we can continue as if the transaction's cancelled.
                    int firstRank, count;
                    bool onFront;
                    if (!find_fetch_range(newRank, out firstRank, out count, out onFront))
                    {
                        Debug.LogError("force_fetch_internet_score is trying to load something that's not adjacent");
                    }

                    if(onFront == true)
                    {
                        Debug.LogError("speculate_fetch_back should not be putting on the front");
                    }

                    HighScoresGetScore getScore = new HighScoresGetScore(currentLevel + 1, firstRank - 1, count, -1, onFront);
                    getScore.OnCompleteEvent    += update_network_scores;
                    getScore.process();

                    // It's at the back because since we're catching completions when we specualte, specualtion
                    // completions will clear the list, and when we can't specualte the load is taking too long 
                    // so someone has pressed a bunch of scroll buttons.
                    m_scoresFetch.Add(getScore);
                }
            }
        }
    }

    private void set_request_rank(object sender, EventArgs args)
    {
        displayRank = m_requestRank;
    }

    private void do_remove_loading(object sender, EventArgs args)
    {
        remove_loading();
    }

    private void update_network_scores(object sender, EventArgs args)
    {
        // Get the transaction out
        HighScoresGetScore transaction = (HighScoresGetScore)sender;

        // Did it work
        if (transaction.succeeded)
        {
            // Get the response
            GetScores.Response response = transaction.response;
            
            // The entries.
            Debug.Log(String.Format("We got {0} scores", response.highscores.Count));

            // Check if we're at the end of the board. If we specified less than the amount we tried for, we're missing them.
            if ( response.highscores.Count != transaction.count )
            {
                m_seenEnd = true;
            }
            else if ( m_seenEnd && 
                      (response.highscores[response.highscores.Count-1].rank > m_maxRank) )
            {
                // reset the end flag if there's any more possibility of entries.
                m_seenEnd = false;
            }

            if (response.highscores.Count != 0)
            {
                // Where, in our circular list of high scores this transaction is going.
                int resultIndex = 0;

                // We add them at the front.
                if (transaction.m_onFront)
                {
                    // Work out the starting index
                    int startIndex = m_frontIndex - response.highscores.Count;

                    // First we check that this data is sequential.
                    if (response.highscores[response.highscores.Count - 1].rank != (m_frontRank-1))
                    {
                        Debug.LogError("update_network_scores is trying to write a non-consecutive rank on the front\n");
                    }

                    if (startIndex < 0)
                    {
                        startIndex += m_entries.Length;
                    }

                    // Null out anything that's not just been updated.
                    clear_entries(startIndex, response.highscores.Count);

                    resultIndex = m_frontIndex = startIndex;
                    m_frontRank = response.highscores[0].rank;
                    // If this is the first one we loaded we need to initialise these.
                    if ( m_backRank == 0 )
                    {
                        m_backIndex = (m_frontIndex + response.highscores.Count) -1;
                        if (m_backIndex >= m_entries.Length)
                        {
                            m_backIndex -= m_entries.Length;
                        }
                        m_backRank  = response.highscores[response.highscores.Count-1].rank;
                    }
                    else
                    {
                        m_backRank = Math.Max(m_backRank, response.highscores[response.highscores.Count-1].rank);
                    }
                }
                else
                {
                    int endIndex = m_backIndex + response.highscores.Count;

                    // Back data must start at the rank right after the current back rank.
                    if (response.highscores[0].rank != (m_backRank + 1))
                    {
                        Debug.LogError("update_network_scores is trying to write a non-consecutive rank on the back\n");
                    }

                    if (endIndex >= m_entries.Length)
                    {
                        endIndex -= m_entries.Length;
                    }

                    // Null out anything that's not being updated.
                    resultIndex = m_backIndex + 1;
                    if (resultIndex >= m_entries.Length)
                    {
                        resultIndex -= m_entries.Length;
                    }

                    clear_entries(resultIndex, response.highscores.Count);
                                                   
                    m_backIndex = endIndex;
                    m_backRank  = response.highscores[response.highscores.Count-1].rank;

                    // If this is the first one we loaded we need to initialise these.
                    if ( m_frontRank == 0 )
                    {
                        m_frontRank = response.highscores[0].rank;
                        m_frontIndex = resultIndex;
                    }
                    else
                    {
                        // Some implicit asssumptions make this necessary.
                        m_frontRank = Math.Min(m_frontRank, response.highscores[0].rank);
                    }
                }

                // If we've been given the result of where that is, use that instead.
                if ( transaction.m_resultElement >= 0 )
                {
                    resultIndex = transaction.m_resultElement;
                }

                // Caps the write at the ring size, so one response can never lap the ring and
                // overwrite its own rows.
                int numWritten = Math.Min(response.highscores.Count, m_entries.Length);
                int writeIndex = resultIndex; 
                // Fill the new rows
                for(int i=0; i < numWritten; ++i)
                {
                    // Never, ever overwrite something that's on screen. It'll break the ui.
                    if( !IsOnScreenIndex(writeIndex) )
                    {
                        // Update the local entry
                        HighScoreEntry entry = m_entries[writeIndex];
                        entry.playerName = response.highscores[i].name;
                        entry.time  = response.highscores[i].time;
                        entry.rank = response.highscores[i].rank;
                        entry.isSet = true;

                        m_maxRank = Math.Max(entry.rank, m_maxRank);
                    }

                    //try the next index.
                    writeIndex++;
                    if (writeIndex >= m_entries.Length)
                    {
                        writeIndex = 0;
                    }
                }  

                // Set up this on the first one.
                if (m_displayRank == 0)
                {
                    m_displayRank = response.highscores[0].rank;
                    m_displayIndex = resultIndex;
                }
            }
        }

        // The list is run as a FIFO: only the head transaction is in progress, and each completion
        // starts the next one, whether or not it succeeded.
        m_scoresFetch.Remove(transaction);

        // One transaction is done, but if we have any more process them now.
        if (m_scoresFetch.Count > 0)
        {
            m_scoresFetch[0].process();
        }
    }

    private void clear_entries(int firstIndex, int count)
    {
        int clearIndex = firstIndex;
        for (int i = 0; i < count; ++i)
        {
            if (clearIndex >= m_entries.Length)
            {
                clearIndex -= m_entries.Length;
            }

            // Clearing a visible row would blank it on screen, so it is logged. The slot is still
            // cleared.
            if( IsOnScreenIndex(clearIndex) )
            {
                Debug.LogError("We're trying to clear an index that is being displayed");
            }

            m_entries[clearIndex].isSet = false;

            ++clearIndex;
        }   
    
        // Move the front and back pointers to account for the entries that we're clearing.
        // This could happen in two situations, first if we're speculating, we're in trouble.
        // and probably shouldn't have speculated.
        if (m_frontIndex >= firstIndex &&
            m_frontIndex <  (firstIndex+count) &&
            m_frontRank != 0) // 0 to say empty
        {
            m_frontIndex = firstIndex + count;
            if (m_frontIndex >= m_entries.Length)
            {
                m_frontIndex -= m_entries.Length;
            }
            // When a clear covers the front slot, the front moves to the first slot after the
            // cleared block. Its rank becomes 0, meaning empty, if that slot holds no data.
            m_frontRank = m_entries[m_frontIndex].isSet ? m_entries[m_frontIndex].rank : 0; 
        }
    
        // Next, there's a chance that we're seeing all four and prefetching, and this will catch the ones that we prefetched
        // into.
        if (m_backIndex >= firstIndex && 
            m_backIndex < (firstIndex + count) &&
            m_backRank != 0) // non empty, means we're going to overwrite something
        {
            // When a clear covers the back slot, the back moves to the slot just before the
            // cleared block, with rank 0 if that slot is empty.
            m_backIndex = firstIndex - 1;
            if (m_backIndex < 0)
            {
                m_backIndex += m_entries.Length;
            }
            m_backRank = m_entries[m_backIndex].isSet ? m_entries[m_backIndex].rank : 0; 
        }
    }

    private void fetch_local_scores(int levelNo)
    {
        // Grab the high scores
        ClearEntries();
        HighScoreTable table = TheGame.instance.GetHighScores(levelNo);
        if (table != null)
        {
            // Local tables are cut to the ring size. Their ranks are numbered from 1 in table
            // order.
            int count = Math.Min(m_entries.Length, table.count);
            for (int i=0; i < count; ++i)
            {
                HighScoreEntry scoreEntry = table[i];
                AddEntry(i+1,scoreEntry.playerName,scoreEntry.time, scoreEntry.isPlayers);
            }
        }

        // A local table is complete, so the end of the board counts as seen and can_down is
        // limited by maxRank.
        m_seenEnd = true;
    }
    
    /*******************
     *  Public Data    *
     *******************/

    /**
     * The size of the high scores area.
     */
    public IntVector2 size
    {
        get { return m_size; }
        set { m_size = value; }
    }

    /**
     * The x offset to render the player ranking, local to whereever the score is drawn.
     */
    public int rankX
    {
        get { return m_rankX; }
        set { m_rankX = value; }
    }

    /**
     * The x offset to render the player name, local to whereever the score is drawn.
     */
    public int nameX
    {
        get { return m_nameX; }
        set { m_nameX = value; }
    }

    /**
     * The x offset to render the player score, local to whereever the score is drawn.
     */
    public int timeX
    {
        get { return m_timeX; }
        set { m_timeX = value; }
    }

    /**
     * The font to draw the high score text with.
     */
    public GenericResourceBinding<FontResource> font
    {
        get { return m_font; }
        set { m_font = value; }
    }

    /**
     * The colour of the ranking
     */
    public Color positionColour
    {
        get { return m_positionColour; }
        set { m_positionColour = value; }
    }

    /**
     * The colour of high scoring player's name.
     */
    public Color nameColour
    {
        get { return m_nameColour; }
        set { m_nameColour = value; }
    }

    /**
     * The colour of high scoring player's time.
     */
    public Color timeColour
    {
        get { return m_timeColour; }
        set { m_timeColour = value; }
    }

    /**
     * Colour to represent the player in the high scores table.
     */
    public Color playerColour
    {
        get { return m_playerColour; }
        set { m_playerColour = value; }
    }

    /**
     * Determines whether we try to download scores from the network.
     */
    public bool internetEnabled
    {
        get { return m_internetEnabled; }
        set { m_internetEnabled = value; }
    }

    /**
     * The number of lines that fit into the height of the area.
     */
    public int numLines
    {
        get { return m_numLines; }
    }
    

    /*******************
     *  Private Data   *
     *******************/

    /**
     * The number of lines that fit into the height of the area.
     */
    private int m_numLines;

    /**
     * The amount of data we aim to use in our caching. How many rows we aim 
     * to get before we're asking for a new row.
     */
    private static readonly float      POSITION_DAMPING              = 0.1f;
    private static readonly float      VELOCITY_DAMPING              = 5.0f;
    private static readonly float      VELOCITY_END                  = 50.0f;
    private int                        m_targetCache;

    /** 
     * The time strings to display. We keep a bunch of these in the data structure due to 
     * the time it takes to reallocate the strings, even if we do opt to go for range checks after
     * write on the cachecount
     */
    private char[][] m_timeStrings;

    /**
     * The current level.
     */
    private int m_currentLevel;

    /**
     * The selection buttons.
     */
    [System.Xml.Serialization.XmlIgnore] public GUIButton m_scrollUp;
    [System.Xml.Serialization.XmlIgnore] public GUIButton m_scrollDown;
    [System.Xml.Serialization.XmlIgnore] public GUIButton m_scrollLeft;
    [System.Xml.Serialization.XmlIgnore] public GUIButton m_scrollRight;
    private bool m_grabbedButtons;

    /**
     * When the display selects a different score board (ie. right) we swap the icon resource to
     * be that of the board's icon. 
     */
    [System.Xml.Serialization.XmlIgnore] public GUITexture  m_iconTexture;
    [System.Xml.Serialization.XmlIgnore] public TextureResource m_originalIcon;
    [System.Xml.Serialization.XmlIgnore] public Resource    m_activatedResource;

    /**
     * We need to be able to keep track of multiple scores fetch transactions at once
     * we store them in a List and we know that the one at the front will finish
     * first. We use FIFO to ensure this happens.
     */
    private List<HighScoresGetScore> m_scoresFetch;
    /// <summary>
    /// A score fetch that remembers which end of the ring its rows go to and an optional fixed
    /// target slot.
    /// </summary>
    private class HighScoresGetScore : GetScores
    {
        public int m_resultElement;
        public bool m_onFront;

        public HighScoresGetScore(int levelNo, int first, int count, int resultElement, bool isOnFront)
            : base(levelNo,first,count)
        {
            m_resultElement = resultElement;
            m_onFront = isOnFront;
        }

        public bool ContainsRank( int rank )
        {
            // The transaction's first is zero-based, so it covers ranks first+1 to first+count.
            // For example, first 9 with count 7 covers ranks 10 to 16.
            int firstContained = base.first + 1;
            int lastContained = base.first + 1 + (base.count - 1);
            if( (rank >= firstContained) && ( rank <= lastContained ) )
            {
                return (true);
            }
            
            return (false);
        }

    }

    /**
     *  Boundaries of the high scores entries.
     * 
     *      back--->   
     *                -------------------------
     *                |          12           |
     *                |          11           |
     * display rank-> |          10           |
     *                |           9           |
     *  front ---->   |           8           |
     * <---height---> |           |           |
     *                |           |           |
     *                |           |           |
     *                |           | <-display |
     *                |           | rank-1    |
     *                |-----------------------|
     *                |                       |
     *                |                       |
     *                |  <------size.x------> |
     *
     *  We keep a list of high scores to display. This is much bigger than necessary so we don't
     *  need to load them while sliding the menu. In above example, back is pointing at our 12th
     *  score entry (index = 11 because index=0 would be score=1)
     *  However as more scores come in, we might not have the high score of 1 linked, so we can
     *  deal with starting linked lists at different offsets. Front will point at our 8th score, again
     *  index=7 rather than index=0, because index=0 is the score=1.
     *
     *  displayIndex will be a list of 7 (if our display area is of size 7). to get the next ones on
     *  display we inc the value by one and get the top, while dec by 1 to get the bottom and 6 modulo
     *  inc to get the rest. The score=2 entry is written directly below 0 
     *
     *  The entries are either fetched from local memory (waveform) or internet memory. 
     *  When we reach the position:
     *                -------------------------
     *                |          12           |
     *                |                       |   <-toprow
     *  display rank->|          10           |
     *  front  ---->  |           9           |   <-- bottomrow
     *                |           |           |
     *  back          |           |           |
     *                |           |           |
     *                |           |           |
     *                |      display rank - 1 |
     *                |-----------------------|
     *                |                       |
     *                |                       |
     *                |                       |
     *                |                       |
     *
     *  displayRank = back; front = back - (numLines*4); // To get four times load scores
     */
    private HighScoreEntry[] m_entries;
    private int m_displayIndex;
    private int m_frontIndex;
    private int m_backIndex = -1;
    private int m_displayRank;
    private int m_requestRank;
    private int m_frontRank;
    private int m_backRank;
    private int m_maxRank;
    private bool m_seenEnd;

    private int displayIndex 
    { 
        get{ return m_displayIndex; }
    }
    private int displayRank
    { 
        get { return m_displayRank; }

        // When we alter the displayRank, we need to also alter the displayIndex.
        set 
        { 
            // Keeps the display index tied to the rank: the index moves by the same amount as the
            // rank and wraps around the ring. For example, with 20 entries, index 18 and a rank
            // change of +3, the index becomes 1.
            int rankDelta = value - m_displayRank;
            m_displayRank = value;
            m_displayIndex += rankDelta;
            while (m_displayIndex < 0)
            {
                m_displayIndex += m_entries.Length;
            }
            while (m_displayIndex >= m_entries.Length)
            {
                m_displayIndex -= m_entries.Length;
            }
        }
    }
    private int maxRank
    {
        get { return m_maxRank; }
    }

    /**
     * The number of entries that are currently being displayed on screen.
     * This isn't necessarily what you'd expect due to the way we render the lines
     * while moving the high score list rather than while it's stationary
     */
    private int numDisplayed
    {
        get
        {
            int dragAmount = 0;
            if (m_dragOffset < 0.0f)
            {
                dragAmount = 1;
            }
            // Rows drawn are numLines, plus one more while the list is dragged to a negative
            // offset, but never more than the ranks left from displayRank to maxRank. For example,
            // with numLines 7, maxRank 12 and displayRank 10, only 3 rows are drawn. While no rank
            // has been displayed yet, this is 0.
            return (Math.Min(m_numLines + dragAmount, (displayRank>0)?(maxRank - displayRank + 1):0));                 
        }
    }

    private int upCached
    {
        // Loaded rows above the display rank.
        get { return m_displayRank - m_frontRank; }
    }

    private int downCached
    {
        // Loaded rows below the visible block. A value below m_targetCache triggers a speculative
        // fetch at the back.
        get { return m_backRank - (m_displayRank + numDisplayed); }
    }

    [System.Xml.Serialization.XmlIgnore]
    public int currentLevel
    {
        get { return m_currentLevel; }
        set { 
            // The level is clamped to 0..numLevels-1. Setting it always resets the board and
            // starts a reload.
            int val = Math.Max(Math.Min(value, TheGame.instance.numLevels - 1),0);
        
            m_currentLevel = val;
            OnLevelChanged();
        }
    }

    private int leftLevel
    {
        get
        {
            // Walks down to the nearest unlocked level that has a high-score table, or returns -1
            // if there is none.
            int val = currentLevel-1;
            while (val >= 0)
            {
                if (TheGame.instance.LevelLocked(val))
                {
                    --val;
                    continue;
                }
                if (TheGame.instance.GetHighScores(val) != null)
                {
                    break;
                }

                --val;
            }
            
            if (val < 0) return -1;
            return val;
        }
    }

    private int rightLevel
    {
        get
        {
            // Walks up to the nearest unlocked level that has a high-score table, or returns -1 if
            // there is none.
            int val = currentLevel+1;
            while (val < TheGame.instance.numLevels)
            {
                if (TheGame.instance.LevelLocked(val))
                {
                    ++val;
                    continue;
                }
                if (TheGame.instance.GetHighScores(val) != null)
                {
                    break;
                }

                ++val;
            }
            
            if (val >= TheGame.instance.numLevels) return -1;
            return val;
        }
    }

    /**********************
     *  Events            *
     **********************/
    private void OnLevelChanged()
    {
        // Reset the drag offsets.
        m_dragOffset = 0.0f;
        m_dragApplied = 0.0f;
        ClearEntries();  
        m_seenEnd = false;
        m_hidden = false;
        m_dragEndVelocity = 0.0f;
        m_targetPosition = 0.0f;
        
        // Clear the old boards out, with the fetches still pending for them.
        foreach (HighScoreEntry entry in m_entries)
        {
            entry.isSet = false;
        }
        foreach (Transaction trans in m_scoresFetch)
        {
            trans.abort();
        }
        m_scoresFetch.Clear();

        // Load the board / fetch internet scores; a board without internet loads the local table.
        if (internetEnabled && TheOnline.DISABLED == false)
        {
            // The first load asks for numLines+1 ranks from rank 1 and then numLines-1 more,
            // 2*numLines in total. For example, numLines 7 loads ranks 1 to 8 and then ranks 9 to
            // 14, and the second load starts only after the first completes.
            int firstLoadSize = m_numLines+1;
            fetch_internet_score(currentLevel + 1, 1, firstLoadSize  ,    -1,false);
            fetch_internet_score(currentLevel + 1, 1 + firstLoadSize, m_numLines-1, -1,false);
        }
        else
        {
            // The offline path loads the local table for this level directly, with no
            // transactions.
            fetch_local_scores(currentLevel);
        }                     

        swap_icon_image();
    }

    // Checks if index is within the range of indexes
    // we're displaying.
    private bool IsOnScreenIndex(int index)
    {
        // With nothing displayed, no slot counts as on screen, so any slot may be written.
        if (numDisplayed == 0)
        {
            return false;
        }

        // The on-screen block can wrap past the end of the ring. For example, with 20 entries,
        // displayIndex 18 and 5 rows shown, endIndex is 23 and the tail is 3, so indices 18, 19,
        // 0, 1 and 2 count as on screen.
        int endIndex = displayIndex + numDisplayed;
        if ( endIndex > m_entries.Length )
        {
            int tailDisplayIndex = endIndex - m_entries.Length;
            return ((index >= displayIndex) || (index < tailDisplayIndex));
        }
        else
        {
            return ((index >= displayIndex) && (index < endIndex));
        }
    }
    
    private bool is_loaded_rank( int srchRank )
    {
       bool ret = false;
       // Ranks in the ring are always one consecutive block from the front to the back, and both
       // ends must be set.
       if ( (m_frontRank != 0) && 
            (m_backRank  != 0) &&
            (srchRank >= m_frontRank) && 
            (srchRank <= m_backRank) )
       {
          ret = true;
       }

       return ret;
    }

    private bool find_fetch_range( int srchRank, 
                                   out int firstRank, 
                                   out int count, 
                                   out bool onFront )
    {
       firstRank = 0;
       count     = 0;
       onFront   = false;
       
       if( (m_frontRank != 0) && (m_backRank != 0) ) //i.e. the back and front actually point to valid data
       {
         // First we try the front
         int frontDelta = m_frontRank - srchRank;
         // A rank just above the loaded block, by no more than numLines, is fetched as the
         // numLines ranks that end just before the front rank.
         if (frontDelta > 0 && frontDelta < (m_numLines + 1))
         {
            firstRank = m_frontRank-m_numLines;
            count = m_numLines;
            // The top of the board clips the request. For example, with front rank 5 and numLines
            // 7, firstRank starts at -2, so count becomes 7 - 3 = 4 and ranks 1 to 4 are fetched.
            if (firstRank < 1) 
            {
                // We've run out of high score table rank
                // so we need to understand that we're going to do
                // less than numlines amount.
                count = count - (1 - firstRank);
                firstRank = 1;  
                if (count < 0) { Debug.LogError("Trying to get a -ve Count"); }
                else if (count == 0) { return false; } // See if the back'll want it
            }
            onFront = true;
            return true;
         }
         else
         {
            // We couldn't have found it if it was more than numLines and a little
            // away from the back.
            int backDelta     = srchRank - m_backRank;
            // A rank just below the loaded block, by no more than numLines, is fetched as the
            // numLines ranks that start right after the back rank.
            if (backDelta > 0 && backDelta < (m_numLines + 1))
            {
                firstRank = m_backRank + 1;
                count     = m_numLines;
                onFront   = false;
                return true;
            }
         }
       }
       
       // Fails when nothing is loaded yet or when the rank is not next to either end of the loaded
       // block.
       return false;
    }

    private void show_loading()
    {
        m_hidden = true;
    }

    private void remove_loading()
    {
        m_hidden = false;
    }

    /************
     *  Inputs  *
     ************/
    /**
     * We need to retrieve the vertical screen offset delta since these quantities don't change.
     */
    private ExponentialFilter m_positionDamping = new ExponentialFilter(POSITION_DAMPING);
    private IntVector2    m_originalSize = default(IntVector2);

    /**
     * Mouse dragging support.
     */
    private float              m_dragOffset;
    private float              m_dragApplied;
    
    protected virtual void OnBeginDragged(Vector3 dragDelta)
    {    
        var f = font.resource.font;
        // A new drag starts with nothing applied and stops any flick still running.
        m_dragApplied = 0.0f;
        m_dragEndVelocity = 0.0f;
        m_velocityTracking = false;
    }
    
    protected virtual void OnEndDragged(Vector3 dragDelta)
    {
        var f = font.resource.font;
        // A non-zero offset at release gets a snap target at the nearest whole line. The flick
        // velocity below then runs from that state.
        if ( m_dragOffset != 0.0f )
        {
            m_positionDamping.previousValue = m_dragOffset;
            m_positionDamping.enabled       = true;

            // The line we're aiming for will be the closest whole line to zero.
            float numLines = (float)Math.Round(m_dragOffset / f.lineHeight);
            m_targetPosition = numLines * f.lineHeight;
        }

        // The release velocity starts the flick that OnUpdate damps with VELOCITY_DAMPING.
        m_dragEndVelocity = TheControls.instance.dragVelocity.y;
        m_velocityTracking = true;
    }
        
    private void update_delta_drag(float newDelta)
    {  
        var f = font.resource.font;
        float newDragApplied = newDelta + m_dragApplied;

        // A negative delta scrolls toward lower entries. Each whole line consumed calls
        // scroll_down and moves m_dragApplied by one line height.
        if ( newDelta < 0.0f ) // We're checking against negatives because we scroll in the opposite direction to the drag.
        {
              if( !can_down() )
              {
                 // At the bottom the delta is cancelled so the list cannot be pulled past its last
                 // row.
                 newDelta = 0.0f;
                 newDragApplied = m_dragApplied; // So the delta gets to zero.
              }
              
              // If there was some residual from dragging up, we can ignore that, before adding the rest.
              while (newDelta < 0.0f)
              {
                 if (!scroll_down())
                 {
                     break;
                 }
                 m_dragApplied -= f.lineHeight;
                 newDelta += f.lineHeight;
              }
        
              // Remove what we've rendered from the dragOffsetAmount
              m_dragOffset = newDragApplied - m_dragApplied;
        }
        else if ( newDelta > 0.0f)
        {  
            // If there was already some residual drag applied, we'll use that instead. 
            // But if it's more than a full line's height, we should scroll instead.    
            while (newDelta >= f.lineHeight)
            {
                if (!scroll_up())
                {
                    break;
                }
                m_dragApplied += f.lineHeight;
                newDelta -= f.lineHeight;
            }
                     
            if(can_up())
            {
               m_dragOffset = newDragApplied - m_dragApplied;        
            }
            else
            {
               // At rank 1 the offset is zeroed so the list cannot be pulled down past the top.
               m_dragOffset = 0.0f;
            }
        }

    }

    protected virtual void OnDragged(Vector3 dragDelta)
    {
        // Get the delta
        float delta = dragDelta.y;
        
        // drag delta is how far we've moved the item already (positive helps here)
        float renderDelta = delta - m_dragApplied;
        
        update_delta_drag(renderDelta);
    }
    
    // Velocity dragging a lá iPhone.
    private bool  m_velocityTracking;         // If we're drag tracking end velocity.
    private float m_dragEndVelocity;          // The velocity of the last to drag end.
    private float m_targetPosition;           // The position we were aiming for. This we use to place the scroll after we've
                                              // finished sliding on the edge of the nearest row so we don't see partial lines.
    private bool  m_hidden;                   // This will be turned on when we're loading to hide the old scores.
}
