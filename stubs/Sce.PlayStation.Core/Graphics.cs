// Stand-in for the PlayStation Mobile host runtime: the renderer part, Sce.PlayStation.Core.Graphics
// (GraphicsContext, FrameBuffer, DepthBuffer, VertexBuffer, Texture2D, ShaderProgram and their
// enums), written from the game's callers. The objects keep state and draw nothing. The screen is
// 960x544, landscape; SwapBuffers paces frames at 60 a second, as the device's vsync does.
//
// A .cgx shader file here is not a compiled program but a plain-text listing of the program's
// inputs, one a line: `attribute NAME TYPE` or `uniform NAME TYPE`, TYPE being a member name of
// ShaderAttributeType or ShaderUniformType respectively (e.g. `uniform projViewMatrix
// FloatMatrix4x4`). Blank lines and lines starting with '#' are ignored.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Sce.PlayStation.Core.Imaging;

namespace Sce.PlayStation.Core.Graphics
{
	public enum BlendFuncMode { Add, Subtract, ReverseSubtract }
	public enum BlendFuncFactor { Zero, One, SrcAlpha, OneMinusSrcAlpha }
	[Flags] public enum ColorMask { None = 0, R = 1, G = 2, B = 4, A = 8, Rgb = 7, Rgba = 15 }
	public enum DepthFuncMode { Never, Less, Equal, LEqual, Greater, NotEqual, GEqual, Always }
	public enum DrawMode { Points, Lines, LineStrip, Triangles, TriangleStrip, TriangleFan }
	[Flags] public enum EnableMode { None = 0, ScissorTest = 1, CullFace = 2, Blend = 4, DepthTest = 8 }
	public enum MultiSampleMode { None }
	[Flags] public enum PixelBufferOption { None = 0, Renderable = 1 }
	public enum PixelFormat { None, Rgba, Luminance, Depth16, Depth24 }
	public enum ShaderAttributeType { Float, Float2, Float3, Float4 }
	public enum ShaderUniformType
	{
		Float, FloatVector2, FloatVector3, FloatVector4,
		FloatMatrix2x2, FloatMatrix3x3, FloatMatrix4x4, Sampler2D, SamplerCube
	}
	public enum TextureFilterMode { Nearest, Linear, Disabled }
	public enum VertexFormat { Float, Float2, Float3, Float4 }

	public class GraphicsContext : IDisposable
	{
		internal const int ScreenWidth = 960, ScreenHeight = 544;
		const long FrameTicks = TimeSpan.TicksPerSecond / 60;

		readonly Stopwatch m_clock = Stopwatch.StartNew();
		FrameBuffer m_frameBuffer;
		EnableMode m_enabled;
		ImageRect m_scissor, m_viewport;
		ShaderProgram Program { get; set; }
		readonly Texture2D[] m_textures = new Texture2D[8];
		readonly VertexBuffer[] m_vertexBuffers = new VertexBuffer[4];

		public static ImageSize[] ScreenSizes { get { return new[] { new ImageSize(ScreenWidth, ScreenHeight) }; } }

		public GraphicsContext() : this(ScreenWidth, ScreenHeight, PixelFormat.Rgba, PixelFormat.Depth16, MultiSampleMode.None) { }

		public GraphicsContext(int width, int height, PixelFormat colorFormat, PixelFormat depthFormat, MultiSampleMode multiSampleMode)
		{
			Screen = new FrameBuffer(width, height);
			m_frameBuffer = Screen;
			m_scissor = m_viewport = new ImageRect(0, 0, width, height);
		}

		public FrameBuffer Screen { get; private set; }

		public FrameBuffer GetFrameBuffer() { return m_frameBuffer; }
		public void SetFrameBuffer(FrameBuffer buffer) { m_frameBuffer = buffer ?? Screen; }

		public bool IsEnabled(EnableMode mode) { return (m_enabled & mode) == mode; }
		public void Enable(EnableMode mode, bool status) { m_enabled = status ? m_enabled | mode : m_enabled & ~mode; }

		public ImageRect GetScissor() { return m_scissor; }
		public void SetScissor(ImageRect rect) { m_scissor = rect; }
		public void SetScissor(int x, int y, int w, int h) { m_scissor = new ImageRect(x, y, w, h); }

		public ImageRect GetViewport() { return m_viewport; }
		public void SetViewport(ImageRect rect) { m_viewport = rect; }
		public void SetViewport(int x, int y, int w, int h) { m_viewport = new ImageRect(x, y, w, h); }

		public void SetShaderProgram(ShaderProgram program) { Program = program; }
		public void SetTexture(int index, Texture2D texture) { m_textures[index] = texture; }
		public void SetVertexBuffer(int index, VertexBuffer buffer) { m_vertexBuffers[index] = buffer; }

		/// <summary>
		/// Blend, color mask, depth and clear settings are discarded in this stub, while the PSM
		/// context keeps them as render state for later draws.
		/// </summary>
		public void SetBlendFuncRgb(BlendFuncMode mode, BlendFuncFactor src, BlendFuncFactor dst) { }
		public void SetBlendFuncAlpha(BlendFuncMode mode, BlendFuncFactor src, BlendFuncFactor dst) { }
		public void SetColorMask(ColorMask mask) { }
		public void SetDepthFunc(DepthFuncMode mode, bool writeMask) { }
		public void SetDepthRange(float near, float far) { }
		public void SetClearColor(float r, float g, float b, float a) { }
		public void SetClearDepth(float depth) { }
		public void Clear() { }

		public void DrawArrays(DrawMode mode, int first, int count) { }

		/// <summary>Waits for the next 1/60 s tick of this context's clock, as vsync does.</summary>
		public void SwapBuffers()
		{
			long next = (m_clock.Elapsed.Ticks / FrameTicks + 1) * FrameTicks, left;
			while ((left = next - m_clock.Elapsed.Ticks) > 0)
				Thread.Sleep((int)((left + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond));
		}

		public void Dispose() { }
	}

	public class FrameBuffer : IDisposable
	{
		public FrameBuffer() { }
		internal FrameBuffer(int width, int height) { Width = width; Height = height; }

		public int Width { get; private set; }
		public int Height { get; private set; }
		Texture2D ColorTarget { get; set; }
		DepthBuffer DepthTarget { get; set; }

		public void SetColorTarget(Texture2D texture, int level)
		{
			ColorTarget = texture;
			Width = texture != null ? texture.Width : 0;
			Height = texture != null ? texture.Height : 0;
		}

		public void SetDepthTarget(DepthBuffer depth) { DepthTarget = depth; }

		public void Dispose() { }
	}

	public class DepthBuffer : IDisposable
	{
		public DepthBuffer(int width, int height, PixelFormat format) { }

		public void Dispose() { }
	}

	public class VertexBuffer : IDisposable
	{
		public VertexBuffer(int vertexCount, params VertexFormat[] formats) { VertexCount = vertexCount; }

		public int VertexCount { get; private set; }

		/// <summary>
		/// The vertex arrays are ignored in this stub; the PSM buffer takes them as the data that
		/// drawing reads.
		/// </summary>
		public void SetVertices(int stream, Array vertices) { }
		public void SetVertices(int stream, Array vertices, int to, int from, int count) { }

		public void Dispose() { }
	}

	public class Texture2D : IDisposable
	{
		public Texture2D(int width, int height, bool mipmap, PixelFormat format, PixelBufferOption option)
		{
			Width = width; Height = height;
		}

		/// <summary>Takes the size from the PNG header (IHDR width and height, bytes 16-23).</summary>
		public Texture2D(string fileName, bool mipmap, PixelFormat format)
		{
			// Only the size is read, never the pixels, unlike PSM, which loads the whole image
			// into the texture.
			if (!File.Exists(fileName)) throw new FileNotFoundException("texture not found", fileName);
			byte[] h = new byte[24];
			using (FileStream s = File.OpenRead(fileName))
			{
				if (s.Read(h, 0, 24) != 24 || h[1] != 'P' || h[2] != 'N' || h[3] != 'G')
					throw new InvalidDataException("not a PNG file: " + fileName);
			}
			Width = h[16] << 24 | h[17] << 16 | h[18] << 8 | h[19];
			Height = h[20] << 24 | h[21] << 16 | h[22] << 8 | h[23];
		}

		public int Width { get; private set; }
		public int Height { get; private set; }

		/// <summary>
		/// Filter modes are ignored in this stub; on PSM they set how the texture is sampled.
		/// </summary>
		public void SetFilter(TextureFilterMode mag, TextureFilterMode min, TextureFilterMode mip) { }

		public void Dispose() { }
	}

	/// <summary>Reads a .cgx listing (see the file header) for the program's attributes and uniforms.</summary>
	public class ShaderProgram : IDisposable
	{
		readonly List<string> m_attributeNames = new List<string>(), m_uniformNames = new List<string>();
		readonly List<ShaderAttributeType> m_attributeTypes = new List<ShaderAttributeType>();
		readonly List<ShaderUniformType> m_uniformTypes = new List<ShaderUniformType>();

		public ShaderProgram(string fileName)
		{
			string[] lines = File.ReadAllLines(fileName);
			for (int i = 0; i < lines.Length; ++i)
			{
				string line = lines[i].Trim();
				if (line.Length == 0 || line[0] == '#') continue;
				string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (w.Length == 3 && w[0] == "attribute" && is_member<ShaderAttributeType>(w[2]))
				{
					m_attributeNames.Add(w[1]); m_attributeTypes.Add((ShaderAttributeType)Enum.Parse(typeof(ShaderAttributeType), w[2]));
				}
				else if (w.Length == 3 && w[0] == "uniform" && is_member<ShaderUniformType>(w[2]))
				{
					m_uniformNames.Add(w[1]); m_uniformTypes.Add((ShaderUniformType)Enum.Parse(typeof(ShaderUniformType), w[2]));
				}
				else
					throw new InvalidDataException(string.Format("{0}:{1}: expected 'attribute NAME TYPE' or 'uniform NAME TYPE'", fileName, i + 1));
			}
		}

		static bool is_member<T>(string name) { return Array.IndexOf(Enum.GetNames(typeof(T)), name) >= 0; }

		public int AttributeCount { get { return m_attributeNames.Count; } }
		public int UniformCount { get { return m_uniformNames.Count; } }

		public string GetAttributeName(int index) { return m_attributeNames[index]; }
		public ShaderAttributeType GetAttributeType(int index) { return m_attributeTypes[index]; }
		public string GetUniformName(int index) { return m_uniformNames[index]; }
		public ShaderUniformType GetUniformType(int index) { return m_uniformTypes[index]; }
		/// <summary>
		/// This stub always gives 1, whatever the listing says; PSM reports the element count of an
		/// array uniform.
		/// </summary>
		public int GetUniformSize(int index) { return 1; }

		public int FindAttribute(string name) { return m_attributeNames.IndexOf(name); }
		public int FindUniform(string name) { return m_uniformNames.IndexOf(name); }

		/// <summary>
		/// Every SetUniformValue overload ignores its value and does not check the index in this
		/// stub, while PSM sets the uniform for the next draw.
		/// </summary>
		public void SetUniformValue(int index, int value) { }
		public void SetUniformValue(int index, float[] value) { }
		public void SetUniformValue(int index, int offset, float value) { }
		public void SetUniformValue(int index, ref Vector4 value) { }
		public void SetUniformValue(int index, ref Matrix4 value) { }
		public void SetUniformValue(int index, int offset, ref Vector2 value) { }
		public void SetUniformValue(int index, int offset, ref Vector3 value) { }
		public void SetUniformValue(int index, int offset, ref Vector4 value) { }
		public void SetUniformValue(int index, int offset, ref Matrix4 value) { }

		public void Dispose() { }
	}
}
