/*
 * Runs a remix level: the hint button shuffles the board, play begins once the GUI transition
 * ends, and the layout, piece mutes and light mute are saved on exit with save and cleared on
 * reset or restart. The constructor restores the mutes only when a saved layout exists, matching
 * the check RemixBoard makes on restart.
 */
using UnityShim;
using System;

public class RemixLevel : Level
{
    protected override GUIScreen gameScreen { get { return levelDescription.remixScreen.resource; } }
    public override bool isRemix { get { return true; } }

    public RemixLevel(LevelDescription2 description)
    : base(description)
    {
        GUIButton.RegisterHandler(GUIButtonLogic.HINT, handle_hints);

        state = State.WAIT_START;

        // Restore the saved mute state when a layout was stored
        if (!String.IsNullOrEmpty(description.CURRENT_REMIX_LAYOUT)) {
            muteState = description.REMIX_MUTE_LIGHT_STATE;
            board.mutePieces = description.REMIX_MUTE_PIECE_STATE;
        }
    }

    public override void Stop()
    {
        base.Stop();
        GUIButton.RemoveHandler(GUIButtonLogic.HINT);
    }

    public override void Restart()
    {
        // Cleared before base.Restart, in the same way as OnEnterExitReset.
        levelDescription.CURRENT_REMIX_LAYOUT = string.Empty;
        levelDescription.REMIX_MUTE_PIECE_STATE = string.Empty;
        levelDescription.REMIX_MUTE_LIGHT_STATE = 0;
        base.Restart();
    }

    private void handle_hints(GUIComponent component, string logicParam)
    {
        // The hint button shuffles the board in a remix level
        board.Randomise(false);
    }

    // WAIT_START
    protected override void OnEnterWaitStart() { }

    protected override void OnUpdateWaitStart()
    {
        // Waits while the GUI is transitioning and then starts play.
        if (!GUIManager.instance.transitioning) {
            state = State.FIRST_GAMEPLAY;
        }
    }

    protected override void OnExitWaitStart() { }

    // EXIT WITH SAVE
    protected override void OnEnterExitWithSave() {
        Debug.Log("Archiving current layout: " + board.layout);
        // Saves the three values that the constructor and RemixBoard.OnRestart read back.
        levelDescription.CURRENT_REMIX_LAYOUT = board.layout;
        levelDescription.REMIX_MUTE_PIECE_STATE = board.mutePieces;
        levelDescription.REMIX_MUTE_LIGHT_STATE = muteState;
        base.OnEnterExitWithSave();
    }

    protected override void OnEnterExitReset() {
        levelDescription.CURRENT_REMIX_LAYOUT = string.Empty;
        levelDescription.REMIX_MUTE_PIECE_STATE = string.Empty;
        levelDescription.REMIX_MUTE_LIGHT_STATE = 0;
        base.OnEnterExitReset();
    }
}
