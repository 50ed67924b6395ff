using UnityShim;

/// <summary>
/// Logs instead of throwing, so a failed assertion never stops execution; callers must not rely on
/// it to guard later code.
/// </summary>
internal class Errors
{
	public static void Assert(bool condition)
	{
		if (condition == false)
		{
			Debug.LogError("Assertion fired");
		}
	}
	public static void Assert(bool condition, string message)
	{
		if (condition == false)
		{
			Debug.LogError("Assertion fired: " + message);
		}
	}
	
}
