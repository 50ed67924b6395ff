/*
 * Tracks every constructed GameObject in a static list and keeps its components in a hashtable
 * keyed by runtime type, so an object holds at most one component of each concrete type.
 * AddComponent links the component back to this object, which Camera rendering uses to reach
 * sibling components. Destroy only removes the object from the global list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace UnityShim {

public class GameObject : UnityEngine.Object
{
    #region Private Fields
    private static List<GameObject> ms_gameObjects = new List<GameObject>();
    private int m_layer;
    private Hashtable m_components = new Hashtable();
    #endregion
    
    #region Public Interface
    public static List<GameObject> gameObjects
    {
        get { return ms_gameObjects; }    
    }
    public static GameObject Find(string objName)
    {
        return null;
    }
    public int layer
    {
        get { return m_layer; }
        set { m_layer = value; }
    }
    public ICollection components
    {
        get { return m_components.Values; }
    }
    public Component AddComponent(Component component)
    {
        Type t = component.GetType();
        // Hashtable.Add throws ArgumentException on a duplicate key, so adding a second component
        // of the same type fails before its gameObject is set.
        m_components.Add(t, component);
        component.gameObject = this;
        return component;
    }
    #endregion

    public GameObject()
    {
        ms_gameObjects.Add(this);
    }
    
    public void Destroy()
    {
        ms_gameObjects.Remove(this);
    }

    ~GameObject()
    {
        
    }
}

}
