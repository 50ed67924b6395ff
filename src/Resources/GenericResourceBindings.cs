using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

//=============================================================================
// Enumerator used to enumerate the inner type of the generic list
// Is strongly typed and will only iterate over the specified class, not the base class as well
//=============================================================================
internal class GenericResourceBindingsEnumerator<TResource> : IEnumerator<TResource>
    where TResource : Resource, IGameXml
{
    #region Methods
    /// <summary>
    /// Capture and base and move to the next. Only match result if it's strongly typed correctly
    /// </summary>
    /// <param name="bindings">Resource bindings to enumerator</param>
    public GenericResourceBindingsEnumerator(GenericResourceBindings<TResource> bindings)
    {
        m_bindings = bindings;
        // Iterates over the live list, so changing the list during enumeration throws on the next
        // MoveNext.
        m_baseEnumerator = bindings.resourceList.GetEnumerator();
    }

    /// <summary>
    /// Empty dispose method
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Forward the reset to the base resourceiterator
    /// </summary>
    public void Reset()
    {
        m_baseEnumerator.Reset();
    }
    #endregion Methods
    #region Members
    private GenericResourceBindings<TResource> m_bindings;
    private IEnumerator m_baseEnumerator;
    #endregion Members
    #region IEnumerator<TResource> Members

    TResource IEnumerator<TResource>.Current
    {
        get { return m_baseEnumerator.Current as TResource; }
    }

    #endregion Members
    #region IEnumerator Members

    object IEnumerator.Current
    {
        get { return m_baseEnumerator.Current as TResource; }
    }

    /// <summary>
    /// Move to the next element
    /// </summary>
    /// <returns>True if there is another element in the collection</returns>
    public bool MoveNext()
    {
        bool ok = false;
        if (m_baseEnumerator.MoveNext())
        {
            // Skips entries that are not TResource, including nulls, so only typed entries are
            // yielded.
            ok = advance_to_next();
        }

        return ok;
    }

    /// <summary>
    /// Match the next type and advance to the next element, recursing as necessary untill a match is found or the array is
    /// exhausted
    /// </summary>
    private bool advance_to_next()
    {
        bool ok = true;
        // Stops on the first match or when the underlying list runs out.
        while (!(m_baseEnumerator.Current is TResource) && ok != false)
        {
            ok = m_baseEnumerator.MoveNext();
        }

        return ok;
    }
    #endregion
}


//=============================================================================
// Generic Resource collection - implements the IEnumerator interface to allow
// conversions through foreach.  Could implement a full IList, but that would
// require a fair bit of work and hide the underlying implementation of the 
// derived types - for the moment we define only the minimal example.
//=============================================================================
public class GenericResourceBindings<TResource> : ResourceBindings,
    System.Collections.IEnumerable,
    System.Collections.Generic.IEnumerable<TResource>,
    System.Xml.Serialization.IXmlSerializable,
    System.Collections.ICollection
    where TResource : Resource, IGameXml
{
    #region Members
    #endregion Members
    #region Properties
    /// <summary>
    /// Index accessor - typed version
    /// </summary>
    /// <param name="index">Index into underlying array</param>
    /// <returns></returns>
    public new TResource this[int index]
    {
        get
        {
            return base[index] as TResource;
        }
    }
    #endregion Properties
    #region Methods
    #region IEnumerable Members

    public System.Collections.Generic.IEnumerator<TResource> GetEnumerator()
    {
        return new GenericResourceBindingsEnumerator<TResource>(this);
    }
    #endregion IEnumerable Methods
    #region IXmlSerializable Members
    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
    {
        // No schema defined yet - uses explicit serialization
        return null;
    }

    void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
    {
        // The existing list is reused and cleared, so outside holders of resourceList see it
        // emptied.
        if (resourceList == null)
        {
            resourceList = new ResourceList();
        }
        else
        {
            resourceList.Clear();
        }

        // Must be read before ReadStartElement; once the reader advances, an empty element can no
        // longer be detected.
        bool wasEmpty = reader.IsEmptyElement;

        // Move to the element that we need, and advance a single stop
        reader.ReadStartElement();
        if (wasEmpty)
        {
            return;
        }

        int outerDepth = reader.Depth;
        // One child element is deserialized per pass until the closing tag of the collection.
        while (reader.NodeType != XmlNodeType.EndElement)
        {
            TResource resource = GameXmlReader.DeSerialize<TResource>(reader);

            // Null results are skipped but the loop still continues past them.
            if (resource != null)
            {
                resourceList.Add(resource);
                TheResourceManager.instance.AddResource(resource);
            }

            reader.MoveToContent();
        }

        reader.ReadEndElement();
    }

    void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
    {
        throw new System.NotImplementedException("GenericResourceBindings.WriteXml");
    }

    #endregion

    #region ICollection methods
    /// <summary>
    /// Simply copy the values over into the specific array type.
    /// </summary>
    /// <param name="array">Array to copy into</param>
    /// <param name="arrayIndex">First index to copy at</param>
    void System.Collections.ICollection.CopyTo(Array array, int arrayIndex)
    {
        if (Object.ReferenceEquals(array, null))
        {
            throw new ArgumentNullException("array", "Null array reference");
        }
        if (arrayIndex < 0)
        {
            // The parameter name reported is "index", not "arrayIndex".
            throw new ArgumentOutOfRangeException("Index is out of range", "index");
        }
        if (array.Rank > 1)
        {
            throw new ArgumentException("Array is multi-dimensional", "array");
        }

        TResource resource;
        // Only TResource entries are copied, so fewer than Count elements can be written.
        foreach (Resource r in resourceList)
        {
            resource = r as TResource;
            if (resource != null)
            {
                array.SetValue(resource, arrayIndex);
                arrayIndex++;
            }
        }
    }


    int System.Collections.ICollection.Count
    {
        // Counts every entry, including ones that are not TResource, so it can be larger than what
        // enumeration yields.
        get { return resourceList.Count; }
    }

    bool System.Collections.ICollection.IsSynchronized
    {
        get { return false; }
    }

    System.Object System.Collections.ICollection.SyncRoot
    {
        get { return m_resourceList; }
    }
    #endregion
    #endregion Methods
}
