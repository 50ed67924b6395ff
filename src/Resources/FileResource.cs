using System;
using System.IO;
using System.Xml;

//=============================================================================
// FileResource
// Non specific resource - derived classes define type specific implementation of mutable data which
// is loaded and instantiated/retired
//=============================================================================
public abstract class FileResource : Resource, IGameXml
{
    #region Members
    #endregion

    #region Construction

    /// <summary>
    /// Default constructor
    /// </summary>
    public FileResource()
    {

    }

    /// <summary>
    /// Named constructor
    /// </summary>
    /// <param name="resourceName">Resource's system name</param>
    public FileResource( string resourceName )
        : base(resourceName)
    {
    }

    #endregion

    #region Properties
    // all resoure reources can be localised - but some are actually not going to be.
    // E.g. shader resources.  We should have a partial class Localized... to fix this
    private bool m_localised = false;
    private string[] m_localisedFilenames;
    public bool localised
    {
        get
        {
            return m_localised;
        }
        set
        {
            m_localised = value;
            if(m_localisedFilenames == null)
            {
                // Holds one slot for each TheResourceManager.Language value and is allocated only
                // the first time localised is set.
                m_localisedFilenames = new System.String[System.Enum.GetValues(typeof(TheResourceManager.Language)).Length];
            }
        }
    }


    /// <summary>
    /// accessor property
    /// </summary>
    private string m_fileName = null;
    public string fileName
    {
        get
        {
            if (localised)
            {
                string withoutExtension = Path.GetFileNameWithoutExtension(m_fileName);
                string extension = Path.GetExtension(m_fileName);
                // Example: for "intro.txt" with language English this gives "intro.english.txt".
                // Any directory in m_fileName is dropped.
                return withoutExtension + "." + TheResourceManager.instance.language.ToString().ToLower() + extension;
            }
            else
            {
                return m_fileName;
            }
        }
        set
        {
            m_fileName = value;
        }
    }

    /// <summary>
    /// accessor property
    /// </summary>
    private string m_path = string.Empty;
    public string path
    {
        get
        {
            return m_path;
        }
    }

    /// <summary>
    /// Author path to the input file. Base resource is binding directory
    /// </summary>
    public string outputFolder
    {
        get
        {
            return m_path;
        }
        set
        {
            m_path = value;
        }
    }

    public string sourceFolder
    {
        get
        {
            // Always empty; the setter ignores its value, so reading the sourceFolder XML entry
            // has no effect.
            return string.Empty;
        }
        set
        {
            //  nothing to set
        }
    }

    public bool isResourceFolder
    {
        get
        {
            // Always false; the setter ignores its value.
            return false;
        }
        set
        {
            //  nothing to set
        }
    }


    /// <summary>
    /// Override for getting the path prefix and filename
    /// </summary>
    public override string fullFileName
    {
        get
        {
            // Backslashes become forward slashes, so the result is the same on every host.
            return Path.Combine( path, fileName).Replace( "\\", "/");
        }
    }

    /// <summary>
    /// Override for getting the path prefix and filename
    /// </summary>
    public override string buildFullFileName
    {
        get
        {
            // Always resolved under platformBuildPath; the Instantiate overrides load from this
            // path.
            return Path.Combine(TheResourceManager.platformBuildPath, fullFileName).Replace("\\", "/");
        }
    }

    #endregion Properties

    #region Methods

    #region XML and IGameXML methods
    /// <summary>
    /// Read from the System.Xml.Serialization code
    /// </summary>
    /// <param name="reader"></param>
    public override void ReadXml( XmlReader reader )
    {
        base.ReadXml(reader);

        reader.MoveToAttribute("localised");
        // Writes the field directly rather than through the localised setter, so
        // m_localisedFilenames is not allocated here.
        m_localised = Convert.ToBoolean(reader.ReadContentAsString());
        reader.MoveToAttribute("file");
        m_fileName = reader.ReadContentAsString();
        reader.MoveToAttribute("path");
        m_path = reader.ReadContentAsString();
    }

    /// <summary>
    /// Read the resource from an xml reader
    /// </summary>
    /// <param name="reader">Reader to get data from</param>
    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);

        // Goes through the setter, so the per-language filename array is allocated here.
        localised = reader.ParseBoolean("localised");
        sourceFolder = reader.ParseString("sourceFolder");
        outputFolder = reader.ParseString("outputFolder");
        fileName = reader.ParseString("fileName");
        isResourceFolder = reader.ParseBoolean("isResourceFolder");
    }
    #endregion XML and IGameXML
    #endregion
}
