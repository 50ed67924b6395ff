using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using System;

namespace UnityShim
{
    public class GraphicsSystem
    {
        internal const DepthFuncMode DEFAULT_DEPTH_MODE = DepthFuncMode.LEqual;
        public const float DEFAULT_DEPTH_CLEAR = 1.0f;

        private GraphicsContext m_graphics;
        private RenderTexture m_renderTexture;
        private FrameBuffer m_defaultFrameBuffer;
        private static GraphicsSystem s_instance;

        public RenderTexture renderTexture { get { return m_renderTexture; } }
        public RenderTexture displayTexture { get { return m_renderTexture; } }

        private GraphicsSystem()
        {
            // Create a PlayStation(R)Mobile graphics context
            m_graphics = new GraphicsContext();

            // Create a bunch of convenience structs
            FrameBuffer backBuffer = m_graphics.Screen;
            // These are the dimensions of the default context's back buffer, measured before any
            // recreation below.
            int width = backBuffer.Width; int height = backBuffer.Height;

            Debug.Log(String.Format("Graphics Context default dimensions ({0}, {1})", width, height));

            // The unspoken rule of the PlayStation(R)Mobile SDK is the first element is the width, it thinks of the display in portrait. We do not.
            if (height > width)
            {
                // The portrait context is released before a landscape one is created, because only
                // one context is kept.
                m_graphics.Dispose();
                
                // PSM API doesn't have a set landscape mode, therefore we examine the list of display sizes and pick the landscape sizing
                // the big note is this reverses the GL matrices so glFrontFace must be reversed.
                pick_best_screen_size(out width, out height);

                // Run the initial configuration again passing in our screen sizes
                m_graphics = new GraphicsContext(width, height, PixelFormat.Rgba, PixelFormat.Depth16, MultiSampleMode.None);
            }
            else
            {
                Debug.Log(String.Format("Graphics Context USING default dimensions ({0}, {1})", width, height));
            }

            // Read from the context in use, which may be the landscape one recreated above.
            Screen.realWidth = m_graphics.Screen.Width;
            Screen.realHeight = m_graphics.Screen.Height;
            // The offset and matrices depend on the real sizes, so they must be set after those
            // and before any drawing.
            Screen.CalculateOffset();

            // Ensure the PlayStation(R)Mobile SDK shims matches the dimensions - some internal
            // uniform/parameter blocks are bound based on these values
            GL.UpdateMatrices();

            // Ok default configuration is to never set the record buffer.
            // Note - This class supports switching the record buffer, so some of my 'methods' CAN
            // operate on a non initialised record buffer
            m_defaultFrameBuffer = m_graphics.GetFrameBuffer();

            // Set up some rendering states
            m_graphics.SetDepthFunc(DEFAULT_DEPTH_MODE, true);
            m_graphics.SetDepthRange(0.0f, 1.0f);
            m_graphics.SetClearDepth(DEFAULT_DEPTH_CLEAR);
        }

        // Find the screen with the biggest horizontal dimension, a proxy for the highest resolution screen
        private void pick_best_screen_size(out int width, out int height)
        {
            // First time through the loop, the dims are in portrait, independent of which dimension is bigger we catch the best display on the first change
            int w = 0, h = 0;

            foreach (ImageSize size in GraphicsContext.ScreenSizes)
            {
                Debug.Log(String.Format("Considering Screeen ({0},{1})", size.Width, size.Height));

                // Only a strictly larger width replaces the choice, so on ties the first listed
                // size wins. If no size is listed, both dimensions stay 0.
                if (size.Width > w) { w = size.Width; h = size.Height; }
            }

            Debug.Log(String.Format("Chose Screeen ({0},{1})", w, h));

            width = w; height = h;
        }

        public static GraphicsSystem Instance
        {
            get
            {
                if (s_instance == null) { s_instance = new GraphicsSystem(); }
                return s_instance;
            }
        }

        public static GraphicsContext context { get { return Instance.m_graphics; } }

        public static void Init()
        {
            // Touching Instance forces the context to be created now rather than on first draw.
            GC.KeepAlive(Instance);
        }

        public void Term()
        {
            Debug.Log("Terminate: GraphicsSystem");

            if (null != m_renderTexture)
            {
                m_renderTexture.Dispose();
                m_renderTexture = null;
            }

            // s_instance still holds this object afterwards, so context returns null and Instance
            // will not rebuild it.
            m_graphics.Dispose();
            m_graphics = null;
        }

        public void Flip()
        {
            context.SwapBuffers();
        }

        #region Scissor Helpers - Common to all platforms, different underlying data types
        public static void SetScissor(Rect rect)
        {
            // The rect is passed through unflipped and truncated. Unlike the int overload, it
            // expects coordinates with a bottom-left origin.
            context.SetScissor((int)(rect.x), (int)(rect.y), (int)(rect.width), (int)(rect.height));
        }

        public static void SetScissor(int x, int y, int width, int height)
        {
            // Flips y from a top-left origin to bottom-left. For example, with height 544, y=10
            // and h=100 give 434.
            context.SetScissor(x, Screen.height - (y + height), width, height);
        }

        public static Rect GetScissor()
        {
            ImageRect rect = context.GetScissor();
            return new Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }
        #endregion

        public static bool scissor
        {
            get { return context.IsEnabled(EnableMode.ScissorTest); }
            set { context.Enable(EnableMode.ScissorTest, value); }
        }

        public void SetDefaultFrameBuffer()
        {
            m_graphics.SetFrameBuffer(m_defaultFrameBuffer);
        }

        public void SetColorRenderTarget(RenderTexture texture)
        {
            if (null != texture)
            {
                m_graphics.SetFrameBuffer(texture.frameBuffer);
            }
            else
            {
                // A null target falls back to the owned render texture if there is one, otherwise
                // to the screen.
                m_graphics.SetFrameBuffer(null != renderTexture ? renderTexture.frameBuffer : m_defaultFrameBuffer);
            }
        }
    }

    public class Graphics
    {
    }
}
