/*
 * Slides a GUIScreen horizontally using a damped spring. OnEnterState sets the start position,
 * velocity and target for each state: transitions in run from m_initialPos to 0, transitions out
 * run from 0 to m_initialPos, and the hold states pin the screen at one end. Update integrates the
 * spring each frame and writes the result to scaledPosition. Once the screen is at rest, Update
 * moves a transition state to its matching hold state and returns false. PreRender pushes a
 * translation by scaledPosition, and PostRender pops it, so the two calls must stay paired.
 */
using UnityShim;

using System; //just for Math.Sqrt

internal class GUITransitionSlideFromRight : GUITransition
{
	private float	m_springConstant;
	private float	m_maxDisplacement;
	private float	m_dampingConstant;
	private float	m_dampingRatio;

    private float	m_initialPos; //starting position
    private float   m_targetPos; // target position
    private float	m_currentPos; // this is the position at the present moment
    private float	m_currentVel; // this is the speed at the present moment

    private GUIScreen m_screen;

	/// <summary>
	/// The damping constant is derived here once, from the spring constant and damping ratio.
	/// </summary>
	public GUITransitionSlideFromRight(float springConstant, float maxDisplacement, float dampingRatio, GUIScreen screen)
	{
		m_springConstant = springConstant;
		m_maxDisplacement = maxDisplacement;
		m_dampingRatio = dampingRatio;
        m_screen = screen;

        update_physics_constants();

        UnityShim.Rect rect = screen.GetRect();
        // The start distance is fixed at construction. For example, a screen width of 960 and a
        // rect.x of 100 give 860.
        m_initialPos = Screen.width - rect.x;
        m_currentVel = 0;
    }

	protected override void OnEnterState(State enterState, State oldState)
	{
        base.OnEnterState (enterState, oldState);

        switch (enterState) {
            case State.TRANSITION_IN:
                // start off the right hand side of the screen
                m_currentPos = m_initialPos;
                m_currentVel = 0;
                m_targetPos = 0f;
                break;
                    
            case State.TRANSITION_OUT:
                m_currentPos = 0;
                m_currentVel = 0;
                m_targetPos = m_initialPos;
                break;

            case State.HOLD_IN:
                m_currentPos = 0;
                m_currentVel = 0;
                m_targetPos = 0;
                break;

            case State.HOLD_OUT:
                m_currentPos = m_initialPos;
                m_currentVel = 0;
                m_targetPos = m_initialPos;
                break;                                        
        }
	}

	public override bool Update(float deltaTime)
	{
		base.Update(deltaTime);

		if(is_moving())
		{
            // this is your displacement from the destination
            // target pos - current pos
			float displacement = m_targetPos - m_currentPos;
			
			// cap the displacement at our max displacement
			displacement = Mathf.Min(Mathf.Max(-m_maxDisplacement, displacement), m_maxDisplacement);

            // Clamping limits the pull from far away. For example, with k=100 and
            // maxDisplacement=200, a gap of 860 gives a force of 20000, not 86000.
            float directionalForce = displacement * m_springConstant;
            float directionalDrag = m_currentVel * -m_dampingConstant;
            
			float totalForce = directionalForce + directionalDrag;

            // Mass is 1, so force equals acceleration. Velocity is updated first, and position
            // then uses the new velocity.
            m_currentVel += totalForce * deltaTime;

            m_currentPos += m_currentVel * deltaTime;

            m_screen.scaledPosition = new UnityShim.Vector2(m_currentPos, 0);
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
				break;
			}
			// A screen at rest reports false, and this includes both hold states.
			return false;
		}

		return true;
	}

    public override void PreRender(ref float zValue)
    {
        base.PreRender(ref zValue);

        GL.PushMatrix();

        Vector2 pos = m_screen.scaledPosition;
        GL.current = Sce.PlayStation.Core.Matrix4.Translation(new Sce.PlayStation.Core.Vector3(pos.x, m_screen.scaledPosition.y, 0));
    }

    public override void PostRender()
    {
        GL.PopMatrix();

        base.PostRender();
    }    

	private bool is_moving()
	{
        // this is the distance from our destination
		float dist = Mathf.Abs (m_targetPos - m_currentPos);

		// During a transition out, passing the target ends the motion at once instead of letting
		// the spring pull the screen back.
		if (state==State.TRANSITION_OUT && m_currentPos>m_targetPos)
			return false;

		// The screen counts as at rest only when it is within 0.5 of the target and its speed is
		// within 30.
		if (Mathf.Approximately (dist, 0f, 0.5f))
		{
			if (Mathf.Approximately (m_currentVel, 0f, 30f))
			{
				return false;
			}
		}
		
		return true;
	}

	private void update_physics_constants()
	{
        // Uses the damped-spring relation c = ratio × 2√(k·m) with m = 1. For example, k=100 and a
        // ratio of 1 give c=20, which is critical damping.
        m_dampingConstant = m_dampingRatio * 2f * (float)Math.Sqrt (m_springConstant * 1f); // 1f is mass
	}	
}
