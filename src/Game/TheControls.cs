/*
 * Turns mouse-button and key state into input events that are sent to registered handlers, through
 * a singleton that is polled once per frame. Handlers are kept in one list per eEvent. A small
 * state machine (Idle, ClickWait, Dragging) decides which events each press, release, movement or
 * key produces. OnUpdate feeds the current state in a fixed order: release, then press, then keys,
 * then the state's own update. SetState ends the old state, builds the new one and then enters it,
 * so End and Enter are where drag begin and end events are fired.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityShim;


public class TheControls
{
	// Delegates		
	public delegate void InputEvent( Vector3 cursorPos );

	// Events
	public enum eEvent { BEGIN_DRAG = 0,
						 DRAGGED,
						 END_DRAG,
						 DOUBLE_CLICK,
						CLICK_DOWN,
						CLICK_UP,
						SELECTED_ITEM_LEFT,
						SELECTED_ITEM_RIGHT,
						SELECTED_ITEM_UP,
						SELECTED_ITEM_DOWN,
						 SELECT_ITEM,
						 NUM_EVENTS
                       }
	/// <summary>
	/// Indexed by (int)eEvent; each ArrayList holds InputEvent delegates. Reset replaces all of
	/// them, which drops every registration.
	/// </summary>
	private ArrayList[]	m_eventHandlers;

    /// <summary>
    /// Meaningful only while dragging; in any other state it logs an error and returns zero.
    /// </summary>
    public Vector3 dragVelocity
    {
        get
        {
            if ( m_curState is Dragging )
            {
                return ( m_curState as Dragging ).velocity;
            }
            else
            {
                Debug.LogError( "Calling dragVelocity when not in a dragging state" );
                return Vector3.Zero;
            }
        }
    }

    /// <summary>
    /// Stored as a Vector3 with z forced to 0; the getter drops z again.
    /// </summary>
    public static Vector2 LevelOffset
    {
        get 
        { 
            return new Vector2( ms_levelOffset.x, ms_levelOffset.y ); 
        }
        set 
        { 
            ms_levelOffset = new Vector3( value.x, value.y, 0 ); 
        }
    }

    public static Vector3 cursorPosition
    {
        get { 
            // We always use the touchpad fence in PSM. This way, the positions we get are
            // always in our scaled space and the controls always work the same
            Vector3 pos;
            pos.x = Input.lastKnownMousePosition.x;
            // Flips y so that it is measured from the other screen edge. For example, with a
            // height of 544 and a mouse y of 44, this gives 500.
            pos.y = Screen.height - Input.lastKnownMousePosition.y;
            pos.z = 0;
            return pos;
        }
    }

    private static Vector3 ms_levelOffset = new Vector3( 0, 0, 0 );

    //==============================================================================================
    //
    // Velocity Velocity Velocity Velocity Velocity Velocity Velocity Velocity Velocity Velocity 
    //
    //==============================================================================================
    
    public static readonly float VELOCITY_DAMPING = 0.3F;

	//==============================================================================================
	//
	// Singleton
	//
	//==============================================================================================

	static private TheControls m_instance = null;
	
	/// <summary>
	/// Created lazily on first access, which runs the private constructor and therefore Reset.
	/// </summary>
	static public TheControls instance
	{
		get
		{
			if ( m_instance == null )
			{
				m_instance = new TheControls();
			}
			return m_instance;
		}
	}
	
	private TheControls()
	{
        Reset();
	}

    /// <summary>
    /// Rebuilds the handler lists before changing state. If the current state is Dragging, its End
    /// fires END_DRAG into the new, empty lists, so no handler sees it.
    /// </summary>
    public void Reset()
    {
		//
		// Initialize event handler arrays
		//
		m_eventHandlers = new ArrayList[ (int)eEvent.NUM_EVENTS ];
		for ( int i = 0; i < (int)eEvent.NUM_EVENTS; i++ )
		{
			m_eventHandlers[ i ] = new ArrayList();
		}
		
        SetState<Idle>( Vector3.Zero );
    }

    /// <summary>
    /// Ending the current state still runs its End, so leaving Dragging this way fires END_DRAG to
    /// the registered handlers.
    /// </summary>
    public void SetIdle()
    {
        SetState<Idle>( Vector3.Zero );
    }

	/// <summary>
	/// Duplicates are allowed: a handler added twice is called twice per event, and one
	/// RemoveHandler takes out only one copy.
	/// </summary>
	public void RegisterHandler( eEvent eventType, InputEvent handler )
	{
		m_eventHandlers[ (int)eventType ].Add( handler );	
	}
	
    public void RemoveHandler( eEvent eventType, InputEvent handler )
    {
        m_eventHandlers[ (int)eventType ].Remove( handler );
    }

    /// <summary>
    /// Uses delegate equality, so a handler matches when both its target and its method match.
    /// </summary>
    public bool ContainsHandler( eEvent eventType, InputEvent handler )
    {
        bool rv = false;
        if ( m_eventHandlers[ (int)eventType ].Contains( handler ) )
        {
            rv = true;
        }
        return rv;
    }

	/// <summary>
	/// m_curState is read again for each call, so a state change made by one step affects the next.
	/// For example, a press in Idle switches to ClickWait, and that ClickWait then receives this
	/// frame's keys and update.
	/// </summary>
	public void OnUpdate()
	{
        if (Input.GetMouseButtonUp(0))
        {
            m_curState.OnMouseUp();
        }

        if (Input.GetMouseButtonDown(0))
        {
            m_curState.OnMouseDown();
        }

        KeyCode keysDown = Input.allKeysDown;                
        // allKeysDown arrives as combined flags; handle_keys splits them into one OnKeyDown call
        // per matching KeyCode.
        handle_keys( m_curState.OnKeyDown, keysDown );

        m_curState.OnUpdate();
	}

    /// <summary>
    /// Each instance records the world time and the cursor when it is constructed, so timeInState
    /// and startPosition are measured from the moment SetState created it. passedPosition is set
    /// afterwards by SetState.
    /// </summary>
    private abstract class State
    {
        public float timeInState
        {
            get
            {
                return TheTime.instance.world_time - m_entryTime;
            }
        }

        public Vector3 startPosition
        {
            get
            {
                return m_startPos;
            }
        }

        public Vector3 passedPosition
        {
            get
            {
                return m_passedPosition;
            }
            internal set
            {
                m_passedPosition = value;
            }
        }

        private float m_entryTime;
        private Vector3 m_startPos;
        private Vector3 m_passedPosition;

        public State()
        {
            m_entryTime = TheTime.instance.world_time;
            m_startPos = TheControls.cursorPosition;
        }

        // Default virtual implementations to use
        public virtual void Enter()
        {
        }

        public virtual void End()
        {
        }

        public virtual void OnMouseDown()
        {
            TheControls.instance.FireEvent( TheControls.eEvent.CLICK_DOWN, TheControls.cursorPosition );
        }

        public virtual void OnMouseUp()
        {
            TheControls.instance.FireEvent( TheControls.eEvent.CLICK_UP, TheControls.cursorPosition );
        }

        /// <summary>
        /// Only the arrow keys and Return produce selection events, each carrying the current
        /// cursor position; every other key is ignored.
        /// </summary>
        public virtual void OnKeyDown( KeyCode key )
        {
            switch ( key )
            {
                case KeyCode.Up:
                    TheControls.instance.FireEvent( TheControls.eEvent.SELECTED_ITEM_UP, TheControls.cursorPosition );
                    break;
                case KeyCode.Down:
                    TheControls.instance.FireEvent( TheControls.eEvent.SELECTED_ITEM_DOWN, TheControls.cursorPosition );
                    break;
                case KeyCode.Left:
                    TheControls.instance.FireEvent( TheControls.eEvent.SELECTED_ITEM_LEFT, TheControls.cursorPosition );
                    break;
                case KeyCode.Right:
                    TheControls.instance.FireEvent( TheControls.eEvent.SELECTED_ITEM_RIGHT, TheControls.cursorPosition );
                    break;
                case KeyCode.Return:
                    TheControls.instance.FireEvent( TheControls.eEvent.SELECT_ITEM, TheControls.cursorPosition );
                    break;
                default:
                    break;
            }
        }

        public virtual void OnKeyUp( KeyCode key )
        {
        }
        
        // Abstract methods to be implemented
        public abstract void OnUpdate();
    }
    
    /// <summary>
    /// A press fires CLICK_DOWN and then starts ClickWait, which records this press's cursor as its
    /// start position.
    /// </summary>
    private class Idle : State
    {
        public override void OnMouseDown()
        {
            base.OnMouseDown();
            TheControls.instance.SetState<ClickWait>( TheControls.cursorPosition );
        }

        public override void OnMouseUp()
        {
            base.OnMouseUp();
        }
        
        public override void OnUpdate()
        {
        }
    }

    /// <summary>
    /// After a press, decides between a double click, a drag, or a plain click that falls back to
    /// Idle.
    /// </summary>
    private class ClickWait : State
    {
        private const float DOUBLE_CLICK_WAIT_TIME = 1.0F; // in seconds
        private const float DOUBLE_CLICK_MOVEMENT_THRESHOLD = 20.0F; // in pixels
        /// <summary>
        /// Squared so they can be compared with sqrMagnitude without a square root: 20 px becomes
        /// 400 and 80 px becomes 6400.
        /// </summary>
        private const float DOUBLE_CLICK_MOVEMENT_THRESHOLD_SQ = DOUBLE_CLICK_MOVEMENT_THRESHOLD * DOUBLE_CLICK_MOVEMENT_THRESHOLD;
        private const float DOUBLE_CLICK_PROXIMITY_THRESHOLD = 80.0F; // in pixels
        private const float DOUBLE_CLICK_PROXIMITY_THRESHOLD_SQ = DOUBLE_CLICK_PROXIMITY_THRESHOLD * DOUBLE_CLICK_PROXIMITY_THRESHOLD;

        public ClickWait() : base()
        {
        }
        
        private bool m_singleClickCompleted = false;
        
        public override void OnMouseDown()
        {
            base.OnMouseDown();
            
            // A second press after a completed first click fires DOUBLE_CLICK at the first press's
            // position if it lands within 80 px. Either way, the state returns to Idle without
            // starting a new wait.
            if ( m_singleClickCompleted )
            {
                float dist = ( TheControls.cursorPosition - startPosition ).sqrMagnitude;
                if ( dist < DOUBLE_CLICK_PROXIMITY_THRESHOLD_SQ )
                    TheControls.instance.FireEvent( TheControls.eEvent.DOUBLE_CLICK, startPosition );
                
                TheControls.instance.SetState<Idle>( Vector3.Zero );
            }
        }
        
        public override void OnMouseUp()
        {
            base.OnMouseUp();
            m_singleClickCompleted = true;
        }
        
        public override void OnUpdate()
        {
            bool switchToDragging = false;
            
            // For example, holding without release for over 1 second, or moving (15,15) from the
            // start (450 > 400) before release, starts a drag. After a release, the movement test
            // is ignored, and timing out returns to Idle instead.
            if ( timeInState > DOUBLE_CLICK_WAIT_TIME )
                switchToDragging = true;
            
            float dist = ( TheControls.cursorPosition - startPosition ).sqrMagnitude;
            if ( !m_singleClickCompleted && dist > DOUBLE_CLICK_MOVEMENT_THRESHOLD_SQ )
                switchToDragging = true;
            
            if ( switchToDragging )
            {
                if ( !m_singleClickCompleted )
                    TheControls.instance.SetState<Dragging>( passedPosition );
                else
                    TheControls.instance.SetState<Idle>( Vector3.Zero );
            }
        }
    }
    
    private class Dragging : State
    {
        /// <summary>
        /// This is the total offset from the drag origin, not a per-frame step.
        /// </summary>
        public Vector3 delta 
        { 
            get 
            {
                return TheControls.cursorPosition - passedPosition; 
            } 
        }

        public Vector3 velocity 
        { 
            get 
            {
                return new Vector3( m_velocityFilterX.previousValue, m_velocityFilterY.previousValue, m_velocityFilterZ.previousValue ); 
            } 
        }

        /// <summary>
        /// Holds the previous frame's delta. For example, with delta.x 30, a last value of 20 and
        /// dt 0.02, dx is 500 units per second.
        /// </summary>
        private Vector3 m_lastDrag = new Vector3( 0.0F, 0.0F, 0.0F );
        private ExponentialFilter m_velocityFilterX = new ExponentialFilter( VELOCITY_DAMPING );
        private ExponentialFilter m_velocityFilterY = new ExponentialFilter( VELOCITY_DAMPING );
        private ExponentialFilter m_velocityFilterZ = new ExponentialFilter( VELOCITY_DAMPING );
        
        public Dragging() : base()
        {
        }
        
        /// <summary>
        /// BEGIN_DRAG fires at the press position, and the filters are zeroed so that velocity
        /// starts from rest.
        /// </summary>
        public override void Enter()
        {
            TheControls.instance.FireEvent( TheControls.eEvent.BEGIN_DRAG, passedPosition );
            
            m_velocityFilterX.previousValue = 0;
            m_velocityFilterY.previousValue = 0;
            m_velocityFilterZ.previousValue = 0;
            m_velocityFilterX.continuous = true;
            m_velocityFilterY.continuous = true;
            m_velocityFilterZ.continuous = true;
        }
        
        /// <summary>
        /// Runs on every exit from dragging, including Reset and SetIdle.
        /// </summary>
        public override void End()
        {
            TheControls.instance.FireEvent( TheControls.eEvent.END_DRAG, TheControls.cursorPosition );
        }
        
        public override void OnUpdate()
        {
            // Ends the drag when the button is no longer held, even in a frame without a mouse-up
            // event.
            if ( !Input.GetMouseButton(0) )
            {
                TheControls.instance.SetState<Idle>( Vector3.Zero );
                return;
            }
            
            // Update velocity calcs
            float dt = TheTime.instance.delta_time;
            float dx = ( delta.x - m_lastDrag.x ) / dt;
            float dy = ( delta.y - m_lastDrag.y ) / dt;
            float dz = ( delta.z - m_lastDrag.z ) / dt;
            
            m_velocityFilterX.tick( dx );
            m_velocityFilterY.tick( dy );
            m_velocityFilterZ.tick( dz );
            
            if ( !delta.Equals( m_lastDrag ) )
                m_lastDrag = delta;
            
            // Handlers receive the total offset from the press position, not the cursor position.
            TheControls.instance.FireEvent( TheControls.eEvent.DRAGGED, delta );
        }
        
        /// <summary>
        /// Overridden empty, so presses during a drag fire no CLICK_DOWN.
        /// </summary>
        public override void OnMouseDown()
        {
        }
        
        public override void OnMouseUp()
        {
            // The state is switched first, so END_DRAG reaches handlers before CLICK_UP.
            TheControls.instance.SetState<Idle>( Vector3.Zero );
            base.OnMouseUp();
        }
    }

    private void FireEvent( eEvent eventType, Vector3 theVector )
    {
        // need to duplicate array.. in the event a delegate added or removed.
        InputEvent[] events = m_eventHandlers[ (int) eventType ].ToArray( typeof ( InputEvent ) ) as InputEvent[];
        foreach ( InputEvent ev in events )
        {
            ev( theVector );
        }
    }

    private State m_curState = null;
    private delegate void KeyHandler( KeyCode key );
    /// <summary>
    /// Treats KeyCode as flags and calls the handler for every enum value whose bits are all set.
    /// For example, Up|Return yields one call for Up and one for Return.
    /// </summary>
    private void handle_keys( KeyHandler handler, KeyCode keys )
    {
        if ( keys != KeyCode.None )
        {
            var values = Enum.GetValues(  typeof( KeyCode ) );
            foreach ( KeyCode value in values )
            {
                if ( ( keys & value ) == value ) 
                {
                    handler( value );
                }
            }       
        }
    }
 
    /// <summary>
    /// The order matters: the old state's End runs before the new state exists, and passedPosition
    /// is assigned before Enter, so Dragging.Enter can fire BEGIN_DRAG at it. Activator needs each
    /// state to have a parameterless constructor.
    /// </summary>
    void SetState<TState>( Vector3 passedPosition ) where TState : State
    {
        if ( m_curState != null )
            m_curState.End();
        
        m_curState = Activator.CreateInstance( typeof( TState ) ) as State;
        m_curState.passedPosition = passedPosition;
        m_curState.Enter();
    }

}
