/*
 * Base for anything attached to a GameObject: it holds the owning object, which
 * GameObject.AddComponent sets.
 */
using UnityEngine;

namespace UnityShim {

public class Component : UnityEngine.Object
{
    private GameObject m_gameObject;

    #region Public Interface
    public GameObject gameObject
    {
        get { return m_gameObject; }
        set { m_gameObject = value; }
    }
    #endregion
}

}
