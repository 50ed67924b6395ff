/*
 * Singleton that maps lowercase type names to resource types, keeps a directory of named resources
 * per type, and tracks which resources are instantiated. Resource classes call RegisterResource
 * first. LoadResourceDirectory then parses ResourceDirectory.xml with a small state machine that
 * creates each listed resource by its registered type. Lookups lowercase names, so they ignore
 * case. The constructor also picks the game language from the system language.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using UnityShim;
using SceDebug = Sce.PlayStation.Core.Debug;
using SceEnv = Sce.PlayStation.Core.Environment;
using SceIo = Sce.PlayStation.Core.IO;


public class TheResourceManager
{
    private const string BEATSLIDER_ENVIRONMENT_VARIABLE = "BeatSlider";
    private const string BUILD_FOLDER = "ZEmulator";

    /// <summary>
    /// These values index the per-language arrays in StringTable, so their order must match the
    /// file's columns.
    /// </summary>
    public enum Language
    {
        EN,
        FR,
        IT,
        DE,
        ES
    }

    public static string exePath
    {
        get
        {
            // Each branch appends relative steps to the data path. For example, on OSXEditor a
            // data path D gives "D/../../", while WindowsEditor, OSXWebPlayer and PSP2 return D
            // unchanged.
            string path = Application.dataPath;

            switch (Application.platform)
            {
            case RuntimePlatform.OSXEditor:
                path += "/../../";
                goto case RuntimePlatform.WindowsEditor;
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsWebPlayer:
                path += "/../";
                goto case RuntimePlatform.WindowsEditor;
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.OSXWebPlayer:
            case RuntimePlatform.PSP2:
                return path;
            }
            // Any other platform throws.
            throw new Exception("Unsupported Platform");
        }
    }

    public static string buildPath
    {
        get
        {
            // Because the second part begins with a slash, Path.Combine returns it alone, so the
            // result is "/Application/build" whatever exePath is.
            return Path.Combine(exePath, "/Application/build");
        }
    }

    public static string platformBuildPath
    {
        get
        {
            return buildPath;
        }
    }

    public static string resourcesPath
    {
        get
        {
            // Only the Windows editor reads from a resources folder beside exePath; every other
            // platform uses buildPath.
            if (Application.platform == RuntimePlatform.WindowsEditor)
            {
                return Path.Combine(exePath, "resources");
            }
            return buildPath;
        }
    }

    /// <summary>
    /// Keys and values are the same object, so the dictionary works as a set of live instances.
    /// </summary>
    private Dictionary<Resource, Resource> m_instantiatedResources = new Dictionary<Resource, Resource>();

    public Language language
    {
        get { return m_language; }
        set { m_language = value; }
    }

    private TheResourceManager()
    {
        m_resourceTypes         = new Dictionary<string, Type>();
        m_resourceDirectory     = new Dictionary<Type, Dictionary<string, Resource>>();
        m_initialDirectory      = Directory.GetCurrentDirectory();

        Language lang = Language.EN;

        // System languages outside the listed locales, such as en-AU, fall back to English.
        switch (SceEnv.SystemParameters.Language)
        {
        case "en-US":
        case "en-GB":
            lang = Language.EN;
            break;

        case "fr-FR":
            lang = Language.FR;
            break;

        case "es-ES":
            lang = Language.ES;
            break;

        case "de-DE":
            lang = Language.DE;
            break;

        case "it-IT":
            lang = Language.IT;
            break;
        }

        m_language = lang;
    }

    static public TheResourceManager instance
    {
        get
        {
            // The lock is taken only while no instance exists; the second check stops two threads
            // that both passed the first from building two managers.
            if (ms_instance == null)
            {
                lock (typeof(TheResourceManager))
                {
                    if (ms_instance == null)
                    {
                        ms_instance = new TheResourceManager();
                    }
                } // lock
            }

            return ms_instance;
        }
    }

    public void Term()
    {
        // Iterates a copy so the loop is unaffected by removals from m_instantiatedResources while
        // resources are retired.
        List<Resource> copyResources = new List<Resource>(m_instantiatedResources.Keys);

        foreach (Resource resource in copyResources)
        {
            resource.ForceRetire();
        }
    }

    public void LoadResourceDirectory()
    {
        // Opening the file is outside the try, so a missing file throws to the caller. Parse
        // errors are only logged, leaving whatever was read so far in the directory.
        using (XmlReader reader = XmlReader.Create(Path.Combine(buildPath, "ResourceDirectory.xml")))
        {
            // Resets the parser so that a second load again starts by expecting the ResourcesList
            // root.
            m_xmlReadState = eXmlReadState.IDLE;

            try
            {
                read_resources_list(reader);
            }
            catch(Exception e)
            {
                UnityShim.Debug.LogError("Caught Exception loading resource directory: " + e.Message);
            }
        }
    }

    public Dictionary<string, Resource> GetAllRegisteredResourcesOfType(Type type)
    {
        // An unregistered type throws KeyNotFoundException.
        return m_resourceDirectory[type];
    }

    public void RegisterResource(Type resourceType)
    {
        // Registering the same type name again replaces the earlier entry.
        m_resourceTypes[resourceType.Name.ToLower()] = resourceType;
    }

    public Type GetTypeFromName(string typeName)
    {
        string loweredTypeName = typeName.ToLower();
        if (m_resourceTypes.ContainsKey(loweredTypeName))
            return m_resourceTypes[loweredTypeName];
        return null;
    }

    public bool ContainsResource(Type resourceType, string name)
    {
        return m_resourceDirectory[resourceType].ContainsKey(name.ToLower());
    }

    public Resource GetResource(Type resourceType, string name)
    {
        // Both checks only log; the final lookup still throws KeyNotFoundException when the type
        // or name is missing.
        if (!m_resourceDirectory.ContainsKey(resourceType))
        {
            UnityShim.Debug.LogError("Resource Directory does not know about type: " + resourceType.Name);
        }

        if (!m_resourceDirectory[resourceType].ContainsKey(name.ToLower()))
        {
            UnityShim.Debug.LogError("Resource Directory does not contain entry for : " + resourceType.Name + "::" + name);
        }

        return m_resourceDirectory[resourceType][name.ToLower()];
    }

    public void AddResource(Resource resource)
    {
        // Walks from the concrete type up through its bases while they are Resource or derive from
        // it. A FontResource, for example, is stored under FontResource, FileResource and each
        // further base up to Resource. A later resource with the same name replaces the earlier
        // one under each type.
        for(Type resourceType = resource.GetType(); resourceType.IsSubclassOf(typeof(Resource)) || resourceType == typeof(Resource); resourceType = resourceType.BaseType)
        {
            if (!m_resourceDirectory.ContainsKey(resourceType))
            {
                m_resourceDirectory[resourceType] = new Dictionary<string, Resource>();
            }

            m_resourceDirectory[resourceType][resource.name.ToLower()] = resource;
        }
    }

    internal void AddInstantiatedResource(Resource resource)
    {
        // Adding the same resource twice throws, because Dictionary.Add rejects duplicate keys.
        m_instantiatedResources.Add(resource, resource);
    }

    internal void RemoveInstantiatedResource(Resource resource)
    {
        m_instantiatedResources.Remove(resource);
    }

    private class ResourceAlphaSorter : IComparer<Resource>
    {
        int IComparer<Resource>.Compare(Resource first, Resource second)
        {
            return first.systemName.CompareTo(second.systemName);
        }
    }

    private static ResourceAlphaSorter ms_resourceAlphaSorter = new ResourceAlphaSorter();

    public void DumpInstantiatedResources()
    {
        Debug.Log("======== BEGIN INSTANTIATED RESOURCE DUMP ========");

        List<Resource> copyResources = new List<Resource>(m_instantiatedResources.Keys);
        // Resources flagged m_persistant are left out; only the rest are listed.
        copyResources.RemoveAll((Resource obj) => { return obj.m_persistant; });

        if (copyResources.Count > 0)
        {
            // With a debugger attached, any remaining non-persistent resource halts execution
            // before the listing.
            if (System.Diagnostics.Debugger.IsAttached)
                System.Diagnostics.Debugger.Break();

            copyResources.Sort(ms_resourceAlphaSorter);

            foreach (Resource resource in copyResources)
            {
                Debug.Log("Instantiated: " + resource.systemName);
            }
        }

        Debug.Log("======== END INSTANTIATED RESOURCE DUMP ========");
    }

    class MemoryStat
    {
        public int managed;
        public int resource;
    }

    public void DumpInstantiatedMemory()
    {
        List<Resource> copyResources = new List<Resource>(m_instantiatedResources.Keys);
        Dictionary<Type, MemoryStat> memoryStats = new Dictionary<Type, MemoryStat>();

        foreach (Resource resource in copyResources)
        {
            if (!memoryStats.ContainsKey(resource.GetType()))
            {
                memoryStats[resource.GetType()] = new MemoryStat();
            }

            // Sizes are summed per concrete type; a FontResource adds nothing to its base types'
            // totals.
            memoryStats[resource.GetType()].managed  += resource.m_managedSize;
            memoryStats[resource.GetType()].resource += resource.m_resourceSize;
        }

        Debug.Log("========== Memory Dump ===========");

        foreach (Type type in memoryStats.Keys)
        {
            // n0 formats with group separators and no decimals, e.g. 1234567 prints as 1,234,567
            // in an English culture.
            Debug.Log(string.Format("Memory: {0}: managed({1:n0}), resource({2:n0})", type.ToString(), memoryStats[type].managed, memoryStats[type].resource));
        }
    }

#region Private Metadata
    private Language     m_language;
    private Dictionary<string, Type> m_resourceTypes;
    private Dictionary<Type, Dictionary<string, Resource>> m_resourceDirectory;
    static private TheResourceManager ms_instance   = null;

    private string      m_initialDirectory;
#endregion

#region XML Parsing
    /// <summary>
    /// IDLE expects the root and TYPE expects a registered type name. RESOURCE accepts Resource
    /// elements for the current type, or another type name that switches the type.
    /// </summary>
    private enum eXmlReadState
    {
        IDLE,
        TYPE,
        RESOURCE
    }

    private eXmlReadState   m_xmlReadState;
    private Type            m_xmlReadType;

    private void read_resources_list(XmlReader reader)
    {
        // Starts at the root element; each node is handled before Read moves on, and the loop ends
        // when Read reports the end of the document.
        reader.MoveToContent();
        while (true)
        {
            switch (reader.NodeType)
            {
            case XmlNodeType.Element:
                handle_xml_element(reader, reader.Name);
                break;

            case XmlNodeType.Text:
                // Text nodes reaching this loop throw, which LoadResourceDirectory catches and
                // logs, ending the load.
                throw new System.Exception("Unexpected XML Text section");
            }

            if (!reader.Read())
                break;
        }
    }

    private void handle_xml_element(XmlReader reader, string name)
    {
        switch (m_xmlReadState)
        {
        case eXmlReadState.IDLE:
            {
                if (name == "ResourcesList")
                {
                    m_xmlReadState = eXmlReadState.TYPE;
                }
                else
                {
                    // A root other than ResourcesList ends the load.
                    throw new Exception("Expected a ResourcesList tag");
                }
            }
            break;

        case eXmlReadState.TYPE:
            xml_handle_type(reader, name);
            break;

        case eXmlReadState.RESOURCE:
            // Names compare case-insensitively here, so "resource" also creates a resource.
            if (string.Compare(name, "Resource", true) == 0)
            {
                xml_create_resource(reader, name);
            }
            else
            {
                xml_handle_type(reader, name);
            }
            break;
        }
    }

    private void xml_handle_type(XmlReader reader, string name)
    {
        // An unregistered name throws KeyNotFoundException, ending the load.
        m_xmlReadType = m_resourceTypes[name.ToLower()];

        m_xmlReadState = eXmlReadState.RESOURCE;

        // An existing directory for the type is kept, so resources added earlier stay.
        if(!m_resourceDirectory.ContainsKey(m_xmlReadType))
            m_resourceDirectory.Add(m_xmlReadType, new Dictionary<string, Resource>());

        return;
    }

    private void xml_create_resource(XmlReader reader, string name)
    {
        // The registered type needs a public parameterless constructor; the new resource reads its
        // own fields from the current element.
        Resource newResource = Activator.CreateInstance(m_xmlReadType) as Resource;
        newResource.ReadXml(reader);

        // A name already listed under this type throws from Add, ending the load.
        m_resourceDirectory[m_xmlReadType].Add(newResource.name.ToLower(), newResource);
    }
#endregion
}
