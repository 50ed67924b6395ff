/*
 * Runs a timed puzzle level from play through the win sequence: hint requests, the triumph and
 * reveal music, the results summary, local and online high scores, and saving or clearing the
 * board on exit. The level moves through the state-machine hooks inherited from Level: each
 * OnEnter, OnUpdate or OnExit override does its part and then moves on by assigning state, and GUI
 * button handlers and event callbacks also assign state directly. The values that persist (current
 * layout, game time, hints left, personal best) live on levelDescription, so the constructor can
 * detect a stored game and resume in CONTINUE. Handlers registered in the constructor are removed
 * in Stop.
 */
using UnityShim;
using System;

public class GameplayLevel : Level
{
    /// <summary>
    /// Screen names looked up in GUIManager; the hint-specific confirmation falls back to the base
    /// SCREEN_SURE when no screen of this name is loaded.
    /// </summary>
    protected const string SCREEN_SURE_HINT = "AreYouSureHint";
    protected const string SCREEN_USE_HINT = "UseHint";
    protected const string SCREEN_SKIP_TRIUMPH = "SkipTriumph";
    protected const string SCREEN_CONGRATULATIONS_HIGH_SCORE = "CongratulationsHighScore";
    protected const string SCREEN_NETWORK_RESULT = "NetworkResult";

    /// <summary>
    /// Local high score table, used both to judge whether a time qualifies and to store the entered
    /// name.
    /// </summary>
    private HighScoreTable m_highScores;

    private MiniWins m_miniWins;
    /// <summary>
    /// Backed by the level description, so the count is kept with the saved level state; every
    /// assignment also enables or disables the hint button through update_hints_button.
    /// </summary>
    public int hintsRemaining {
      get { return levelDescription.hintsRemaining; }
      set {
        levelDescription.hintsRemaining = value;
        update_hints_button();
      }
    }

    // Used to determine if we should be showing the 'You Won' summary screen
    // not one showing the stats for the game when continuing form the stored
    // state.
    private bool level_in_progress {
        // True if any of three values differs from a fresh start: the board layout, a non-zero
        // elapsed time, or a hint count unlike the game's allowance. For example, a board still at
        // its initial layout with zero time but 2 of 3 hints left counts as in progress.
        get {
            bool result = false;
            if (levelDescription.CURRENT_BOARD_LAYOUT != levelDescription.INITIAL_BOARD_LAYOUT) {
                Debug.Log("In Progress: Board Layout differs from INITIAL");
                result = true;
            }
            else if (levelDescription.gameTime != 0.0f) {
                Debug.Log("In Progress: Game Time is " + levelDescription.gameTime);
                result = true;
            }    
            else if (levelDescription.hintsRemaining != TheGame.instance.hintsAvailable) {
                Debug.Log("In Progress: You only have " + levelDescription.hintsRemaining +
                          " hints remaining");
                result = true;
            }
            return result;
        }
    }

    protected override GUIScreen gameScreen { get { return levelDescription.gameScreen.resource; } }
    public override bool isRemix { get { return false; } }

    /// <summary>
    /// Sizes the mini-win tracker to one entry per board cell (a 4 by 4 board gives 16), resumes in
    /// CONTINUE when a stored game is detected, and registers the hint button and the StringManager
    /// text keys that screens use to show mini-win and hint figures; Stop unregisters each of
    /// these.
    /// </summary>
    public GameplayLevel(LevelDescription2 description, HighScoreTable highScores)
    : base(description)
    {
        m_highScores = highScores;
        board.scissor = false;
        m_miniWins = description.miniWins;
        if (m_miniWins != null) {
            m_miniWins.Init(board.CountX*board.CountY);
        }

        if (level_in_progress) {
            state = State.CONTINUE;
        }

        GUIButton.RegisterHandler(GUIButtonLogic.HINT, handle_hints);
        StringManager.instance.RegisterHandler("MiniWinWon", do_miniwin_won);
        StringManager.instance.RegisterHandler("MiniWinAvailable", do_miniwin_avail);
        StringManager.instance.RegisterHandler("hintsAvailable", do_hints_avail);
        StringManager.instance.RegisterHandler("hintsRemaining", do_hints_remaining);
        StringManager.instance.RegisterHandler("hintPenalty", do_hints_penalty);
        // Brings the button in line with the restored hint count before play starts.
        update_hints_button();

        // Mute the background music
        if (music != null) {
            music.SetBackgroundMuting(0);
        }
    }

    /// <summary>
    /// Unregisters the same text keys and button handler the constructor registered, so they no
    /// longer call into this level after it stops.
    /// </summary>
    public override void Stop()
    {
        base.Stop();
        StringManager.instance.UnRegisterHandler("hintPenalty");
        StringManager.instance.UnRegisterHandler("hintsRemaining");
        StringManager.instance.UnRegisterHandler("hintsAvailable");
        StringManager.instance.UnRegisterHandler("MiniWinAvailable");
        StringManager.instance.UnRegisterHandler("MiniWinWon");
        GUIButton.RemoveHandler(GUIButtonLogic.HINT);
    }

    public override void Restart()
    {
        // Clear scrambled board state (do this before leving OnEnterWaitStart())
        levelDescription.CURRENT_BOARD_LAYOUT = levelDescription.INITIAL_BOARD_LAYOUT;

        base.Restart();

        // Reset hint bank by setting the level description hint count to the 
        // hints available on TheGame object
        hintsRemaining = TheGame.instance.hintsAvailable;

        // The mini-win tracker is restarted through the description's resource when one is
        // present.
        if (levelDescription.miniWins.resource != null) {
            levelDescription.miniWins.resource.Restart();
        }
    }

    /// <summary>
    /// Each frame, after the base update and the award lights, feeds the board's solved state to
    /// the mini-win tracker and hands its result back to the board for display.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();
        update_gold_lights();

        if (m_miniWins != null) {
            var result = m_miniWins.Update(board.solvedState);
            board.SetMiniWinState(result);
        }
    }

    // ENTER HIGH SCORE

    private bool is_valid_name(string name)
    {
        return !string.IsNullOrEmpty(name);
    }

    private void do_enter_high_score_no(GUIComponent component, string logicParam)
    {
        remove_yes_no();
        GUIManager.instance.PopScreen();
        state = State.EXIT_RESET;
    }

    /// <summary>
    /// Toggles the hint dialog. Pressing the hint button while the dialog is up closes it and
    /// returns the board to normal play; otherwise it opens a confirmation screen and enters
    /// HINTS_UP, whose entry hook binds the yes and no buttons.
    /// </summary>
    private void handle_hints(GUIComponent component, string logicParam)
    {
        if (state == State.HINTS_UP) {
            remove_yes_no();
            board.state = Board.State.NORMAL;
            GUIManager.instance.PopScreen();
            state = State.GAMEPLAY;
        }
        else {
            if (GUIManager.instance[SCREEN_SURE_HINT] != null) {
                GUIManager.instance.PushScreen(SCREEN_SURE_HINT);
            }
            else {
                GUIManager.instance.PushScreen(SCREEN_SURE);
            }
            state = State.HINTS_UP;
        }
    }

    private void do_hint_yes(GUIComponent component, string logicParam) {
        // The top screen is captured before UseHint is pushed, so the confirmation screen can be
        // removed from under it afterwards; ISURE is rebound so the next confirmation tries to
        // apply the hint.
        var top = GUIManager.instance.topMost;
        state = State.SELECT_HINT;
        board.state = Board.State.SELECT_HINT;
        GUIButton.RegisterHandler(GUIButtonLogic.ISURE, do_hint_move);
        GUIButton.RegisterHandler(GUIButtonLogic.NOTSURE, do_hint_no);
        GUIManager.instance.PushScreen(SCREEN_USE_HINT);
        GUIManager.instance.RemoveScreen(top);
    }

    private void do_hint_no(GUIComponent component, string logicParam)
    {
        remove_yes_no();
        board.state = Board.State.NORMAL;
        GUIManager.instance.PopScreen();
        state = State.GAMEPLAY;
    }

    /// <summary>
    /// Applies the hint only on a GameplayBoard and only if HandleHint reports success; otherwise
    /// nothing changes and the dialog stays up. On success the penalty is added and one hint is
    /// spent: with 3 hints and a penalty of 10, the level is left with 2 hints and 10 more in
    /// m_penaltyTime, and the decrement refreshes the hint button.
    /// </summary>
    private void do_hint_move(GUIComponent component, string logicParam)
    {
        var board = this.board as GameplayBoard;
        if (board != null) {
            if (board.HandleHint()) {
                m_penaltyTime += TheGame.instance.hintPenalty;
                hintsRemaining --;
                remove_yes_no();
                GUIManager.instance.PopScreen();
                this.board.state = Board.State.NORMAL;
                SFX.PlayEffect(SoundEffect.MISTAKE_LOST);
                state = State.GAMEPLAY;
            }
        }
    }

    /// <summary>
    /// Bound to SKIP while the triumph screen is shown; it jumps straight to SUMMARY and bypasses
    /// the reveal.
    /// </summary>
    private void do_skip_triumph(GUIComponent component, string param)
    {
        state = State.SUMMARY;
    }

    /// <summary>
    /// Text providers for the StringManager keys; without mini wins, both mini-win values read "0".
    /// </summary>
    private string do_miniwin_won() {
        if (m_miniWins != null) {
            return m_miniWins.won.ToString();
        }
        return "0";
    }

    private string do_miniwin_avail() {
        if (m_miniWins != null) {
            return m_miniWins.count.ToString();
        }
        return "0";
    }

    private string do_hints_avail() {
        return (TheGame.instance.hintsAvailable.ToString());
    }

    private string do_hints_remaining() {
        return (hintsRemaining.ToString());
    }

    private string do_hints_penalty() {
        return (TheGame.instance.hintPenalty.ToString());
    }    

    /// <summary>
    /// The hint button is active only while at least one hint remains; nothing happens if the level
    /// has no hint button.
    /// </summary>
    private void update_hints_button() {
        if (m_hintButton != null) {
            if (hintsRemaining > 0) {
                m_hintButton.active = true;
            } else {
                m_hintButton.active = false;
            }
        }
    }

    /// <summary>
    /// Once GUI operations have settled and the hint confirmation is on top, the level moves to
    /// HINTS_UP so that the hint handlers get bound; any other dialog gets the base handling.
    /// </summary>
    protected override void OnUpdateDialogUp()
    {
        if (!GUIManager.instance.pendingOperations && GUIManager.instance.topMost.name == SCREEN_SURE_HINT) {
            state = State.HINTS_UP;
        }
        else {
            base.OnUpdateDialogUp();
        }
    }

    protected override void OnEnterHintsUp()
    {
        base.OnEnterHintsUp();
        // ISURE and NOTSURE answer the hint question only while HINTS_UP is active; OnExitHintsUp
        // drops them again through remove_yes_no.
        GUIButton.RegisterHandler(GUIButtonLogic.ISURE, do_hint_yes);
        GUIButton.RegisterHandler(GUIButtonLogic.NOTSURE, do_hint_no);
    }

    protected override void OnExitHintsUp()
    {
        remove_yes_no();
        base.OnExitHintsUp();
    }

    // ADD FINAL
    protected override void OnEnterAddFinal()
    {
        // Marks the level won, freezes the board and level screen, picks the end sound, unlocks
        // the next level, refills the hints for the next play and shows the skip screen.
        base.OnEnterAddFinal();
        Debug.Log("OnEnterAddFinal");
        completed = true;
        muteState = 0;
        music.Stop();
        board.frozen = true;
        if (levelScreen != null) {
            levelScreen.frozen = true;
        }
        levelDescription.isWon = true;
        SoundEffect effectToPlay = SoundEffect.NONE;
        AwardLight lightToEdit = activeAwardLight;
        if (lightToEdit != null) {
            effectToPlay = lightToEdit.endGameSfx;
        }
        // The award light's sound takes precedence, and the personal-best sound is only a
        // fallback. For example, with no active light, a time of 42 against a best of 50 plays
        // PERSONALBEST_WIN, while 55 against 50 plays NONE.
        if ((gameplayTime < levelDescription.personalBest) && (effectToPlay == SoundEffect.NONE)) {
          effectToPlay = SoundEffect.PERSONALBEST_WIN;
        }
        SFX.PlayEffect(effectToPlay);

        // Unlock next level
        TheGame.instance.UnlockNextLevel();

        // Reset hint bank by setting the level description hint count to the 
        // hints available on TheGame object
        hintsRemaining = TheGame.instance.hintsAvailable;            
                    
        GUIButton.RegisterHandler(GUIButtonLogic.SKIP, do_skip_triumph);
        GUIManager.instance.PushScreen(SCREEN_SKIP_TRIUMPH);
    }

    protected override void OnUpdateAddFinal()
    {
        base.OnUpdateAddFinal();
        // idle until the time we are skipping the triumphs animation.
        if (timeInState > 1.0f) {
            state = State.REVEAL_BLOCKED;
        }
    }

    // REVEAL
    protected override void OnEnterRevealBlocked()
    {
        base.OnEnterRevealBlocked();
        music.UnmuteAllBackground();
        music.Play(1);
        music.CurrentComposition.StopMeasure = -1;
        board.scissor = true;
        SFX.PlayEffect(SoundEffect.LEVELCOMPLETE);

        state = State.REVEAL_SKIPPABLE;
    }

    protected override void OnUpdateRevealBlocked()
    {
        base.OnUpdateRevealBlocked();
        if (!music.Playing) {	// user skipped reveal so cancel
            state = State.SUMMARY;
        }
        else if (music.CurrentPosition > music.Length / music.gameplayLoopCount) {
            state = State.REVEAL_SKIPPABLE;
        }
    }

    protected override void OnEnterRevealSkippable()
    {
        base.OnEnterRevealSkippable();
    }

    protected override void OnUpdateRevealSkippable()
    {
        base.OnUpdateRevealSkippable();
        if (!music.Playing) {	// music over so can't skip further
            state = State.SUMMARY;
        }
    }

    protected override void OnExitRevealSkippable()
    {
        base.OnExitRevealSkippable();
    }

    // SUMMARY
    protected override void OnEnterSummary()
    {
        // Leaves the reveal: stops any music still playing, retires the skip button, logs the
        // completion time online and builds the summary screen.
        base.OnEnterSummary();

        if (music.Playing) {
            music.Stop();
        }

        GUIButton.RemoveHandler(GUIButtonLogic.SKIP);

        var logLevel = new Online.LevelLog(TheGame.instance.currentLevel,
                                           gameplayTime);
        logLevel.process();

        m_summaryScreen = new SummaryScreen(gameplayTime, levelDescription);
    }

    protected override void OnUpdateSummary()
    {
        base.OnUpdateSummary();

        // Offline, the local table decides. Online, only beating the personal best leads on, and
        // OnEnterHiscore still checks the local table before asking for a name.
        var highScore = Online.TheOnline.DISABLED ?
            m_highScores.IsWorthy(gameplayTime) :
            gameplayTime < levelDescription.personalBest;

        // Without a high score, the level exits reset too: its solved layout and time are no game
        // in progress.
        var postSummary = highScore ? State.HISCORE :
                          State.EXIT_RESET;

        // The summary screen's Update returns false when it is finished; without a screen the
        // level moves on at once.
        if (m_summaryScreen != null) {
            if (!m_summaryScreen.Update()) {
                state = postSummary;
            }
        } else {
            state = postSummary;
        }
    }

    protected override void OnExitSummary()
    {
        if (m_summaryScreen != null) {
            m_summaryScreen.Terminate();
        }
        // The personal best is updated only on leaving the summary, so the summary and the
        // high-score decision above compare against the previous best.
        if (gameplayTime < levelDescription.personalBest) {
            levelDescription.personalBest = gameplayTime;
        }
        base.OnExitSummary();
    }

    // HIGH SCORE
    protected override void OnEnterHiscore()
    {
        base.OnEnterHiscore();
        // A time that misses the local table skips name entry and exits reset.
        if (m_highScores.IsWorthy(gameplayTime)) {
            m_congratulationsHighScore = new CongratulationsHighScore();
        } else {
            state = State.EXIT_RESET;
        }
    }

    protected override void OnUpdateHiscore()
    {
        // Acts when the name dialog finishes. A cancel exits reset; an entered name goes into the
        // local table and, when online, is also posted while the level waits in WAIT_INTERNET for
        // have_internet_response.
        if (m_congratulationsHighScore != null &&
            !m_congratulationsHighScore.Update()) {

            if (!m_congratulationsHighScore.canceled) {
                m_highScores.Add(m_congratulationsHighScore.text, gameplayTime, true);
                if (!Online.TheOnline.DISABLED) {
                    post_internet_score(gameplayTime, m_congratulationsHighScore.text);
                    state = State.WAIT_INTERNET;
                } else {
                    state = State.EXIT_RESET;
                }
            } else {
                state = State.EXIT_RESET;
            }
        }
    }

    protected override void OnExitHiscore()
    {
        base.OnExitHiscore();
        m_congratulationsHighScore = null;
    }

    private SummaryScreen m_summaryScreen;
    private NetworkResultScreen m_networkResultScreen;
    private CongratulationsHighScore m_congratulationsHighScore;
    /// <summary>
    /// Holds the finished request from have_internet_response until OnEnterInternetResult hands it
    /// to the result screen.
    /// </summary>
    private Online.PostHighScore m_postHighScore;

    // EXIT WITH SAVE
    protected override void OnEnterExitWithSave() {
        // Stores the layout and elapsed time; on the next construction level_in_progress compares
        // these and can resume the level in CONTINUE.
        Debug.Log("Archiving current layout: " + board.layout);
        levelDescription.CURRENT_BOARD_LAYOUT = board.layout;
        levelDescription.gameTime = gameplayTime;
        base.OnEnterExitWithSave();
    }

    protected override void OnEnterExitReset() {
        levelDescription.CURRENT_BOARD_LAYOUT = string.Empty;
        // A zero time is one of the values level_in_progress treats as a fresh start.
        levelDescription.gameTime = 0.0f;
        base.OnEnterExitReset();
    }

    // WAIT_INTERNET
    protected override void OnEnterWaitInternet()
    {
    }

    // INTERNET_RESULT
    protected override void OnEnterInternetResult()
    {
        // Pops the screen on top before showing the network result; the request is handed to the
        // result screen and the field is cleared.
        GUIManager.instance.PopScreen();
        m_networkResultScreen = new NetworkResultScreen(m_postHighScore);
        m_postHighScore = null;
    }

    protected override void OnUpdateInternetResult()
    {
        base.OnUpdateInternetResult();
        if (m_networkResultScreen != null) {
            if (!m_networkResultScreen.Update()) {
                // The result screen chooses the state that follows.
                state = m_networkResultScreen.nextState;
            }
        } else {
            state = State.EXIT_RESET;
        }
    }

    protected override void OnExitInternetResult()
    {
        if (m_networkResultScreen != null) {
            m_networkResultScreen.Terminate();
        }
        m_networkResultScreen = null;
        base.OnExitInternetResult();
    }

    /// <summary>
    /// Posts the name, level, time and language; the completion is delivered to
    /// have_internet_response through OnCompleteEvent.
    /// </summary>
    private void post_internet_score(float time, string name)
    {
        var postHighScore = new Online.PostHighScore(name,
                                                     TheGame.instance.currentLevel,
                                                     time,
                                                     TheResourceManager.instance.language.ToString());
        postHighScore.OnCompleteEvent += have_internet_response;
        postHighScore.process();
    }

    private void have_internet_response(object obj, EventArgs args)
    {
        // The event sender is the finished request, kept for the INTERNET_RESULT state.
        m_postHighScore = (Online.PostHighScore) obj;
        state = State.INTERNET_RESULT;
    }
}
