using UnityShim;
using System.Diagnostics;
using System.IO;
using Debugger = System.Diagnostics.Debugger;

/// <summary>
/// Text file-based resource
/// </summary>
public class TextResource : FileResource, IGameXml
{
    #region Columns
    #endregion

	#region Methods
    #region Construction
    /// <summary>
    /// Default construction
    /// </summary>
    public TextResource()
    {
    }

    /// <summary>
    /// Named construction
    /// </summary>
    /// <param name="resourceName">Resource name</param>
    public TextResource(string resourceName)
        :base(resourceName)
    {
    }
    #endregion

    public string text
    {
        get
        {
            // Null until the resource has been activated.
            return this.instantiated_object as string;
        }
    }

    #region Resource
    protected override void Instantiate()
    {
        // Reads the entire file into memory at once; a missing file throws before the resource is
        // recorded as instantiated.
        string text = File.ReadAllText(this.buildFullFileName);
        instantiated_object = text;

        base.Instantiate();
    }
    #endregion

	/// <summary>
	/// This is called by the resource manager to check in with the resource system
	/// </summary>
	public static void Register()
	{
		// Makes TextResource a type the manager can create.
		TheResourceManager.instance.RegisterResource(typeof(TextResource));
	}

	#endregion

    #region IGameXml

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
    }

    #endregion
}
