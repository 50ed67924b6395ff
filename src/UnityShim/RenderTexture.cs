/*
 * Builds a render target on Texture2D. Create allocates a renderable platform texture, a separate
 * depth buffer, and a frame buffer whose colour target is that texture. Size, depth, format and
 * mipmap choice must be set before Create reads them. The static active property records the
 * current target and forwards it to the graphics system.
 */
using System;

using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;


namespace UnityShim
{
  public class RenderTexture : Texture2D
  {
    DepthBuffer     m_depthBuffer;
    FrameBuffer     m_frameBuffer;
    int             m_depth = 16;
    PixelFormat     m_format = PixelFormat.Rgba;
    
    bool            m_isPowerOfTwo;
    bool            m_useMipMap;
    bool            m_isCubemap;

    internal DepthBuffer depthBuffer { get { return m_depthBuffer; }}

    public int  depth { get { return m_depth; }}
    
    public FrameBuffer  frameBuffer { get { return m_frameBuffer; }}

    public PixelFormat pixelFormat { get { return m_format; } set { m_format = value; }}
    public bool isCubemap { get { return m_isCubemap; } set { m_isCubemap = value; }}
    
    public bool isPowerOfTwo { get { return m_isPowerOfTwo; } set { m_isPowerOfTwo = value; } }
    public bool useMipMap { get { return m_useMipMap; } set { m_useMipMap = value; } }
    
    static RenderTexture s_active;
    public static RenderTexture active {
      get { return s_active; } 
      set {
        s_active = value;
        GraphicsSystem.Instance.SetColorRenderTarget(s_active);
      }
    }

    /// <summary>
    /// Any depth is accepted here, but Create succeeds only for 16 and 24.
    /// </summary>
    public RenderTexture( int width, int height, int depth ) : base() {
        this.width = width;
        this.height = height;
        m_depth = depth;
    }

    public void     Create()
    {
        // Assigning sceTexture disposes any platform texture held before and applies the current
        // filter.
        sceTexture = new Sce.PlayStation.Core.Graphics.Texture2D( width, height, useMipMap, pixelFormat, PixelBufferOption.Renderable );
        
        switch ( depth ) {
        case 16:
            m_depthBuffer = new DepthBuffer( width, height, PixelFormat.Depth16 );
            break;
        case 24:
            m_depthBuffer = new DepthBuffer( width, height, PixelFormat.Depth24 );
            break;
        default:
            throw new InvalidOperationException( "Attempting to create a render texture, with invalid depth format" );
        }
        
        m_frameBuffer = new FrameBuffer();
        
        m_frameBuffer.SetColorTarget( sceTexture, 0 );
        // The depth buffer is not attached to the frame buffer here; it is only exposed through
        // depthBuffer.
        m_frameBuffer.SetDepthTarget( null );
    }

    /// <summary>
    /// The frame and depth buffers are released only on explicit disposal. The base call then
    /// releases the texture and marks the object disposed.
    /// </summary>
    protected override void Dispose( bool disposing )
	{
		if (!isDisposed) 
		{
			if (disposing) 
			{
				if (m_frameBuffer != null)
				{
					m_frameBuffer.Dispose();
					m_frameBuffer = null;
				}
				if (m_depthBuffer != null)
				{
					m_depthBuffer.Dispose();
					m_depthBuffer = null;
				}
			}
		}

		base.Dispose(disposing);
	}

    /// <summary>
    /// Frees only the depth buffer; the colour target and frame buffer stay usable.
    /// </summary>
    public void     DisposeDepth()
    {
        if ( m_depthBuffer != null ) {
            m_depthBuffer.Dispose();
            m_depthBuffer = null;
        }
    }    
  }
}
