using UnityShim;

/// <summary>
/// Resource that defines a material that a renderer can use / It
/// currently is just a file resource with no meta-data, but could be extended
/// to include more complex uses
/// </summary>
public class MaterialResource : FileResource
{

	#region Construction

	/// <summary>
	/// Empty construction
	/// </summary>
	public MaterialResource()
	{
	}

	/// <summary>
	/// Named contstruction
	/// </summary>
	/// <param name="resourceName">Name</param>
	public MaterialResource( string resourceName )
		: base( resourceName )
	{
	}
	#endregion

	#region Methods
	/// <summary>
	/// This is called by the resource manager to check in with the resource system
	/// </summary>
	public static void Register()
	{
		// Makes MaterialResource a type the manager can create; no Instantiate override exists, so
		// activation only registers it with the manager.
		TheResourceManager.instance.RegisterResource(typeof(MaterialResource));
	}
	#endregion
}
