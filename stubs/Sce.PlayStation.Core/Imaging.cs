// Stand-in for the PlayStation Mobile host runtime: the Sce.PlayStation.Core.Imaging part
// (ImageRect, ImageSize), plain data the renderer stand-in reports. No image code is here.
namespace Sce.PlayStation.Core.Imaging
{
	public struct ImageRect
	{
		public int X, Y, Width, Height;

		internal ImageRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
	}

	public struct ImageSize
	{
		public int Width, Height;

		internal ImageSize(int width, int height) { Width = width; Height = height; }
	}
}
