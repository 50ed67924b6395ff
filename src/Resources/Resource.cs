using UnityShim;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Debug = UnityShim.Debug;

//=============================================================================
// Resource
//=============================================================================
public class Resource : IGameXml
{
    #region Members

    // Mutable Data
    private string m_name = null;
    /// <summary>
    /// Holds whatever Instantiate produced; Retire disposes it if it is IDisposable and then clears
    /// it.
    /// </summary>
    private object m_instantiated_object = null;
    /// <summary>
    /// Reference count of Activate calls not yet matched by Deactivate; the resource is loaded
    /// exactly while this is above zero.
    /// </summary>
    private int m_instantiatedCount = 0;
    internal bool m_persistant = false;

    // Resource stats from memory monitor
    internal int m_managedSize = 0;
    internal int m_resourceSize = 0;

    #endregion Members

    #region Properties

    /// <summary>
    /// accessor property
    /// </summary>
    public string name
    {
        get
        { 
            return m_name;
        }
        set
        {
            m_name = value;
        }
    }

    /// <summary>
    /// Unique ID for the resource - Uses the standard naming convention of Type+Colon+2Colon+name
    /// E.g. MaterialResource::arena_full
    /// </summary>
    public string systemName
    {
        get
        {
            // Example: a MaterialResource named arena_full gives "MaterialResource::arena_full".
            return this.GetType().Name + "::" + name;
        }
    }

    /// <summary>
    /// accessor property
    /// </summary>
    public virtual string fullFileName
    {
        get
        {
            throw new System.NotImplementedException("Unable to get fileName of non file resource " + this.GetType().Name);
        }
    }

    /// <summary>
    /// If this derived type has a fileSpec, then return the override. We always return the base/platform version of
    /// the file as this scheme is only available during resource build
    /// </summary>
    public virtual string buildFullFileName
    {
        get
        {
            throw new System.NotImplementedException("Unable to get fileName of non file resource " + this.GetType().Name);
        }
    }

    /// <summary>
    /// The path to the intermediate files of the specific resource
    /// </summary>
    public string intermediatePrefix
    {
        get
        {
            string prefix = Path.Combine(this.GetType().Name, name);
            prefix += '\\';
            prefix = prefix.Replace('/', '\\');
            return prefix.ToLower();
        }
    }

    /// <summary>
    /// The instantiated object
    /// </summary>
    protected object instantiated_object
    {
        get { return m_instantiated_object; }
        set { m_instantiated_object = value; }
    }

    /// <summary>
    /// Test if the resource is loaded and instantiated
    /// </summary>
    public bool instantiated
    {
        get { return m_instantiatedCount != 0; }
    }

    /// <summary>
    /// How many people are using this resource?
    /// </summary>
    public int instantiatedCount
    {
        get { return m_instantiatedCount; }
        
    }

    [System.Xml.Serialization.XmlIgnore]
    public bool persistant
    {
        set
        {
            m_persistant = value;
        }
    }
    #endregion Properties
    #region Memory Methods
    /// <summary>
    /// Set the managed size. This method is conditionally compilied, so will not be called in release builds
    /// </summary>
    /// <param name="size">Size of the managed memory in bytes</param>
    [Conditional("DEBUG")]
    protected void setManagedSize(int size)
    {
        m_managedSize = size;
    }

    /// <summary>
    /// Set the resource size. This method is conditionally compilied, so will not be called in release builds
    /// </summary>
    /// <param name="size">Size of the unmanaged memory in bytes</param>
    [Conditional("DEBUG")]
    protected void setResourceSize(int size)
    {
        m_resourceSize = size;
    }
    #endregion

    #region Construction
    /// <summary>
    /// Default constructor
    /// </summary>
    public Resource()
    {

    }

    /// <summary>
    /// Named constructor
    /// </summary>
    /// <param name="resourceName">Name</param>
    public Resource( string resourceName )
    {
        m_name = resourceName;
    }
    #endregion Construction

    #region Virtual Methods
    protected virtual string GetExtension()
    {
        return "";
    }

    /// <summary>
    /// Read from the System.Xml.Serialization code
    /// </summary>
    /// <param name="reader"></param>
    public virtual void ReadXml( XmlReader reader )
    {
        reader.MoveToAttribute("name");
        m_name = reader.ReadContentAsString();
    }

    /// <summary>
    /// Instantiate the resource from the derived file location
    /// </summary>
    protected virtual void Instantiate()
    {
        // Derived overrides set instantiated_object first and call this last, so the manager only
        // ever records a resource that has finished loading.
        TheResourceManager.instance.AddInstantiatedResource(this);
    }

    /// <summary>
    /// Retire the resource 
    /// </summary>
    protected virtual void Retire()
    {
        m_managedSize = 0;
        m_resourceSize = 0;

        // Only IDisposable objects are disposed; strings and byte arrays are simply dropped.
        if (m_instantiated_object != null)
        {
            IDisposable disposable = m_instantiated_object as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
            }
            m_instantiated_object = null;
        }

        TheResourceManager.instance.RemoveInstantiatedResource(this);
    }

    internal void ForceRetire()
    {
        // Zeroes the count without calling Deactivate, so OnDeactivate never runs and contained
        // resources and bindings keep their own counts.
        m_instantiatedCount = 0;
        Retire();
    }

    /// <summary>
    /// Increment the number of times this resource is activated
    /// </summary>
    public void Activate()
    {
        // Dependencies are activated before Instantiate, so they are loaded by the time this
        // resource loads itself.
        if (m_instantiatedCount == 0)
        {
            Debug.Log("Activating: " + this.GetType().Name + ":" + name);
            ForEachResourceBinding( binding => { binding.Activate(); } );
            ForEachContainedResource( child => { child.Activate(); } );
            Instantiate();
        }

        // Runs on every activation, not only the first, and before the count is raised.
        OnActivate();

        m_instantiatedCount++;
    }

    /// <summary>
    /// Called when an activation has happened and only after any other possible IO has completed
    /// </summary>
    protected virtual void OnActivate()
    {
    }

    /// <summary>
    /// Decrement the number of times this resource is used. If it's zero, then free it.
    /// </summary>
    public void Deactivate()
    {
        // Deactivating more times than activating throws rather than letting the count go
        // negative.
        if (m_instantiatedCount <= 0)
        {
            throw new System.InvalidOperationException("Attempt to deactivate resource " + name + " which is not instantiated");
        }

        m_instantiatedCount--;

        OnDeactivate();

        if (m_instantiatedCount == 0)
        {
            Debug.Log("DeActivating: " + this.GetType().Name + ":" + name);
            // Teardown mirrors activation in reverse: this resource is retired first, then its
            // children, then its bindings.
            Retire();
            ForEachContainedResource( child => { child.Deactivate(); } );
            ForEachResourceBinding( binding => { binding.Deactivate(); } );
        }
    }

    /// <summary>
    /// Called when an deactivation has happened and only after any other possible stuff
    /// </summary>
    protected virtual void OnDeactivate()
    {
    }

    /// <summary>
    /// Iterate through any bindings that this objet contains - add one for each type
    /// </summary>
    /// <param name="action"></param>
    public virtual void ForEachResourceBinding( BindingAction action )
    {
    }

    /// <summary>
    /// Iterate through any containe resources this contains
    /// </summary>
    /// <param name="action"></param>
    public virtual void ForEachContainedResource( ResourceAction action )
    {
    }

    /// <summary>
    /// Perform the equivalent of a deep iteration over all resource elements
    /// </summary>
    public virtual void ForAllContainedResources( ResourceAction action )
    {
        // Progratem to the caller
        action( this );

        // We need to resolve any resource bindings that we have
        ForEachResourceBinding( binding =>
        {
            // A collection binding has no single resource of its own, so each of its members is
            // walked separately and null entries are skipped.
            if (binding is ResourceBindings)
            {
                ResourceBindings bindings = (ResourceBindings)binding;

                foreach (Resource resource in bindings)
                {
                    if (resource != null)
                    {
                        resource.ForAllContainedResources(action);
                    }
                }
            }
            else
            {
                if (binding.resource != null)
                {
                    binding.resource.ForAllContainedResources(action);
                }
            }
        });

        // Iterate by inheritance
        ForEachContainedResource( (resource) => resource.ForAllContainedResources(action) );
    }

    /// <summary>
    /// Get both the file prefix and filename with all \ replaced by /
    /// </summary>
    private string make_file_name()
    {
        string fullFileName = "file://" + buildFullFileName;
        fullFileName = fullFileName.Replace("\\", "/");

        System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>(fullFileName.Split('/'));

        // Remove any '..' values
        for (int i = list.Count, f = 0; f < i; f++)
        {
            if (list[f] == "..")
            {
                list.RemoveAt(f);
                // A ".." at index 0 would make this RemoveAt(-1) throw; with the "file:" prefix
                // present, the first segment is never "..".
                list.RemoveAt(f - 1);
                i -= 2;
                f -= 2;
            }
        }

        fullFileName = string.Join("/", list.ToArray());

        return fullFileName;
    }

    #endregion
    #region IGameXml Members

    public virtual void ReadXML(GameXmlReader reader)
    {
        name = reader.ParseString("name");
    }

    public delegate void BindingAction(ResourceBinding binding);
    public delegate void ResourceAction(Resource resource);

    #endregion


}
