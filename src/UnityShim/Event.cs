/*
 * Holds a single static current event. Every Event constructed replaces it, so current is the most
 * recently created one, starting with a None event.
 */
using UnityEngine;

namespace UnityShim {
public class Event
{
    #region Private Fields
    private static Event ms_currentEvent = new Event(EventType.None);
    private EventType m_type = EventType.Repaint;
    #endregion
    
    #region Public Interface
    public static Event current
    {
        get { return ms_currentEvent; }
    }
    public EventType type
    {
        get { return m_type; }
    }
    #endregion

    public Event(EventType type)
    {
        ms_currentEvent = this;
        m_type = type;
    }
}

}
