/*
 * An empty class that holds no state; its constructor does nothing.
 */
namespace SoundEngine
{
	public class OpenALLock
	{
		public OpenALLock()
		{}
	}
}
