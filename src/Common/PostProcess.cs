/*
 * Runs full-screen passes by drawing one textured quad through several shader materials. Render
 * flushes the font renderer and then, inside a profiling span and an identity matrix, uses combine
 * to copy the display texture to the current target; combine can add further textures on top. Two
 * sets of five render textures, chosen by sourcePing and destPong, hold the alpha grab, a
 * downsample chain and separable five-tap blurs. Each of these passes reads one set, writes the
 * other and then swaps their roles. Term releases the render textures, materials and quad buffer.
 */
using System.IO;
using UnityShim;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Graphics;
using Texture = UnityShim.Texture;

public class PostProcess
{
	public static readonly PostProcess instance = new PostProcess();

	private const int NUM_BLUR_STEPS = 5;
	private const int NUM_PING_PONG = 2;
	private const string SHADER_DIRECTORY = "/Application/Shaders";
	private const int BLUR_MAX_WIDTH = 512;
	private const int BLUR_MAX_HEIGHT = 256;
	private const int NUM_COMBINE_SHADERS = 5;
	private const int MAX_PRIMS = 1;
	private const string UNIFORM_OFFSET_NAME = "offsets";
	private const string UNIFORM_COEFFICIENT_NAME = "coefficients";
	private const int KERNEL_SIZE = 5;

	/// <summary>
	/// Indexed [set][level]: two ping-pong sets with NUM_BLUR_STEPS levels each; downsample fills
	/// levels 1 to 4 of a set from its level 0.
	/// </summary>
	private RenderTexture[][]	m_renderTextures;
	private Material[]	m_combineMaterials;
	private Material m_blitMaterial;
	private Material m_filterMaterial;
	private Material m_alphaGrabMaterial;

	private float[] m_positions;
	private float[] m_textureCoordinates;
	private VertexBuffer m_vertexBuffer;

	/// <summary>
	/// Kept complementary: every swap sets destPong = 1 - sourcePing, and Render puts them back to
	/// 0 and 1 so each frame starts from the same set.
	/// </summary>
	private int sourcePing = 0;
	private int destPong = 1;

	private enum Direction
	{
		HORIZONTAL,
		VERTICAL
	};

	string		offsetUniform = UNIFORM_OFFSET_NAME;
	string		coefficientsUniform = UNIFORM_COEFFICIENT_NAME;

	/// <summary>
	/// Binomial weights summing to 16; normalize_kernel turns them into 0.0625, 0.25, 0.375, 0.25,
	/// 0.0625 before they reach the filter material.
	/// </summary>
	float[] kernel = { 1.0f, 4.0f, 6.0f, 4.0f, 1.0f };

	private PostProcess()
	{
	}

	public static void Init()
	{
	}

	public void Term()
	{
		Debug.Log("Terminate: PostProcessor");
		for (int set = 0; set < NUM_PING_PONG; ++ set)
		{
			RenderTexture[] renderTextures = m_renderTextures[set];
			foreach (var renderTexture in renderTextures)
			{
				// An entry that is the graphics system's own render texture is left undisposed
				// here.
				if (renderTexture != GraphicsSystem.Instance.renderTexture)
				{
					renderTexture.Dispose();
				}
			}
		}
		m_renderTextures = null;
		term_materials();
		if (m_vertexBuffer != null) m_vertexBuffer.Dispose();
		m_vertexBuffer = null;
	}

	public void Render()
	{
		FontRenderer.instance.Flush();

		Performance.instance.BeginProfile();

		GL.PushMatrix();
		GL.LoadIdentity();
		// Passing null as the params argument makes the array itself null, so only the display
		// texture is drawn and no additive layers follow.
		combine( GraphicsSystem.Instance.displayTexture, null );

		GL.PopMatrix();


		sourcePing = 0;
		destPong = 1;
		Performance.instance.EndProfile();
	}



	//--------------------------------------------------------------
	private void combine(Texture mainTexture, params Texture[] textures)
	{
		m_blitMaterial.blend = false;
		m_blitMaterial.mainTexture = mainTexture;
		m_blitMaterial.BlendMode( BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.Zero );
		m_blitMaterial.blend = false;
		m_blitMaterial.depthTest = false;
		m_blitMaterial.colourMask = ColourMask.RGB;
		RenderQuad(m_blitMaterial);

		if (textures != null)
		{
			m_blitMaterial.blend = true;
			m_blitMaterial.BlendMode( BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.One );
			for (int i = 0; i < textures.Length; i ++)
			{
				m_blitMaterial.mainTexture = textures[ i ];
				RenderQuad(m_blitMaterial);			
			}
			m_blitMaterial.blend = false;
		}
		
	}

	//--------------------------------------------------------------
	private void alpha_grab(Texture source)
	{
		ImageRect viewport = GraphicsSystem.context.GetViewport();
		RenderTexture destination = m_renderTextures[destPong][0];
		GraphicsSystem.context.SetViewport(0, 0, destination.width, destination.height);
		GraphicsSystem.Instance.SetColorRenderTarget(destination);

		source.filter = Texture.Filter.BILINEAR;
		m_alphaGrabMaterial.mainTexture = source;
		RenderQuad(m_alphaGrabMaterial);

		sourcePing = destPong;
		destPong = 1 - sourcePing;

		GraphicsSystem.context.SetViewport(viewport);
	}

	//--------------------------------------------------------------
	private void downsample(int pass)
	{
		ImageRect viewport = GraphicsSystem.context.GetViewport();

		for (int i = 1; i < NUM_BLUR_STEPS; i ++)
		{
			RenderTexture destination = m_renderTextures[pass][i];
			GraphicsSystem.context.SetViewport(0, 0, destination.width, destination.height);
			GraphicsSystem.Instance.SetColorRenderTarget(destination);

			m_renderTextures[pass][i - 1].filter = Texture.Filter.BILINEAR;
			m_blitMaterial.mainTexture = m_renderTextures[pass][i - 1];
			m_blitMaterial.BlendMode( BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.Zero );
			RenderQuad(m_blitMaterial);
		}

		GraphicsSystem.context.SetViewport(viewport);
	}

	//--------------------------------------------------------------
	private void blur(Direction direction)
	{
		ImageRect viewport = GraphicsSystem.context.GetViewport();

		// Render blur glow progressive downsample stages
		for (int i = 0; i < NUM_BLUR_STEPS; i ++)
		{
			Texture source = m_renderTextures[sourcePing][i];
			// Ten floats, an x, y pair per tap. Example: a 128-texel-wide level on a horizontal
			// pass gets x offsets -0.015625, -0.0078125, 0, 0.0078125, 0.015625, and every y
			// offset is 0.
			float[] offsets = new float[KERNEL_SIZE * NUM_PING_PONG];
			// One texel in width units for the horizontal taps, in height units for the vertical ones.
			float textureWidth = 1.0f / source.width;
			float textureHeight = 1.0f / source.height;
			for (int j = 0; j < KERNEL_SIZE; ++ j)
			{
				offsets[j * 2 + 0] = direction == Direction.HORIZONTAL ? textureWidth * (j - (KERNEL_SIZE / 2)) : 0;
				offsets[j * 2 + 1] = direction == Direction.VERTICAL ? textureHeight * (j - (KERNEL_SIZE / 2)) : 0;
			}
			m_filterMaterial.SetFloats(offsetUniform, offsets);

			RenderTexture destination = m_renderTextures[destPong][i];
			GraphicsSystem.context.SetViewport(0, 0, destination.width, destination.height);
			GraphicsSystem.Instance.SetColorRenderTarget(destination);

			source.filter = Texture.Filter.BILINEAR;
			m_filterMaterial.mainTexture = source;
			RenderQuad(m_filterMaterial);
		}

		// Swap ping and pong
		sourcePing = destPong;
		destPong = 1 - sourcePing;

		GraphicsSystem.context.SetViewport(viewport);
	}

	//--------------------------------------------------------------
	private void create_materials()
	{
		m_combineMaterials = new Material[NUM_COMBINE_SHADERS];
		for (int i = 0; i < NUM_COMBINE_SHADERS; ++ i)
		{
			// Five combine variants, combine1.fsh to combine5.fsh, share the quad vertex shader
			// and start with replace blending disabled.
			m_combineMaterials[i] = new Material(
				Shader("postex1.vsh"),
				Shader("combine" + (i + 1).ToString() + ".fsh")
			);
			m_combineMaterials[i].blendFuncMode = BlendFuncMode.Add;
			m_combineMaterials[i].srcBlend = BlendFuncFactor.One;
			m_combineMaterials[i].destBlend = BlendFuncFactor.Zero;
			m_combineMaterials[i].blend = false;
		}


		//------------------
		
		m_blitMaterial = new Material(
			Shader("postex1.vsh"),
			Shader("blit.fsh")
		);

		m_filterMaterial = new Material(
			Shader("postex1.vsh"),
			Shader("row5.fsh")
		);
		// Must run before SetFloats so the shader gets weights summing to 1; once normalised, a
		// second call leaves them unchanged.
		normalize_kernel();
		m_filterMaterial.SetFloats(coefficientsUniform, kernel);

		m_alphaGrabMaterial = new Material(
			Shader("postex1.vsh"), Shader("alphagrab.fsh")
		);
	}

	private void term_materials()
	{
		for (int i = 0; i < NUM_COMBINE_SHADERS; ++ i)
		{
			m_combineMaterials[i].Term();
		}
		m_blitMaterial.Term();
		m_filterMaterial.Term();
		m_alphaGrabMaterial.Term();
	}

	//--------------------------------------------------------------
	public void RenderQuad(Material material)
	{
		material.DrawPrimitivesImmediately(DrawMode.TriangleFan, m_vertexBuffer, 0, 4, 0);
	}

	//--------------------------------------------------------------
	private void create_quad()
	{
		// Corners (-1, -1), (1, -1), (1, 1), (-1, 1) at z = 1 with texture coordinates (0, 0) to
		// (1, 1), drawn as a four-vertex fan; the arrays stay in fields.
		m_positions					= new float[(MAX_PRIMS + 3) * 3];
		m_textureCoordinates		= new float[(MAX_PRIMS + 3) * 2];

		m_vertexBuffer = new VertexBuffer(4,	VertexFormat.Float3, VertexFormat.Float2);

		int offset = 0;
		m_positions[offset + 0] = -1.0f;
		m_positions[offset + 1] = -1.0f;
		m_positions[offset + 2] = 1.0f;
		m_textureCoordinates[offset + 0] = 0.0f;
		m_textureCoordinates[offset + 1] = 0.0f;

		m_positions[offset + 3] = 1.0f;
		m_positions[offset + 4] = -1.0f;
		m_positions[offset + 5] = 1.0f;
		m_textureCoordinates[offset + 2] = 1.0f;
		m_textureCoordinates[offset + 3] = 0.0f;

		m_positions[offset + 6] = 1.0f;
		m_positions[offset + 7] = 1.0f;
		m_positions[offset + 8] = 1.0f;
		m_textureCoordinates[offset + 4] = 1.0f;
		m_textureCoordinates[offset + 5] = 1.0f;

		m_positions[offset + 9] = -1.0f;
		m_positions[offset + 10] = 1.0f;
		m_positions[offset + 11] = 1.0f;
		m_textureCoordinates[offset + 6] = 0.0f;
		m_textureCoordinates[offset + 7] = 1.0f;

		m_vertexBuffer.SetVertices(0, m_positions);
		m_vertexBuffer.SetVertices(1, m_textureCoordinates);
	}

	//--------------------------------------------------------------
	public static string Shader(string name)
	{
		// Example: "blit.fsh" becomes "/Application/Shaders/blit.fsh"; a name that is itself
		// rooted replaces the directory, as Path.Combine does.
		return Path.Combine(SHADER_DIRECTORY, name);
	}

	//--------------------------------------------------------------
	private void normalize_kernel()
	{
		float total = 0.0f;
		for (int i = 0; i < KERNEL_SIZE; ++ i)
		{
			total += kernel[i];
		}
		for (int i = 0; i < KERNEL_SIZE; ++ i)
		{
			kernel[i] /= total;
		}
	}
}
