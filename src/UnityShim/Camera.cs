/*
 * Keeps a static registry of cameras holding Unity-style settings and drives each frame.
 * BeginRender sets the full-window viewport and clears it. RenderScene walks the cameras by
 * ascending depth and calls OnPreRender, then OnPostRender, on the components of each camera's
 * game object. EndRender flips the display and advances the performance, font and debug frame
 * state. The first camera constructed becomes Camera.main.
 */
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Environment;
using System.Reflection;

namespace UnityShim {
public class Camera : Component
{
    #region Private Fields
    private static List<Camera> ms_cameras = new List<Camera>();
    private static Camera ms_main;

    private float m_aspect = 1.0f;
    private int m_depth;
    /// <summary>
    /// All 31 low bits are set (int.MaxValue), so layers 0 to 30 are all included by default.
    /// </summary>
    private int m_cullingMask = 2147483647;
    private Color m_backgroundColour;
    private RenderTexture m_targetTexture;
    private CameraClearFlags m_clearFlags;
    private float m_fieldOfView = 90.0f;
    private float m_nearClipPlane = 0.01f;
    private float m_farClipPlane = 1000.0f;
    #endregion
    
    #region Public Interface
    public static Camera main
    {
        get { return ms_main; }
    }
    public int depth
    {
        get { return m_depth; }
        set { m_depth = value; }
    }
    public float aspect
    {
        get { return m_aspect; }
        set { m_aspect = value; }
    }
    public int cullingMask
    {
        get { return m_cullingMask; }
        set { m_cullingMask = value; }
    }
    public Color backgroundColor
    {
        get { return m_backgroundColour; }
        set { m_backgroundColour = value; }
    }
    public RenderTexture targetTexture
    {
        get { return m_targetTexture; }
        set { m_targetTexture = value; }
    }
    public CameraClearFlags clearFlags
    {
        get { return m_clearFlags; }
        set { m_clearFlags = value; }
    }
    public float fieldOfView
    {
        get { return m_fieldOfView; }
        set { m_fieldOfView = value; }
    }
    public float nearClipPlane
    {
        get { return m_nearClipPlane; }
        set { m_nearClipPlane = value; }
    }
    public float farClipPlane
    {
        get { return m_farClipPlane; }
        set { m_farClipPlane = value; }
    }
    #endregion
    
    public Camera()
    {
        // Only the first camera built becomes main; later cameras are only added to the list.
        if (ms_main == null)
        {
            ms_main = this;
        }
        
        ms_cameras.Add(this);
    }
    
    ~Camera()
    {
        
    }
    
    /// <summary>
    /// Removes the camera from rendering but leaves ms_main as it is, even when this camera is
    /// main.
    /// </summary>
    public void Destroy()
    {
        ms_cameras.Remove(this);
    }
    
    public static void BeginRender()
    {
        Performance.instance.BeginRender();
        
        // The viewport covers the real device pixels rather than the 1280x720 logical size;
        // scissor is disabled so the clear to transparent black and depth 1.0 reaches the whole
        // target.
        GraphicsSystem.context.SetViewport(0,0, Screen.realWidth, Screen.realHeight);
        GraphicsSystem.context.SetClearColor(0.0f, 0.0f, 0.0f, 0.0f);
        GraphicsSystem.context.SetClearDepth(1.0f);
        GraphicsSystem.context.SetColorMask(ColorMask.Rgba);
        GraphicsSystem.context.Enable(EnableMode.ScissorTest, false);
        GraphicsSystem.context.Clear();
    }
    
    public static void EndRender()
    {
        // Presents the frame first, then ends render timing and starts the next frame for
        // performance stats, font rendering and debug drawing.
        GraphicsSystem.Instance.Flip();
        Performance.instance.EndRender();
        Performance.instance.BeginFrame();
        FontRenderer.instance.EndFrame();
        Debug.EndFrame();
    }
	
	public static void RenderScene()
	{
		// Sorted on every call so lower-depth cameras run first; List.Sort is not stable, so
		// cameras with equal depth may run in either order.
		ms_cameras.Sort(new CameraComparer());
		
		foreach (Camera c in ms_cameras)
		{
            // Callbacks are found by reflection for each component on every frame, and components
            // without the method are skipped. Every OnPreRender on an object finishes before any
            // OnPostRender, and components come from a Hashtable, so their order is unspecified.
            GameObject go = c.gameObject;
            foreach (Component com in go.components)
            {
                MethodInfo method = com.GetType().GetMethod("OnPreRender", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod);
                if (method != null)
                {
                    method.Invoke(com, null);
                }
            }
			foreach (Component com in go.components)
            {
                MethodInfo method = com.GetType().GetMethod("OnPostRender", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod);
                if (method != null)
                {
                    method.Invoke(com, null);
                }
            }
		}
	}
    
    private class CameraComparer : IComparer<Camera>
    {
        int IComparer<Camera>.Compare(Camera first, Camera second)
        {
            // The difference orders cameras: depths -1 and 2 give -3, so the -1 camera sorts
            // first.
            return first.depth - second.depth;
        }
    }
}

}
