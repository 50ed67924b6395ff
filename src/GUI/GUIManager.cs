using UnityShim;
using Sce.PlayStation.Core;
using Vector3 = Sce.PlayStation.Core.Vector3;
using System.Collections.Generic;


/// <summary>
/// GUIManager
/// 
/// Singleton class for managing the to-screen GUI. Should be an instance that's easily accessible
/// throughout the game.
/// 
/// </summary>
public class GUIManager
{
    private const float SCREEN_Z_SEPARATION = 500.0f;
    /// <summary>
    /// This is the z value of the bottom-most drawn screen. Each screen above it is lowered by
    /// SCREEN_Z_SEPARATION.
    /// </summary>
    private const float INITIAL_Z_VALUE = 31767.0f;

    #region operation structure

    private enum OperationType
    {
        PUSH,
        POP,
        GOTO,
    }

    private struct Operation
    {
        public OperationType type;
        public string param;
        public bool transition;

        public Operation(OperationType type, string param, bool transition)
        {
            this.type = type;
            this.param = param;
            this.transition = transition;
        }
    }

    #endregion

    #region member variables

    private Dictionary<string, GUIScreen> m_screens;
    private List<GUIScreen> m_activeScreens;
    private List<Operation> m_pendingOperations;
    private GUIScreen m_modal;
    private List<GUIScreen> m_removeScreens = new List<GUIScreen>();

    #endregion

    #region properties

    public GUIScreen topMost
    {
        get { return m_activeScreens.Count > 0 ? 
                m_activeScreens[m_activeScreens.Count - 1] : null; }
    }

    public int activeScreenCount
    {
        get { return m_activeScreens.Count; }
    }

    public List<GUIScreen> activeScreens
    {
        get { return m_activeScreens; }
    }

    public static GUIManager instance
    {
        get { return m_instance; }
    }

    public System.Collections.Generic.IEnumerable<GUIScreen> screens
    {
        get {
            return m_screens.Values;
        }
        set {
            m_screens.Clear();
            foreach(GUIScreen screen in value) {
                m_screens.Add(screen.name, screen);
            }
        }
    }

    public bool transitioning
    {
        get { 
            bool doingTrans = false;
            if(m_activeScreens.Count > 0)
                doingTrans = topMost.transitioning;
            return doingTrans; 
        }
    }

    public bool pendingOperations
    {
        get { return m_pendingOperations.Count > 0; }
    }

    public bool screensActive
    {
        get { return m_activeScreens.Count > 0; }
    }

    public GUIScreen this[string screen]
    {
        get {
            GUIScreen ret = null;
            if(m_screens.ContainsKey(screen)) {
                ret = m_screens[screen];
            }
            return ret;
        }
    }

    #endregion

    #region singleton implementation

    private static readonly GUIManager m_instance = new GUIManager();

    #endregion

    public GUIManager()
    {
        m_screens = new Dictionary<string, GUIScreen>();
        m_activeScreens = new List<GUIScreen>();
        m_pendingOperations = new List<Operation>();

        // Register button logic handlers
        GUIButton.RegisterHandler(GUIButtonLogic.GOTO_SCREEN, button_goto_screen);
        GUIButton.RegisterHandler(GUIButtonLogic.PUSH_SCREEN, button_push_screen);
        GUIButton.RegisterHandler(GUIButtonLogic.POP_SCREEN, button_pop_screen);
    }

    /// <summary>
    /// Clean up GUIManager's dictionary, pops all screens from the active screens stack.
    /// </summary>
    public void Term()
    {
        // Pops here run directly and skip transitions, so the stack is empty when this method
        // returns.
        while(m_activeScreens.Count > 0)
            pop_screen(false);
    }

    public void AddScreenResources(IEnumerable<Resource> resources)
    {
        foreach(GUIScreen screen in resources) {
            m_screens.Add(screen.name, screen);
        }
    }

    public TComponent FindComponent<TComponent>() where TComponent : GUIComponent
    {
        TComponent ret = null;

        if(m_activeScreens.Count > 0) {
            ret = topMost.FindComponent<TComponent>();
        }

        return ret;
    }

    #region screen operation functions

    public void PushScreen(string screenName)
    {
        // The push is only queued. It takes effect at the next flush, from Update or Flush.
        m_pendingOperations.Add(new Operation(OperationType.PUSH, screenName, true));
    }

    private void push_screen(GUIScreen screen)
    {
        UnityShim.Debug.Log("Activating screen: " + screen.name);
        screen.Activate();

        m_activeScreens.Add(screen);

        screen.Reset();
        screen.pushed();
        screen.FireTopMost();


        // We need to kick all the slowly-animating stuff forward now
        TheTime.instance.CompleteSlowOperation();

        // Update(0) puts the enter transition's starting coordinates in place before the first
        // draw.
        if(screen.transition != null) {
            screen.transition.state = GUITransition.State.TRANSITION_IN;
            screen.transition.Update(0);    // Force any transition coords to snap into place
            if(screen.transition.freezes)
                screen.frozen = true;
            screen.transitioning = true;
        }

        Input.Debounce();
    }

    public void PopScreen()
    {
        PopScreen(true);
    }

    public void PopScreen(bool runTransitions)
    {
        m_pendingOperations.Add(new Operation(OperationType.POP, string.Empty, runTransitions));
    }

    private bool pop_screen(bool runTransitions)
    {
        if(m_activeScreens.Count > 0) {
            GUIScreen screen = topMost;

            // A screen in TRANSITION_IN or HOLD_IN is switched to TRANSITION_OUT and left on the
            // stack. The caller retries the pop on a later flush.
            if(runTransitions && screen.transition != null) {
                switch(screen.transition.state) {
                    case GUITransition.State.TRANSITION_IN:
                    case GUITransition.State.HOLD_IN:
                        screen.transitioning = true;
                        if(screen.transition.freezes)
                            screen.frozen = true;
                        screen.transition.state = GUITransition.State.TRANSITION_OUT;
                        return false;
                    case GUITransition.State.TRANSITION_OUT:
                        return false;
                }
            }

            screen.popped();
            m_activeScreens.RemoveAt(m_activeScreens.Count - 1);
            UnityShim.Debug.Log("Deactivating screen: " + screen.name);
            screen.Deactivate();

            // The screen that becomes topmost is reset, just as a newly pushed screen is.
            if(m_activeScreens.Count > 0) {
                topMost.Reset();
            }
        }
        return true;
    }

    public void Clear()
    {
        // Each call only queues a pop, one per screen active right now. The stack empties over
        // later flushes as the exit transitions finish.
        for(int i = 0; i < m_activeScreens.Count; ++i)
            PopScreen();
    }

    public void GotoScreen(string screenName)
    {
        // With screens on the stack, the goto is deferred so that the current screens can
        // transition out. With an empty stack it is applied at once.
        if(m_activeScreens.Count > 0) {
            m_pendingOperations.Add(new Operation(OperationType.GOTO, screenName, true));
        }
        else {
            goto_screen(this[screenName]);
        }
    }

    private void goto_screen(GUIScreen screen)
    {
        UnityShim.Debug.Log("goto_screen screen: " + screen.name);

        // This process is basically a lazy approach to goto now, as I don't have time to totally 
        // rewrite GUIScreen animation
        if(m_activeScreens.Count > 0) {
            // Each PopScreen only queues a request, so this loop queues one pop per active screen
            // and then the push. The push cannot run until every pop has finished its exit
            // transition.
            for(int i = 0; i < m_activeScreens.Count; ++i) {
                PopScreen();
            }

            PushScreen(screen.name);
        }
        else {
            push_screen(screen);
        }
    }

    #endregion

    public GUIScreen GetActiveScreen(int index)
    {
        GUIScreen screen = null;

        if(index >= 0 && index < activeScreenCount) {
            screen = m_activeScreens[index];
        }

        return screen;
    }

    public void RemoveScreen(GUIScreen screen)
    {
        // The Contains checks make a repeated call for a screen already waiting for removal, or
        // for a screen that is not active, do nothing.
        if(!m_removeScreens.Contains(screen) && m_activeScreens.Contains(screen)) {
            // Found it
            if(screen.transition != null) {
                switch(screen.transition.state) {
                    case GUITransition.State.TRANSITION_IN:
                    case GUITransition.State.HOLD_IN:
                        screen.transitioning = true;
                        if(screen.transition.freezes)
                            screen.frozen = true;
                        screen.transition.state = GUITransition.State.TRANSITION_OUT;
                        break;
                    // A screen that has already transitioned out is removed right away instead of
                    // being queued in m_removeScreens.
                    case GUITransition.State.HOLD_OUT:
                        m_activeScreens.Remove(screen);
                        UnityShim.Debug.Log("Deactivating screen: " + screen.name);
                        screen.Deactivate();
                        return;
                }
                m_removeScreens.Add(screen);
            }
            else {
                // Basically RemoveScreen doesn't need to be a pending operation like other stuff,
                // as the removed screen can just be kind of tagged for transition-out, regardless 
                // of its current state.
                m_activeScreens.Remove(screen);
                UnityShim.Debug.Log("Deactivating screen: " + screen.name);
                screen.Deactivate();
            }
        }
    }

    /// <summary>
    /// Flushes any pending operations to the screen stack. Script authors, remember to use this
    /// to ensure the screen stack is correct before transitions occur.
    /// </summary>
    private void flush_operations()
    {
        // The loop walks a snapshot because each case removes its operation from the live list. A
        // pop that is still running its exit transition returns early, which leaves it and every
        // later request queued for a later flush, so operations are applied strictly in the order
        // they were requested.
        Operation[] tempCopy = m_pendingOperations.ToArray();
        foreach(Operation op in tempCopy) {
            switch(op.type) {
                case OperationType.GOTO:
                    goto_screen(this[op.param]);
                    m_pendingOperations.Remove(op);
                    break;
                case OperationType.PUSH:
                    push_screen(this[op.param]);
                    m_pendingOperations.Remove(op);
                    break;
                case OperationType.POP:
                    // pop_screen returns false while the top screen is only starting or still
                    // running its exit transition. The pop stays queued until the screen reaches
                    // HOLD_OUT.
                    if(pop_screen(op.transition)) {
                        m_pendingOperations.Remove(op);
                    }
                    else {
                        return;
                    }
                    break;
            }
        }
    }

    public void Update()
    {
        if(m_modal == null)
        {
            // Operations are flushed both before and after the per-frame work. Requests raised by
            // screen updates, or pops unblocked by a finished transition, can then apply in the
            // same frame.
            flush_operations();

            /* Going from the top, we find the first screen that is not transparent, which
                means we stop updating anything behind 'it'. */
            for(int i = m_activeScreens.Count - 1; i >= 0; --i) {
                GUIScreen screen = m_activeScreens[i];
                screen.Update();
                if(!screen.updateBehind)
                    break;
            }

            // Transition screens after update irregardless of whether they're updating or not
            for(int i = m_activeScreens.Count - 1; i >= 0; --i) {
                GUIScreen screen = m_activeScreens[i];
                if(screen.transitioning) {
                    if(!screen.transition.Update(TheTime.instance.delta_time)) {
                        if(screen.transition.freezes)
                            screen.frozen = false;
                        screen.transitioning = false;
                    }
                }
            }

            // Remove any screens requiring remove
            for(int i = m_removeScreens.Count - 1; i >= 0; --i) {
                GUIScreen screen = m_removeScreens[i];
                if(screen.transition != null && 
                    screen.transition.state != GUITransition.State.HOLD_OUT) {
                        // A transitioning screen was already advanced by the loop above.
                        if(!screen.transitioning)
                            screen.transition.Update(TheTime.instance.delta_time);
                }
                else {
                    m_removeScreens.Remove(screen);
                    m_activeScreens.Remove(screen);
                    UnityShim.Debug.Log("Deactivating screen: " + screen.name);
                    screen.Deactivate();
                }
            }
            flush_operations();
        }
        else
        {
            m_modal.Update();
        }
    }

    public void Flush()
    {
        flush_operations();
    }

    public void Render()
    {
        float zValue = INITIAL_Z_VALUE;

        if(m_modal == null)
        {
            // This walks down from the top while screens have drawBehind set, to find the lowest
            // screen that must be drawn. Drawing then runs bottom to top, so screens higher on the
            // stack are drawn last.
            int first = m_activeScreens.Count - 1;
            if(first >= 0) {
                while(first > 0 && m_activeScreens[first].drawBehind)
                    --first;

                for(int i = first; i < m_activeScreens.Count; ++i) {
                    m_activeScreens[i].Render(ref zValue);
                    // Each screen is drawn 500 units lower in z than the screen below it. For
                    // example, the first screen starts at 31767 and the second at 31267.
                    zValue -= SCREEN_Z_SEPARATION;
                    // Queued text is flushed between screens so that each screen's text is drawn
                    // before the next screen. The last screen is not flushed here.
                    if(i != m_activeScreens.Count - 1)
                        FontRenderer.instance.Flush();
                }
            }
        }
        else
        {
            // A modal screen replaces the whole stack in both rendering and updating, and it
            // always starts at the initial z value.
            float newZValue = INITIAL_Z_VALUE;
            m_modal.Render(ref newZValue);
        }
    }

    public Vector3 GetScreenOffset()
    {
        int i = m_activeScreens.Count - 1;
        if(i >= 0) {
            // This uses the same drawBehind walk as Render, so the offset comes from the lowest
            // drawn screen.
            while(i > 0 && m_activeScreens[i].drawBehind)
                --i;

            return m_activeScreens[i].sizeShift;
        }

        return Vector3.Zero;
    }

    #region button logic handles

    /// <summary>
    /// Handler for BL_GOTO_SCREEN type button logic.  The button logic uses the logic param as
    /// the name of whatever it is we want to go to a new screen.
    /// </summary>
    /// <param name="component">The component this was called for--should be a gui button.</param>
    /// <param name="logicParam">The logic parameter, which should be the screen.</param>
    private void button_goto_screen(GUIComponent component, string logicParam)
    {
        GotoScreen(logicParam);
    }

    private void button_pop_screen(GUIComponent component, string logicParam)
    {
        // The pop is ignored when only one screen is active, so a button cannot empty the stack.
        if(m_activeScreens.Count > 1) {
            PopScreen();
        }
    }

    /// <summary>
    /// Handler for button logic of the type BL_PUSH_SCREEN.  The logic param of the button logic
    /// is the named of the screen we're going to.
    /// </summary>
    /// <param name="component">The GUIComponent this was fired for: should be of type GUIButton.
    /// </param>
    /// <param name="logicParam">The logic param, which should be the name of the screen for this
    /// handler.
    /// </param>
    private void button_push_screen(GUIComponent component, string logicParam)
    {
        PushScreen(logicParam);
    }

    #endregion

    public void SetModal(GUIScreen modalScreen)
    {
        // The new modal screen is activated before the previous one is deactivated.
        modalScreen.Activate();
        if(m_modal != null) {
            m_modal.Deactivate();
        }
        m_modal = modalScreen;
    }

    public void ClearModal()
    {
        if(m_modal != null) {
            m_modal.Deactivate();
        }
        m_modal = null;
    }
}
