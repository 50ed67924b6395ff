using System;
using Sce.PlayStation.Core;
using UnityShim;

/// <summary>
/// Slides the first two components of the screen below the top screen to the right, uncovering what
/// lies behind. Position 0 is their normal place and m_maxTravel hides them.
/// </summary>
internal class GUITransitionSlidePiecesRight : GUITransition
{
    private const float Z_OFFSET_RENDER = 500;

    /// <summary>
    /// Returns false, so the screen underneath keeps running while its pieces slide.
    /// </summary>
    public override bool freezes { get { return false; } }

	private float m_springConstant;
	private float m_maxDisplacement;
	private float m_dampingConstant;
	private float m_dampingRatio;

    private float m_maxTravel; // this is how far we really want to travel to hide everything off the right hand side
    private float m_targetPos; // target position
    private float m_currentPos; // this is the position at the present moment
    private float m_currentVel; // this is the speed at the present moment

    // these are for when we're doing the self-sizing
    private Boolean m_firstTime;
    private Sce.PlayStation.Core.Vector2 m_positionOffset; // the position offset to use while rendering
    private GUIComponent m_compA;
    private GUIComponent m_compB;
    private float m_maxZ;

	public GUITransitionSlidePiecesRight(float springConstant, float maxDisplacement, float dampingRatio)
	{
		m_springConstant = springConstant;
		m_maxDisplacement = maxDisplacement;
		m_dampingRatio = dampingRatio;

        update_physics_constants();
		m_currentVel = 0;
        m_firstTime = true;
        m_maxZ = 0;
    }

    public override void Dispose()
    {
        if (m_compA != null)
        {
            m_compA.OnPreRender -= ObjectPreRender;
            m_compA.OnPostRender -= ObjectPostRender;
        }            
        if (m_compB != null)
        {
            m_compB.OnPreRender -= ObjectPreRender;
            m_compB.OnPostRender -= ObjectPostRender;
        }

        base.Dispose();
    }

    protected override void OnEnterState(State enterState, State oldState)
    {
        base.OnEnterState(enterState, oldState);
        
        // Initialise the start and end positions
        get_sizes();

        switch (enterState)
        {
            case State.TRANSITION_IN:
                if (oldState != State.TRANSITION_OUT)
                {
                    // Start off the left hand side            
                    m_currentPos = 0f;	
                    m_currentVel = 0;    
                }
                else
                {
                    // Reversing in the middle of a slide starts from the current position with the
                    // velocity negated.
                    m_currentVel = -m_currentVel;
                }
                
                m_targetPos = m_maxTravel;
                break;

            case State.TRANSITION_OUT:
                if (oldState != State.TRANSITION_IN)
                {
                    m_currentPos = m_maxTravel;	
                    m_currentVel = 0;  
                }
                else
                {
                    m_currentVel = -m_currentVel;
                }
                
                m_targetPos = 0f;
                break;

            case State.HOLD_IN:
                m_currentPos = m_maxTravel;	
                m_currentVel = 0;  
                m_targetPos = m_maxTravel;
                break;

            case State.HOLD_OUT:
                m_currentPos = 0;
                m_currentVel = 0;
                m_targetPos = 0;
                break;
        }
    }

    public override bool Update(float deltaTime)
    {
        base.Update(deltaTime);

        if (is_moving())
        {
            // this is your displacement from the destination
            // target pos - current pos
            float displacement = m_targetPos - m_currentPos;

            // cap the displacement at our max displacement
            displacement = Mathf.Min(Mathf.Max(-m_maxDisplacement, displacement), m_maxDisplacement);

            float directionalForce = displacement * m_springConstant;
            float directionalDrag = m_currentVel * -m_dampingConstant;

            float totalForce = directionalForce + directionalDrag;

            m_currentVel += totalForce * deltaTime;
            m_currentPos += m_currentVel * deltaTime;

            // Only x moves; the y offset stays 0.
            m_positionOffset.X = m_currentPos;
        }
        else
        {
            switch (state)
            {
                case State.TRANSITION_IN:
                    state = State.HOLD_IN;
                    break;

                case State.TRANSITION_OUT:
                    state = State.HOLD_OUT;
                    // Only the end of a slide-out reports false. When a slide-in settles, the
                    // state changes to HOLD_IN but true is still returned.
                    return false;                        
            }            
        }

        return true;
    }

    void ObjectPreRender(object sender, GUIComponent.RenderEventArgs renderArgs)
    {
        var xform = Matrix4.Translation(m_positionOffset.X, m_positionOffset.Y, 0);

        GL.PushMatrix(ref xform);

        // Update the render z-order of this transition so that it is rendered after the geometry it is animating
        // Find the maximum of the component render z-ord
        m_maxZ = Mathf.Max(m_maxZ, renderArgs.zValue);
    }

    void ObjectPostRender(object sender, GUIComponent.RenderEventArgs renderArgs)
    {
        GL.PopMatrix();
    }

    public override void PreRender(ref float zValue)
    {
        base.PreRender(ref zValue);

        zValue = m_maxZ + Z_OFFSET_RENDER;
        // Reset so that next frame's maximum comes only from next frame's renders.
        m_maxZ = 0;
    }

    // This is a stop gap for being controlled from xml
    // It hooks up the pre- and post-render events of the components in the
    // pre-edited screen.
    private void get_sizes()
    {
        // Hooks up only once, using the second screen from the top. If that screen has fewer than
        // two components, it tries again on the next state change.
        if (m_firstTime && GUIManager.instance.activeScreenCount > 1)
        {
            GUIScreen firstScreen = GUIManager.instance.activeScreens[GUIManager.instance.activeScreenCount - 2];
            if (firstScreen.components.Count > 1)
            {
                m_compA = firstScreen.components[0];
                m_compB = firstScreen.components[1];
                m_compA.OnPreRender += ObjectPreRender;
                m_compA.OnPostRender += ObjectPostRender;
                m_compB.OnPreRender += ObjectPreRender;
                m_compB.OnPostRender += ObjectPostRender;

                Rect rect = Rect.Combine(m_compA.GetRect(), m_compB.GetRect());
                // Travel equals the width of the two pieces' combined rect, enough to move them
                // clear of their own span.
                m_maxTravel = rect.width;
                m_firstTime = false;
            }
        }
    }

    private bool is_moving()
    {
        // this is the distance from our destination
        float dist = Mathf.Abs(m_targetPos - m_currentPos);

        // A slide-in that overshoots stops at once and is not pulled back.
        if (state == State.TRANSITION_IN && m_currentPos > m_targetPos) // we're moving from left to right, always
            return false;

        if (Mathf.Approximately(dist, 0f, 0.5f))
        {
            if (Mathf.Approximately(m_currentVel, 0f, 30f))
            {
                return false;
            }
        }

        return true;
    }

    private void update_physics_constants()
    {
        // Critical damping with mass 1: c = ratio * 2 * sqrt(k).
        m_dampingConstant = m_dampingRatio * 2f * (float)Math.Sqrt(m_springConstant * 1f); // 1f is mass
    }
}
