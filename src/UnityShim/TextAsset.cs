/*
 * A TextAsset whose bytes property always returns null.
 */
using Sce.PlayStation.Core.Graphics;

namespace UnityShim
{
	public class TextAsset
	{
		public byte[] bytes { get { return null; } }
	}
}
