/*
 * Shows the result of posting a high score online and waits for the player to dismiss it. The
 * constructor pushes the screen and registers the dismiss handler. The first Update call then sets
 * up the labels, text boxes and score table from the post's error code. The Update that sees the
 * dismiss pops the screen and returns false. Terminate removes the handler. nextState tells the
 * caller where to go next: HISCORE after a profanity rejection, otherwise EXIT_RESET.
 */
using UnityShim;
using Online;

public class NetworkResultScreen
{
    protected const string SCREEN_NETWORK_RESULT = "NetworkResult";

    private bool m_finished;
    private bool m_setup;
    private Level.State m_nextState = Level.State.EXIT_RESET;
    public Level.State nextState
    {
        get { return m_nextState; }
    }

    private PostHighScore m_postHighScore;

    public NetworkResultScreen( PostHighScore phs )
    {
        m_postHighScore = phs;

        GUIManager.instance.PushScreen( SCREEN_NETWORK_RESULT );
        GUIButton.RegisterHandler( GUIButtonLogic.DISMISS_SUMMARY, handle_dismiss );
        m_finished = false;
        m_setup = false;
    }
    
    public bool Update()
    {
        // Setup runs in the first Update rather than in the constructor. m_setup is set even when
        // the screen is not found, so the lookup happens only once.
        if ( !m_setup )
        {
            GUIScreen screen = GUIManager.instance[ SCREEN_NETWORK_RESULT ];
            if ( screen != null )
            {
                decide_visible( screen, m_postHighScore.errorCode );
            }

            m_setup = true;
        }

        if ( m_finished )
        {
            GUIManager.instance.PopScreen();
        }

        return !m_finished;
    }
    
    public void Terminate()
    {
        GUIButton.RemoveHandler( GUIButtonLogic.DISMISS_SUMMARY );
    }
    
    private void decide_visible( GUIScreen screen, Online.Errors errCode )
    {
        GUILabel problemLabel = screen.FindComponent<GUILabel>( "fail" );
        GUILabel successLabel = screen.FindComponent<GUILabel>( "good" );
        GUILabel profaneLabel = screen.FindComponent<GUILabel>( "profanity" );
        GUITextBox errorBox = screen.FindComponent<GUITextBox>( "box" );
        GUITextBox motdBox = screen.FindComponent<GUITextBox>( "motd" );
        GUIHighScores highScores = screen.FindComponent<GUIHighScores>( "highScores" );

        if ( problemLabel != null ) problemLabel.enabled = false;
        if ( successLabel != null ) successLabel.enabled = false;
        if ( profaneLabel != null ) profaneLabel.enabled = false;
        // The high-score table is shown only on an OK result.
        if ( highScores != null ) highScores.enabled = errCode == Online.Errors.OK;

        // The fail label's localised text is the default error message, with a fixed fallback when
        // the screen has no fail label.
        string failedText = problemLabel != null ? problemLabel.labelText.localised : "Unknown error";

        // Reset on every setup so that only the profanity case below changes it.
        m_nextState = Level.State.EXIT_RESET;
        switch ( errCode )
        {
            case Online.Errors.OK:
                if ( motdBox != null ) motdBox.enabled = true;
                if ( errorBox != null ) errorBox.enabled = false;

                if ( motdBox != null ) motdBox.displayText = m_postHighScore.response.motd;
                break;

            case Online.Errors.PROFANITY_DETECTED:
                if ( errorBox != null ) errorBox.enabled = true;
                if ( motdBox != null ) motdBox.enabled = false;

                if ( errorBox != null ) errorBox.displayText = profaneLabel != null ? profaneLabel.labelText.localised : failedText;

                // Profanity is the only result that sends the caller to HISCORE.
                m_nextState = Level.State.HISCORE;
                break;

            default:
                if ( errorBox != null ) errorBox.enabled = true;
                if ( motdBox != null ) motdBox.enabled = false;

                // Other errors show the generic failure text, then a blank line (CR LF twice),
                // then the online layer's last error string.
                if ( errorBox != null ) errorBox.displayText = string.Format(
                    "{0}\x0d\x0a\x0d\x0a{1}",
                    failedText,
                    TheOnline.instance.lastErrorString );
                break;
        }

        if ( highScores != null ) set_highscores( highScores );

        // Reset only after lastErrorString has been copied into the error box above.
        TheOnline.instance.resetError();
    }

    private void handle_dismiss( GUIComponent component, string param )
    {
        m_finished = true;
    }

    /// <summary>
    /// Nothing is changed when the post did not succeed; the table keeps its previous entries.
    /// </summary>
    private void set_highscores( GUIHighScores highScores )
    {
        if ( m_postHighScore.succeeded )
        {
            int rank = m_postHighScore.response.player.rank;
            bool rankShow = false;
            // The player is already listed when their rank is no greater than the last listed
            // rank. For example, with ranks 1 to 10 listed, rank 7 is shown in place, while rank
            // 42 is appended as an extra row.
            if ( ( m_postHighScore.response.topscores.Count != 0 ) && ( rank <= m_postHighScore.response.topscores[m_postHighScore.response.topscores.Count - 1].rank ) ) rankShow = true;

            highScores.ClearEntries();
            bool isPlayer;
            foreach ( global::Online.highscore score in m_postHighScore.response.topscores )
            {
                isPlayer = false;
                // The player's row is found by matching rank, so any listed row with the same rank
                // is highlighted.
                if ( score.rank == rank ) isPlayer = true;
                highScores.AddEntry( score.rank, score.name, score.time, isPlayer );
            }
            if ( !rankShow ) highScores.AddEntry( m_postHighScore.response.player.rank, m_postHighScore.response.player.name, m_postHighScore.response.player.time, true );
        }
    }
}
