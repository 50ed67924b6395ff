/*
 * Class: 
 * Description: The GUIScreen is the primary GUI container
 * Notes:
 */
using UnityShim;
using System;
using System.Collections;
using System.Collections.Generic;
using Sce.PlayStation.Core; // For Vector3
using Vector2 = UnityShim.Vector2;
using System.Xml.Serialization;

[Serializable]
public class GUIScreen : GUIComponent, IGameXml
{
    #region MEMBER DATA

    /// <summary>
    /// DoRender subtracts this after each child, so children later in m_components get lower z
    /// values; starting from 0 with three children they render at 0, -10 and -20, and the caller
    /// gets -30 back.
    /// </summary>
    const float COMPONENT_Z_SEPARATION = 10.0f;
    
    /// <summary>
    /// Children of the screen; every loop here casts each entry to GUIComponent and skips any entry
    /// that fails the cast.
    /// </summary>
    [XmlIgnore]
    public GenericResourceBindings<GUIComponent>
                            m_components            = new GenericResourceBindings<GUIComponent>();
    [XmlIgnore]
    public GenericResourceBinding<MidiResource>
                            m_midiFile              = new GenericResourceBinding<MidiResource>();
    [XmlIgnore]
    public GenericResourceBinding<SoundFontResource>
                            m_soundFont             = new GenericResourceBinding<SoundFontResource>();
    private bool            m_drawBehind            = false;
    private bool            m_updateBehind          = false;
    
    bool m_keyboardNavigation = true;
    /// <summary>
    /// Selectable children ordered by rect centre x and by centre y; built in Instantiate, emptied
    /// in Retire, and walked by index by the arrow-key handlers.
    /// </summary>
    private List<GUIComponent> m_leftToRight = new List<GUIComponent>();
    private List<GUIComponent> m_topToBottom = new List<GUIComponent>();

    private bool            m_pausesGameTime        = true;

    /// <summary>
    /// Played by key_select_component only when the keyboard selection actually changes.
    /// </summary>
    private SoundEffect m_navigateSFX;

    /// <summary>
    /// Passed to create_transition on activation; the fade types read only transitionParam1, using
    /// it as both fade-in and fade-out time, while the slide types receive all three.
    /// </summary>
    private GUITransitionTypes m_transitionType;
    private float m_transitionParam1;
    private float m_transitionParam2;
    private float m_transitionParam3;

    /// <summary>
    /// The child chosen by keyboard navigation, or null for none; Reset, Retire and verify_selected
    /// can all clear it.
    /// </summary>
    [XmlIgnore]
    public GUIComponent m_selectedComponent = null;
    /// <summary>
    /// Built fresh in OnActivate and disposed in OnDeactivate or before the next activation.
    /// </summary>
    [NonSerialized]
    [XmlIgnore]
    GUITransition m_transition = null;
    /// <summary>
    /// The pre- and post-render hooks call into m_transition only while this is true, so it must
    /// not be true while m_transition is null.
    /// </summary>
    bool m_transitioning = false;

    #endregion MEMBER DATA


    #region PROPERTIES

    #region Master Properties
    public GenericResourceBindings<GUIComponent> components { get { return m_components; } set { m_components = value; } }
    public GenericResourceBinding<MidiResource> midiFile { get { return m_midiFile; } set { m_midiFile = value; } }
    public GenericResourceBinding<SoundFontResource> soundFont { get { return m_soundFont; } set { m_soundFont = value; } }

    public bool drawBehind { get { return m_drawBehind; } set { m_drawBehind = value; } }
    public bool updateBehind { get { return m_updateBehind; } set { m_updateBehind = value; } }
    public bool keyboardNavigation { get { return m_keyboardNavigation; } set { m_keyboardNavigation = value; } }
    public bool pausesGameTime { get { return m_pausesGameTime; } set { m_pausesGameTime = value; } }

    public SoundEffect navigateSFX { get { return m_navigateSFX; } set { m_navigateSFX = value; } }

    public GUITransitionTypes transitionType { get { return m_transitionType; } set { m_transitionType = value; } }
    public float transitionParam1 { get { return m_transitionParam1; } set { m_transitionParam1 = value; } }
    public float transitionParam2 { get { return m_transitionParam2; } set { m_transitionParam2 = value; } }
    public float transitionParam3 { get { return m_transitionParam3; } set { m_transitionParam3 = value; } }
    #endregion Master Properties

    #region Slave Properties
    /// <summary>
    /// Setting this also pushes the screen's new frozen value to every GUIComponent child, so
    /// freezing the screen freezes its whole tree; reading it returns the screen's own value only.
    /// </summary>
    [XmlIgnore]
    public override bool frozen
    {
        get
        {
            return base.frozen;
        }
        set
        {
            base.frozen = value;
            foreach (Resource childResource in m_components) 
            {
                GUIComponent childComponent = childResource as GUIComponent;
                if (childComponent != null) 
                {
                    childComponent.frozen = frozen;
                }
            }
        }
    }
    [XmlIgnore]
    public GUITransition transition { get { return m_transition; } 
        // Clearing the transition also clears transitioning, which keeps the render hooks from
        // calling into a null transition.
        set 
        { 
            m_transition = value;
            if (value == null) { transitioning = false; }
        } 
    }
    /// <summary>
    /// Half the gap between the screen size and the children's combined rect, rounded, with Y
    /// negated; a 960x544 screen with 800x400 bounds gives (80, -72, 0).
    /// </summary>
    [XmlIgnore]
    public Sce.PlayStation.Core.Vector3 sizeShift
    {
        get
        {
            Rect guiBounds = GetRect();

            Sce.PlayStation.Core.Vector3 size;
            size.X = Mathf.Round((Screen.width - guiBounds.width) * 0.5f);
            size.Y = -Mathf.Round((Screen.height - guiBounds.height) * 0.5f);
            size.Z = 0;

            return size;
        }
    }
    public bool transitioning { get { return m_transitioning; } set { m_transitioning = value; } }
    #endregion Slave Properties

    #endregion PROPERTIES

    #region CONSTRUCTION

	
    public GUIScreen() 
    {
		
    }

    #endregion CONSTRUCTION

    #region OVERRIDES
    /// <summary>
    /// Collects selectable children into both navigation lists and sorts them; the lists are only
    /// emptied in Retire, so this expects to start from empty lists.
    /// </summary>
    protected override void Instantiate() 
	{
		base.Instantiate();
        foreach (Resource childResource in m_components) 
		{
            GUIComponent childComponent = childResource as GUIComponent; // Cast it down
            if (childComponent != null) 
			{
                if (childComponent.selectable) 
				{
                    m_leftToRight.Add(childComponent);
                    m_topToBottom.Add(childComponent);
                }
            }
        }

        // The comparers return 0 for centres that Mathf.Approximately treats as equal, and
        // List.Sort is not stable, so the relative order of components sharing a row or column is
        // not fixed.
        m_leftToRight.Sort(new LeftToRightComparer());
        m_topToBottom.Sort(new TopToBottomComparer());
    }

    /// <summary>
    /// Drops the navigation lists and the selection before the base retires, so no child references
    /// carry over into a later Instantiate.
    /// </summary>
    protected override void Retire()
	{
        m_leftToRight.Clear();
        m_topToBottom.Clear();
        m_selectedComponent = null;

		base.Retire();
    }

    /// <summary>
    /// Appends this screen's three bindings after the base's, so the caller's action also reaches
    /// the children, MIDI file and sound font bindings.
    /// </summary>
    public override void ForEachResourceBinding(Resource.BindingAction action)
	{
        base.ForEachResourceBinding(action);
        action(m_components);
        action(m_midiFile);
        action(m_soundFont);
    }

    /// <summary>
    /// The selected child is reported as a contained resource on top of whatever the base reports.
    /// </summary>
    public override void ForEachContainedResource(Resource.ResourceAction action)
	{
        base.ForEachContainedResource(action);

        if (m_selectedComponent != null) 
		{ 
			action(m_selectedComponent); 
		}
		
    }

    /// <summary>
    /// Any leftover transition is disposed and a new one built from transitionType;
    /// create_transition returns null for types it does not handle, so m_transition may be null
    /// afterwards.
    /// </summary>
    protected override void OnActivate()
	{
		base.OnActivate();

		remove_transition();

        m_transition = create_transition(transitionType);

		// Reset
		frozen = false;
		// Unfreezing goes through the frozen setter and so also unfreezes every child;
		// transitioning starts false even though a transition now exists.
		transitioning = false;
    }

    protected override void OnDeactivate()
	{
		base.OnDeactivate();
		
		remove_transition();

		// remove_transition clears the flag only when a transition existed, so it is cleared here
		// for the case where there was none.
		transitioning = false;
    }

    /// <summary>
    /// Children are told of the push after the base handles it; OnPop reverses this, telling
    /// children first and calling the base last.
    /// </summary>
    protected override void OnPush()
	{
		base.OnPush();

        foreach (Resource childResource in m_components) 
		{
            GUIComponent childComponent = childResource as GUIComponent; // Cast it down
            if (childComponent != null) 
			{
                childComponent.pushed();
            }
        }
    }

    protected override void OnPop()
	{
        foreach (Resource childResource in m_components) 
		{
            GUIComponent childComponent = childResource as GUIComponent; // Cast it down
            if (childComponent != null) 
			{
                childComponent.popped();
            }
        }
		
		base.OnPop();
    }

    /// <summary>
    /// Disposes and drops the current transition; does nothing when there is none.
    /// </summary>
    void remove_transition()
	{
		// Remove any previous transition
		if (m_transition != null)
		{
			m_transition.Dispose();
			m_transition = null;
			transitioning = false;
		}
	}

    /// <summary>
    /// Keyboard input is handled before children update, so a selection changed this frame is
    /// already set when each child's Update runs; input is skipped while frozen or when
    /// keyboardNavigation is off.
    /// </summary>
    protected override void OnUpdate()
	{
        if (keyboardNavigation && !frozen) { handle_keyboard(); }
        
        foreach (Resource childResource in m_components) 
		{
            GUIComponent childComponent = childResource as GUIComponent; // Cast it down
            if (childComponent != null) 
			{
                childComponent.Update();
            }
        }
    }

    /// <summary>
    /// The transition's pre-render runs after the base's and receives the same zValue by reference,
    /// so it can move it further.
    /// </summary>
    protected override void DoPreRender(ref float zValue)
	{
        base.DoPreRender(ref zValue);
		
		if (transitioning)
		{
			m_transition.PreRender(ref zValue);
		}
    }
	
    /// <summary>
    /// Children render in m_components order, each taking one COMPONENT_Z_SEPARATION step of depth.
    /// </summary>
    protected override void DoRender(ref float zValue)
	{
        foreach (Resource childResource in m_components)
        {
            GUIComponent childComponent = childResource as GUIComponent; // Cast it down
            if (childComponent != null)
            {
                childComponent.Render(ref zValue);
                zValue -= COMPONENT_Z_SEPARATION;
            }
        }
    }

    /// <summary>
    /// The transition's post-render draws before the base's post-render.
    /// </summary>
    protected override void DoPostRender(float zValue)
	{
        if (transitioning) { m_transition.PostRender(); }
        
		base.DoPostRender(zValue);
    }
	
    /// <summary>
    /// Returns the union of all children's rects, seeded with the first child's rect and grown with
    /// Rect.Combine; with no GUIComponent children it returns a default Rect.
    /// </summary>
    public override Rect GetRect()
    {
        Rect rect = new Rect();
       
        bool first = true;
        foreach (Resource childResource in m_components)
        {
            GUIComponent childComponent = childResource as GUIComponent; // Cast it down
            if (childComponent != null)
            {
                if (first)
                {
                    rect = childComponent.GetRect();
                    first = false;
                }
                else
                {
                    rect = Rect.Combine(rect, childComponent.GetRect());
                }
            }
        }


        return rect;
    }
    #endregion OVERRIDES

    #region EVENTS

    /// <summary>
    /// An event that expresses an interest in audio.
    /// </summary>
    public static event EventHandler<MusicRequestEventArgs> MusicRequestEvent;

    #endregion

    #region PUBLIC METHODS

    /// <summary>
    /// Resets this instance.
    /// </summary>
    public void Reset()
	{
        // Clears every selectable child's selected flag and the keyboard selection, announces this
        // screen's MIDI file and sound font through MusicRequestEvent, then lets each child reset
        // itself.
        reset_all_selections();
        m_selectedComponent = null;

        // MusicRequestEvent is static, so every subscriber hears requests from every screen; with
        // no subscribers nothing is sent.
        if (MusicRequestEvent != null)
        {
            MusicRequestEvent(this, new MusicRequestEventArgs(this.midiFile.resource, this.soundFont.resource));
        }

        foreach (Resource childResource in m_components) 
		{
            GUIComponent childComponent = childResource as GUIComponent; // Cast it down
            if (childComponent != null)
			{
                childComponent.OnReset();
            }
        }
    }

	/// <summary>
	/// Notify visible (bottom to top) components that all components in the current screen update loop have completed
	/// </summary>
	internal void FireTopMost()
	{
		// NOTE: By default (using this implementation) the 
		// last component fired will be rendered on top of the others
		foreach (Resource childResource in m_components) 
		{
			// OnTopMost is called in m_components order, so the order of the bindings decides
			// which child is fired last.
			GUIComponent component = childResource as GUIComponent;
			if (component != null) 
			{
				component.OnTopMost();
			}
		}
		
	}


    /// <summary>
    /// Finds the component.
    /// </summary>
    /// <returns>The component.</returns>
    /// <param name="name">Name.</param>
    /// <typeparam name="TComponent">The 1st type parameter.</typeparam>
    public TComponent FindComponent<TComponent>(string name) where TComponent : GUIComponent
	{
        // Returns the first child, in m_components order, that is a TComponent and whose name
        // equals name; an empty name matches the first child of that type, and null comes back
        // when nothing matches.
        TComponent retVal = default(TComponent);
        foreach (Resource childResource in m_components) 
		{
            if (childResource is TComponent) 
			{
                if (name == string.Empty || childResource.name.Equals(name))
                {
                    retVal = (TComponent)childResource;
                    break;
                }
            }
        }

        return retVal;
    }

    /// <summary>
    /// Finds the component.
    /// </summary>
    /// <returns>The component.</returns>
    /// <typeparam name="TComponent">The 1st type parameter.</typeparam>
    public TComponent FindComponent<TComponent>() where TComponent : GUIComponent
	{
        // The empty name makes the first child of type TComponent the match.
        return FindComponent<TComponent>(string.Empty);
    }

    #endregion

    #region INTERNAL METHODS
		
    private void handle_keyboard()
    {
        // With no selectable children there is nothing to navigate, so keys are ignored.
        if (m_topToBottom.Count == 0) { return; }

        // A child can become selected without going through key_select_component; verify_selected
        // drops the stored selection when that happens.
        verify_selected();

        // In general we disable keyboard events if we've pushed down a direction...
        KeyCode keyPush = KeyCode.None;
        // Counts how many of the six keys went down this frame; input is acted on only when
        // exactly one did, so pressing Up and Left together does nothing.
        int pushCount = 0;

        if (Input.GetKeyDown(KeyCode.UpArrow)) { keyPush = KeyCode.UpArrow; ++pushCount; }
        if (Input.GetKeyDown(KeyCode.DownArrow)) { keyPush = KeyCode.DownArrow; ++pushCount; }
        if (Input.GetKeyDown(KeyCode.LeftArrow)) { keyPush = KeyCode.LeftArrow; ++pushCount; }
        if (Input.GetKeyDown(KeyCode.RightArrow)) { keyPush = KeyCode.RightArrow; ++pushCount; }

        if (Input.GetKeyDown(KeyCode.Return)) { keyPush = KeyCode.Return; ++pushCount; }
        if (Input.GetKeyDown(KeyCode.Backspace)) { keyPush = KeyCode.Backspace; ++pushCount; }

        if (pushCount == 1)
        {
            switch (keyPush)
            {
                case KeyCode.UpArrow:
                    key_select_up();
                    break;
                case KeyCode.DownArrow:
                    key_select_down();
                    break;
                case KeyCode.LeftArrow:
                    key_select_left();
                    break;
                case KeyCode.RightArrow:
                    key_select_right();
                    break;
                case KeyCode.Return:
                    key_select_accept();
                    break;
                case KeyCode.Backspace:
                    {
                        Debug.Log("Trying to go back");
                        key_select_back();
                    }
                    break;
            }
        }
    }

    private void key_select_up()
    {
        if (m_selectedComponent != null)
        {
            // Up steps toward smaller centre y, skipping entries whose centre y matches the
            // current one, so the move always leaves the current row; with A and B at y=100 and C
            // at y=200, Up from C selects B. If the selection is not in the list or nothing lies
            // beyond it, the selection stays.
            int index = m_topToBottom.IndexOf(m_selectedComponent);
            if (index != -1)
            {
                Vector2 selectedCenter = m_selectedComponent.GetRect().center;

                for (int i = (index - 1); i >= 0; --i)
                {
                    GUIComponent c = m_topToBottom[i];
                    Vector2 cCenter = c.GetRect().center;
                    if (!Mathf.Approximately(selectedCenter.y, cCenter.y))
                    {
                        key_select_component(c);
                        break;
                    }
                }
            }
        }
        else
        {
            // With nothing selected, Up starts from the component with the largest centre y;
            // get_last_sorted gives null on a tie, which leaves nothing selected.
            key_select_component(get_last_sorted(m_topToBottom, new TopToBottomComparer()));
        }
    }

    private void key_select_down()
    {
        if (m_selectedComponent != null)
        {
            // Down mirrors Up, stepping toward larger centre y and skipping entries level with the
            // current one; from A in the example above it skips B and selects C.
            int index = m_topToBottom.IndexOf(m_selectedComponent);
            if (index != -1)
            {
                Vector2 selectedCenter = m_selectedComponent.GetRect().center;

                for (int i = (index + 1); i < m_topToBottom.Count; ++i)
                {
                    GUIComponent c = m_topToBottom[i];
                    Vector2 cCenter = c.GetRect().center;
                    if (!Mathf.Approximately(selectedCenter.y, cCenter.y))
                    {
                        key_select_component(c);
                        break;
                    }
                }
            }
        }
        else
        {
            // With nothing selected, Down picks the component with the smallest centre y, or
            // nothing if two share it.
            key_select_component(get_first_sorted(m_topToBottom, new TopToBottomComparer()));
        }
    }

    private void key_select_left()
    {
        if (m_selectedComponent != null)
        {
            // Left and Right work like Up and Down, but over m_leftToRight and centre x.
            int index = m_leftToRight.IndexOf(m_selectedComponent);
            if (index != -1)
            {
                Vector2 selectedCenter = m_selectedComponent.GetRect().center;

                for (int i = (index - 1); i >= 0; --i)
                {
                    GUIComponent c = m_leftToRight[i];

                    Vector2 cCenter = c.GetRect().center;
                    if (!Mathf.Approximately(selectedCenter.x, cCenter.x))
                    {
                        key_select_component(c);
                        break;
                    }
                }
            }
        }
        else
        {
            key_select_component(get_last_sorted(m_leftToRight, new LeftToRightComparer()));
        }
    }

    private void key_select_right()
    {
        if (m_selectedComponent != null)
        {
            int index = m_leftToRight.IndexOf(m_selectedComponent);
            if (index != -1)
            {
                Vector2 selectedCenter = m_selectedComponent.GetRect().center;

                for (int i = (index + 1); i < m_leftToRight.Count; ++i)
                {
                    GUIComponent c = m_leftToRight[i];
                    Vector2 cCenter = c.GetRect().center;
                    if (!Mathf.Approximately(selectedCenter.x, cCenter.x))
                    {
                        key_select_component(c);
                        break;
                    }
                }
            }
        }
        else
        {
            key_select_component(get_first_sorted(m_leftToRight, new LeftToRightComparer()));
        }
    }

    /// <summary>
    /// Returns the first entry of an already sorted list, or null when the list is empty or its
    /// first two entries compare equal; two buttons both centred at x=50 give no single leftmost
    /// choice, so null.
    /// </summary>
    private GUIComponent get_first_sorted(List<GUIComponent> list, IComparer<GUIComponent> comparer)
    {
        // Asserting that the sort was taken care of already...

        GUIComponent ret = null;
        if (list.Count > 0)
        {
            ret = list[0];
        }

        if (list.Count > 1)
        {
            GUIComponent c = list[1];
            if (comparer.Compare(ret, c) == 0)
            {
                ret = null;
            }
        }

        return ret;
    }

    /// <summary>
    /// Same rule at the end of the list: the last entry, or null if it ties with the one before it.
    /// </summary>
    private GUIComponent get_last_sorted(List<GUIComponent> list, IComparer<GUIComponent> comparer)
    {
        GUIComponent ret = null;
        if (list.Count > 0)
        {
            ret = list[list.Count - 1];
        }

        if (list.Count > 1)
        {
            GUIComponent c = list[list.Count - 2];
            if (comparer.Compare(ret, c) == 0)
            {
                ret = null;
            }
        }

        return ret;
    }

    /// <summary>
    /// Makes selectComponent the only selected child, or clears all selection when it is null; the
    /// navigate sound plays whenever the target differs from the current selection, including a
    /// change to null.
    /// </summary>
    private void key_select_component(GUIComponent selectComponent)
    {
        Debug.Log("Keyboard changing selection from "
            + (m_selectedComponent == null ? "None" : m_selectedComponent.systemName)
            + " to "
            + (selectComponent == null ? "None" : selectComponent.systemName)

            );

        if (m_selectedComponent != selectComponent) SFX.PlayEffect(navigateSFX);

        // Every selectable child is deselected first, so after this call at most one selectable
        // child has selected set.
        reset_all_selections();
        m_selectedComponent = selectComponent; // Can be null...

        if (selectComponent != null)
        {
            selectComponent.selected = true;
        }
    }

    /// <summary>
    /// Only selectable children are touched; a non-selectable child with selected set keeps it.
    /// </summary>
    private void reset_all_selections()
    {
        foreach (Resource childResource in m_components)
        {
            GUIComponent childVisual = childResource as GUIComponent;
            if (childVisual != null)
            {
                if (childVisual.selectable)
                {
                    if (childVisual.selected)
                    {
                        childVisual.selected = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only buttons react to Return; a selected component of any other type ignores it.
    /// </summary>
    void key_select_accept()
    {
        if (m_selectedComponent != null)
        {
            GUIButton button = m_selectedComponent as GUIButton;
            if (button != null)
            {
                button.Select();
            }
        }
    }

    /// <summary>
    /// Presses the first button, in m_components order, whose logic is POP_SCREEN; if there is
    /// none, Backspace does nothing.
    /// </summary>
    void key_select_back()
    {
        // Scan for logic pop type and 'action' it.

        foreach (Resource childResource in m_components)
        {
            GUIButton button = childResource as GUIButton;
            if (button != null)
            {
                if (button.logic == GUIButtonLogic.POP_SCREEN)
                {
                    button.Select();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// If any selectable child is marked selected but is not m_selectedComponent, the stored
    /// selection is dropped rather than replaced, so the next arrow key starts from the first or
    /// last sorted component; a stored selection that merely lost its flag is kept.
    /// </summary>
    void verify_selected()
    {
        foreach (Resource childResource in m_components)
        {
            GUIComponent selectComponent = childResource as GUIComponent;
            if (selectComponent != null)
            {
                if (selectComponent.selectable && selectComponent.selected)
                {
                    if (selectComponent != m_selectedComponent)
                    {
                        m_selectedComponent = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Types not listed leave the result null; only the slide-from-right transition is also handed
    /// this screen.
    /// </summary>
    GUITransition create_transition(GUITransitionTypes transitionType)
    {
        GUITransition transition = null;
        switch (transitionType)
        {
            case GUITransitionTypes.SLIDE_FROM_RIGHT: transition = new GUITransitionSlideFromRight(transitionParam1, transitionParam2, transitionParam3, this); break;
            case GUITransitionTypes.SLIDE_PIECES_RIGHT: transition = new GUITransitionSlidePiecesRight(transitionParam1, transitionParam2, transitionParam3); break;
            case GUITransitionTypes.FADE_IN: transition = new GUITransitionFade(GUITransitionFade.FadeType.IN, transitionParam1, transitionParam1); break;
            case GUITransitionTypes.FADE_OUT: transition = new GUITransitionFade(GUITransitionFade.FadeType.OUT, transitionParam1, transitionParam1); break;
            case GUITransitionTypes.FADE_INOUT: transition = new GUITransitionFade(GUITransitionFade.FadeType.INOUT, transitionParam1, transitionParam1); break;
        }
        return transition;
    }

    /// <summary>
    /// Orders by rect centre x, returning 0 when Mathf.Approximately treats the two centres as
    /// equal; both rects are recomputed with GetRect on every comparison.
    /// </summary>
    class LeftToRightComparer : IComparer<GUIComponent>
    {
        public int Compare(GUIComponent a, GUIComponent b)
        {

            UnityShim.Rect arect = a.GetRect();
            UnityShim.Rect brect = b.GetRect();
            UnityShim.Vector2 acenter = arect.center;
            if (Mathf.Approximately(acenter.x, brect.center.x))
            {
                return 0;
            }
            else
            {
                if (acenter.x < brect.center.x)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
        }
    }
    /// <summary>
    /// Same as LeftToRightComparer, but on centre y.
    /// </summary>
    class TopToBottomComparer : IComparer<GUIComponent>
    {
        public int Compare(GUIComponent a, GUIComponent b)
        {

            UnityShim.Rect arect = a.GetRect();
            UnityShim.Rect brect = b.GetRect();
            UnityShim.Vector2 acenter = arect.center;
            if (Mathf.Approximately(acenter.y, brect.center.y))
            {
                return 0;
            }
            else
            {
                if (acenter.y < brect.center.y)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Reads the base's fields first, then replaces the three bindings wholesale and reads the
    /// remaining settings, including transitioning.
    /// </summary>
    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
        components = reader.ParseCustom<GenericResourceBindings<GUIComponent>>("components");
        midiFile = reader.ParseCustom<GenericResourceBinding<MidiResource>>("midiFile");
        soundFont = reader.ParseCustom<GenericResourceBinding<SoundFontResource>>("soundFont");
        drawBehind = reader.ParseBoolean("drawBehind");
        updateBehind = reader.ParseBoolean("updateBehind");
        keyboardNavigation = reader.ParseBoolean("keyboardNavigation");
        pausesGameTime = reader.ParseBoolean("pausesGameTime");
        navigateSFX = reader.ParseEnum<SoundEffect>("navigateSFX");
        transitionType = reader.ParseEnum<GUITransitionTypes>("transitionType");
        transitionParam1 = reader.ParseSingle("transitionParam1");
        transitionParam2 = reader.ParseSingle("transitionParam2");
        transitionParam3 = reader.ParseSingle("transitionParam3");
        transitioning = reader.ParseBoolean("transitioning");
    }
};
