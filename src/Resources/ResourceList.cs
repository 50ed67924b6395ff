using System;
using System.Collections.Generic;

/// <summary>
/// Base class for all resource lists - derived classes can add more functionality, type restrictions or a fixed
/// length or size. This list represents an enumerated list of elements
/// </summary>
public class ResourceList : List<Resource>
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public ResourceList()
    {
    }

    /// <summary>
    /// Copy constructor
    /// </summary>
    /// <param name="copyFrom"></param>
    public ResourceList(IEnumerable< Resource > copyFrom)
    {
        AddRange(copyFrom);
    }

    /// <summary>
    /// Filter the resoruces by requested type
    /// </summary>
    public ResourceList Filter< TResource >()
        where TResource : Resource
    {
        ResourceList list = new ResourceList();
        {
            foreach (Resource item in this)
            {
                // Includes subclasses of TResource.
                if (item is TResource)
                {
                    list.Add(item);
                }
            }
        }

        return list;
    }

    public static ResourceList FilterByType(IEnumerable<Resource> collection, System.Type resourceType)
    {
        // Debug sanity check.  This slowly goes away 
        if (!(resourceType.IsSubclassOf(typeof(Resource)) || resourceType == typeof(Resource)))
        {
            throw new System.InvalidCastException("Type requested in FilterByType must be a resource");
        }

        List<Resource> list = new List<Resource>();
        foreach (Resource item in collection)
        {
            // Exact type or subclass; with interfaces excluded, this matches the effect of an is
            // check.
            if (item.GetType().IsSubclassOf(resourceType) || item.GetType() == resourceType)
            {
                list.Add(item);
            }
        }

        return new ResourceList(list);
    }

    /// <summary>
    /// Find a resource by name, ignoring case
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public Resource Find(string name)
    {
        return base.Find(delegate(Resource r)
        {
            // Case-insensitive match; returns the first match or null, and a resource with a null
            // name matches only a null search.
            return string.Compare(r.name, name, true) == 0;
        });
    }
}
