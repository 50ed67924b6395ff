#region Using Statements
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;
using UnityEngine;
#endregion

namespace UnityShim {
/// <summary>
/// Unity Application shim
/// </summary>
public static class Application
{
    #region Static Fields
    /// <summary>
    /// Relative to the working directory; the trailing slash lets a file name be appended directly.
    /// </summary>
    private static string m_dataPath = "./";
    private static int m_loadedLevel = 0;
    private static int m_levelCount = 0;
    public static readonly bool SHARP_SERIALIZE_BINARY = true;
    private static RuntimePlatform m_platform = RuntimePlatform.ZEmulator;
    #endregion
    #region Public Interface
	/// <summary>
	/// Gets or sets the data path
	/// </summary>
	/// <value>
	/// The data path.
	/// </value>
	public static string dataPath
	{	
		get { return m_dataPath; }
		set { m_dataPath = value; }
	}
    /// <summary>
    /// Gets the loaded level
    /// </summary>
    /// <value>
    /// The loaded level.
    /// </value>
    public static int loadedLevel
    {
        get { return m_loadedLevel; }
    }
	/// <summary>
	/// Gets the level count
	/// </summary>
	/// <value>
	/// The level count.
	/// </value>
	public static int levelCount
	{
		get { return m_levelCount; }
	}
	/// <summary>
	/// Gets the platform
	/// </summary>
	/// <value>
	/// The platform.
	/// </value>
	public static RuntimePlatform platform
	{
		// Read from Config on every access; ZEmulator is returned when no "platform" value has
		// been stored.
		get { return Config.instance.GetValue<RuntimePlatform>("platform", RuntimePlatform.ZEmulator); }
	}
    /// <summary>
    /// Loads the level no.
    /// </summary>
    /// <param name='levelNo'>
    /// Level no.
    /// </param>
    public static void LoadLevel(int levelNo)
    {
    }
    
    /// <summary>
    /// Configures the runtime platform.
    /// </summary>
    /// <param name='platform'>
    /// Platform.
    /// </param>
    public static void ConfigureRuntimePlatform(RuntimePlatform platform)
    {
        m_platform = platform;
        // Writes the "platform" key that the platform getter reads, so the choice is seen through
        // Config rather than m_platform.
        Config.instance.SetValue("platform", m_platform);
    }
    #endregion
}

}
