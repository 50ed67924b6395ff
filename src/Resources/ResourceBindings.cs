using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Generic collection of resources as members of a binding
/// As C# 2.0 doesn't support covariant inheritance, then this doesn't extend Array<Resource>, which 
/// would require all derived bindings to also be inherited from the same resource list.
/// 
/// Instead, we use composition, with a resource List that contains all of the elements.  This contains
/// most of the boiler-plate members of the list, and derived types add type safety
/// This also means that each specific type of binding list has its own accessor - unfortunate; but prevents the
/// need for array cast boundscheck - a perfect example of the need for template style array access with no 
/// dynamic type permenance
/// </summary>
public class ResourceBindings : ResourceBinding, System.Collections.Generic.IEnumerable<Resource>
{
    #region Properties
    [XmlIgnore]
    public ResourceList resourceList
    {
        get { return m_resourceList; }

        set
        {
            if (value != m_resourceList)
            {
                m_resourceList = value;
            }
        }
    }

    /// <summary>
    /// Number of resources in this collection
    /// </summary>
    public int Count
    {
        get { return m_resourceList.Count; }
    }

    #endregion

    #region IEnumerable<Resource> Members
    System.Collections.Generic.IEnumerator<Resource> System.Collections.Generic.IEnumerable<Resource>.GetEnumerator()
    {
        return m_resourceList.GetEnumerator();
    }
    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return m_resourceList.GetEnumerator();
    }
    #endregion

    #region Array accessor
    /// <summary>
    /// Array-like accessor
    /// </summary>
    /// <param name="index">Array index</param>
    /// <returns>Resource at that index</returns>
    public Resource this[int index]
    {
        get { return m_resourceList[index]; }
    }

    /// <summary>
    /// Add a resource to the list. Strong typing is delegated to the derived class
    /// </summary>
    /// <param name="resource"></param>
    public void Add(Resource resource)
    {
        m_resourceList.Add(resource);

        // Yeah, yeah, yeah - single place would be better...
        TheResourceManager.instance.AddResource(resource);
    }
    #endregion

    #region Passthrough methods

    /// <summary>
    /// Iterate through each child object in the list and activate it
    /// </summary>
    public override void Activate()
    {
        // Every member has its own reference count, so a member listed twice is activated twice.
        foreach (Resource resource in m_resourceList)
        {
            resource.Activate();
        }
    }

    /// <summary>
    /// Iterate through each child object in the list and deactivate it
    /// </summary>
    public override void Deactivate()
    {
        // Assumes each member was activated earlier; an unactivated member makes Deactivate throw.
        foreach (Resource resource in m_resourceList)
        {
            resource.Deactivate();
        }
    }

    #endregion

    #region Members
    // Explicit list of resources contained
    protected ResourceList m_resourceList = new ResourceList();
    #endregion
} // ResourceBindings
