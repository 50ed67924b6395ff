/*
 * Class: GUITransition
 * Description: a class for dealing with GUI transitions.
 * Notes:
 */

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using UnityShim;

public abstract class GUITransition
{
    #region Nested Enumerations and Classes
    public enum State 
    { 
        UNINITIALISED   = 0,
        TRANSITION_IN   = 1,
        TRANSITION_OUT,
        HOLD_IN,
        HOLD_OUT
    };
    #endregion

    #region Member Variables

    private State m_state = State.UNINITIALISED;
    private float m_timeInState = 0.0f;
    #endregion

    #region Public Properties
    public virtual bool freezes { get { return true; } }
    /// <summary>
    /// Setting a different state calls OnExitState(old, new), stores the new state, restarts
    /// timeInState at zero and then calls OnEnterState(new, old); setting the same state does
    /// nothing and the timer keeps running.
    /// </summary>
    public virtual State state
    {
        get { return m_state; }
        set
        {
            if (m_state != value) 
            { 
                // exit current state and enter new one
                State old = m_state;
                OnExitState(old, value);
                m_state = value;
               
                //restart timer
                m_timeInState = 0.0f;
                OnEnterState(m_state, old);
            }
        } 
    }
    public float timeInState    { get { return m_timeInState; } }

    #endregion

    /// <summary>
    /// Dispose also runs from the finalizer, so overrides must cope with a second call after an
    /// explicit Dispose.
    /// </summary>
    ~GUITransition() { Dispose(); }

    #region GUITransition Core Functions and Behaviours
    public virtual void Dispose() { }
    /// <summary>
    /// The base only advances timeInState by deltaTime and reports true.
    /// </summary>
    public virtual bool Update(float deltaTime) { m_timeInState += deltaTime; return true; }
    public virtual void PreRender(ref float zValue) { }
    public virtual void PostRender() { }
  
    #endregion

    #region Internal State Management / Inheritable State Control

    protected virtual void OnExitState(State exitState, State newState) { }
    protected virtual void OnEnterState(State enterState, State oldState) { }

    #endregion
}
