using System.IO;

/// <summary>
/// Maps an app path such as "/Build/Shaders/x.png" to where the host mounts the app's files.
/// </summary>
public class TheFileSystem
{
	public static readonly TheFileSystem instance = new TheFileSystem();

	public string BuildPath(string path)
	{
		return Path.Combine("/Application", path.TrimStart('/'));
	}
}
