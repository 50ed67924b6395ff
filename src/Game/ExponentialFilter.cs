/*
 * Smooths a value towards a target by blending each new target with the previous output, and can
 * switch itself off once the output gets within threshold of the target.
 */
using System;

public class ExponentialFilter
{
    private bool m_enabled;
    private bool m_continuous;
    private float m_prevValue;
    private float m_threshold = 0.5f;
    private float m_damping = 0.1f;

    public float threshold
    {
        get { return m_threshold; }
        set { m_threshold = value; }
    }
    public float damping
    {
        get { return m_damping; }
        set { m_damping = value; }
    }
    public bool enabled
    {
        get { return m_enabled; }
        set { m_enabled = value; }
    }
    public bool continuous
    {
        get { return m_continuous; }
        set { m_continuous = value; }
    }
    public float previousValue
    {
        get { return m_prevValue; }
        set { m_prevValue = value; }
    }

    //
    // Constructors
    //
    public ExponentialFilter( float damping )
    {
        this.damping = damping;
    }

    /* Moves towards the target, switching itself off once close enough
     */
    public float tick( float targetValue )
    {
        float filtered = targetValue;
        // When neither flag is set the target passes straight through and previousValue is not
        // updated.
        if ( enabled || continuous )
        {
            // With damping 0.1, previous 0 and target 10 the output is 1, then 1.9 on the next
            // tick.
            filtered = targetValue * m_damping + m_prevValue * ( 1.0f - m_damping );
            m_prevValue = filtered;
            // Only enabled is cleared, so with continuous set the blending carries on every tick.
            if ( Math.Abs( filtered - targetValue ) < m_threshold )
                enabled = false;
        }
        return filtered;
    }
}
