/*
 * Gives objects a name, hide flags, and the ability to call one of their own methods by name on a
 * repeating timer. InvokeRepeating looks the method up by reflection and starts a
 * System.Threading.Timer stored in m_invokingMethods under the method name. Each tick runs
 * callback_handler on a thread-pool thread, which invokes the method under a lock shared by every
 * Object. CancelInvoke stops, disposes and forgets the timer for that name.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using System.Reflection;

/// <summary>
/// Unity object shim.
/// </summary>
namespace UnityEngine
{
    
public class Object
{
    private string m_name;
    private UnityShim.HideFlags m_hideFlags;
    public string name
    {
        get { return m_name; }
        set { m_name = value; }
    }
    public UnityShim.HideFlags hideFlags
    {
        get { return m_hideFlags; }
        set { m_hideFlags = value; }
    }
    
    /// <summary>
    /// Maps a method name to its running timer, so each name has at most one timer per object;
    /// InvokeRepeating and CancelInvoke both look entries up by this name.
    /// </summary>
    private Dictionary<string, TimerStats> m_invokingMethods = new Dictionary<string, TimerStats>();
    
    /**
     * Calls a method at timed intervals
     */
    public void InvokeRepeating(string methodName, float delay, float repeatRate)
    {
        // A name already scheduled has its existing timer rescheduled rather than getting a second
        // timer. Seconds become milliseconds by truncation: delay 0.25 and repeatRate 1.5 give 250
        // and 1500.
        if (m_invokingMethods.ContainsKey(methodName))
        {
            Timer t = m_invokingMethods[methodName].timer;
            t.Change((int)(delay * 1000),(int)(repeatRate * 1000));
        }
        else
        {
            Type type = this.GetType();
            // Matches public or non-public instance methods; if none matches, the timer is still
            // created with a null state and callback_handler then does nothing on each tick.
            MethodInfo method = type.GetMethod(methodName, 
                                               BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod);
            Timer t = new Timer(callback_handler, method, (int)(delay * 1000), (int)(repeatRate * 1000));
            m_invokingMethods.Add(methodName, new TimerStats(t, repeatRate));
        }
    }
    private void callback_handler(object obj)
    {
        bool gotLock = false;
        try
        {
            // Locking on the InvokeLock type serializes invoked methods across all objects;
            // gotLock makes sure Exit runs only if Enter actually took the lock.
            Monitor.Enter(typeof(InvokeLock), ref gotLock);
            MethodInfo method = obj as MethodInfo;
            if (method != null)
            {
                // The target method is called on this object with no arguments.
                method.Invoke(this, null);
            }
        }
        finally
        {
            if (gotLock) Monitor.Exit(typeof(InvokeLock));
        }
    }
    
    /**
     * Cancels a method that is called at timed intervals
     */
    public void CancelInvoke(string methodName)
    {
        if (m_invokingMethods.ContainsKey(methodName))
        {
            Timer t = m_invokingMethods[methodName].timer;
            // Change(-1,-1) stops further ticks before the timer is disposed and its entry
            // removed; an unknown name is ignored.
            t.Change(-1,-1);
            t.Dispose();
            m_invokingMethods.Remove(methodName);
        }
    }
    
    struct TimerStats
    {
        public Timer timer;
        public float repeatRate;
        
        public TimerStats(Timer timer, float repeatRate)
        {
            this.timer = timer;
            this.repeatRate = repeatRate;
        }
    }
}

}
