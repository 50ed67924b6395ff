using Sce.PlayStation.Core;

namespace UnityShim {
public static class Screen
{
    private static int m_width = 1280;
    private static int m_height = 720;
	private static int m_realWidth = 1280;
	private static int m_realHeight = 720;
	private static int m_clampWidth = 1280;
	private static int m_clampHeight = 720;
	private static Sce.PlayStation.Core.Vector3 ms_screenOffset = new Sce.PlayStation.Core.Vector3();
	private static Sce.PlayStation.Core.Vector3 ms_screenOffsetDevice = new Sce.PlayStation.Core.Vector3();
	
	/// <summary>
	/// Always 1280x720; the setters discard the value.
	/// </summary>
	public static int width { get { return m_width; } set {} }
	public static int height {get {return m_height;} set {} }
	public static int realWidth
	{
		get {return m_realWidth;}
		set { m_realWidth = value; }
	}
	public static int realHeight
	{
		get { return m_realHeight; }
		set { m_realHeight = value; }
	}
	public static int clampWidth
	{
		get {return m_clampWidth;}
		set { m_clampWidth = value; }
	}
	public static int clampHeight 
	{
		get { return m_clampHeight; }
		set { m_clampHeight = value; }
	}
	public static Sce.PlayStation.Core.Vector3 offset
	{
		get {return ms_screenOffset;}
		set { ms_screenOffset = value; }
	}
	public static Sce.PlayStation.Core.Vector3 offsetDevice
	{
		get {return ms_screenOffsetDevice;}
		set { ms_screenOffsetDevice = value; }
	}
	
	public static void CalculateOffset()
	{
		// Letterboxes to 16:9. For 960x544 (1.765): clampHeight is 540 and the difference 4 gives
		// offset.Y 4*1280/1920 = 2.67 and offsetDevice.Y = 2.
		float realAspect = ((float)realWidth / (float)realHeight);
		if ( realAspect < 16.0f / 9.0f ) // We're too tall
		{
			clampWidth = realWidth;
            
			clampHeight = (int)(realWidth / (16.0f / 9.0f)); // this is the height we should be
			
			// the y offset is the difference in height / 2
			int offset = realHeight - clampHeight;
			
			// Offset is in terms of physical width
			ms_screenOffset.Y = (offset * 1280.0f) / (2.0f * realWidth);
			// Each call writes only one axis. Exact 16:9 changes nothing, so earlier clamp and
			// offset values remain.
			ms_screenOffsetDevice.Y = offset / 2.0f;
		}
		else if ( realAspect > 16.0f / 9.0f ) // We're too wide
		{
			// For 1920x1000: clampWidth is 1777 and the difference 143 gives offset.X 51.48 and
			// offsetDevice.X 71.5.
			clampHeight = realHeight;
			clampWidth = (int)(( realHeight ) * ( 16.0f / 9.0f ));
			
			// the x offset is the difference in width / 2
			int offset = realWidth - clampWidth;
			
			// Offset is in terms of physical height
			ms_screenOffset.X = (offset * 720.0f) / (2.0f * realHeight);
			ms_screenOffsetDevice.X = offset / 2.0f;
		}
	}
}

}
