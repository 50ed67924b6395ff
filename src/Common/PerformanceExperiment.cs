/*
 * Measures how render time grows with the number of full-screen quads drawn per frame, then logs a
 * fitted line. The constructor builds one textured quad and an opaque material, then enters the
 * stepping state, which hooks tick_experiment to the Performance tick. Each tick raises the quad
 * count that Render draws by ten, and records frames slower than 17 ms against that count. Past
 * 200 quads the run unhooks, fits time against count by least squares, logs the result and goes
 * idle.
 */
using System;
using System.Collections.Generic;

using UnityShim;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Graphics;
using Texture2D = UnityShim.Texture2D;

public class PerformanceExperiment
{
	public static readonly PerformanceExperiment instance = new PerformanceExperiment();


	private enum State
	{
		IDLE,
		STEPPING,
		PUBLISH
	}

	private const int MAX_TRIAL = 200;
	private const int TRIAL_STEP_SIZE = 10;
	private const int MAX_PRIMS = 1;
	
	private bool m_experimentRunning;
	/// <summary>
	/// Setting true hooks tick_experiment to the Performance tick. Setting false unhooks it and
	/// resets the trial to -1, which also stops Render drawing. Setting the current value again
	/// does nothing, so the handler is never added twice.
	/// </summary>
	private bool running
	{
		get
		{
			return m_experimentRunning;
		}
		set
		{
			if (value != m_experimentRunning)
			{
				m_experimentRunning = value;
				if (value)
				{
					Performance.instance.TickHandler += tick_experiment;
				}
				else
				{
					m_currentTrial = -1;
					Performance.instance.TickHandler -= tick_experiment;
				}
			}
		}
	}
	
	private State m_state = State.IDLE;
	/// <summary>
	/// PUBLISH stops ticking, logs the fit and drops to IDLE through a nested set. By then running
	/// is already false, so that set's running = false does nothing.
	/// </summary>
	private State state
	{
		get
		{
			return m_state;
		}
		set
		{
			if (m_state != value)
			{
				m_state = value;

				switch(m_state)
				{
				case State.STEPPING:
					m_currentTrial = -1;
					m_results.Clear();
					running = true;
					break;
				case State.PUBLISH:
					running = false;
					publish_results();
					state = State.IDLE;
					break;
				case State.IDLE:
					running = false;
					break;
				}
			}
		}
	}

	private Material m_blitMaterial;

	private VertexBuffer m_vertexBuffer;
	
	//-------------------------------------------------------
	private PerformanceExperiment()
	{
		GraphicsSystem.Init();
		create_materials();
		create_quad();

		state = State.STEPPING;
	}

	public static void Init()
	{
		// Touching the instance creates it, and the constructor starts the run.
		GC.KeepAlive(instance);
	}

	//-------------------------------------------------------
	
	private Dictionary<int, float> m_results = new Dictionary<int, float>();
	private int m_currentTrial = -1;
	
	/// <summary>
	/// Trace: the first tick only moves the trial from -1 to 10, and the next records the time for
	/// 10 quads and moves to 20. After the 200-quad tick the trial becomes 210 and publishing
	/// begins, so at most 20 points are kept, one per distinct count.
	/// </summary>
	private void tick_experiment(object obj, Performance.PerformanceTickArgs args)
	{
		float time = Performance.instance.renderTime;
		if (m_currentTrial >= 0)
		{
			if (time > 17.0)
			{
				m_results.Add(m_currentTrial, time);
			}
		}
		else
		{
			m_currentTrial = 0;
		}
		
		m_currentTrial += TRIAL_STEP_SIZE;
		
		if (m_currentTrial > MAX_TRIAL)
		{
			state = State.PUBLISH;
		}
	}
	
	private void publish_results()
	{
		float sig1 = 0;
		float sig2 = 0;
		float sig3 = 0;
		float sig4 = 0;
		
		foreach (var entry in m_results)
		{
			sig1 += entry.Value;
			sig3 += entry.Key;
			sig2 += entry.Key * entry.Key;
			sig4 += entry.Key * entry.Value;
		}
		
		// Least squares over (quads, ms): sig3 and sig2 are the sums of x and x squared, sig1 and
		// sig4 of y and x*y; this first value is the intercept, the second the slope. With fewer
		// than two distinct counts the denominator is zero, and there is no line to report.
		if (m_results.Count < 2)
		{
			Debug.Log("PERFORMANCE EXPERIMENT CONCLUDED.  Too few trials above 17ms to fit a line.");
			return;
		}
		// Example: points (10, 20) and (20, 30) give n = 2, sig1 = 50, sig3 = 30, sig2 = 500, sig4
		// = 800 and a denominator of 100. That makes the intercept (25000 - 24000) / 100 = 10 ms
		// and the gradient (1600 - 1500) / 100 = 1 ms per quad.
		float intercept = (sig1 * sig2 - (sig3 * sig4)) / (m_results.Count * sig2 - sig3 * sig3);
		float gradient = (m_results.Count * sig4 - sig3 * sig1) / (m_results.Count * sig2 - sig3 * sig3);
		
		Debug.Log("PERFORMANCE EXPERIMENT CONCLUDED.  Y INTERCEPT = " + intercept + "ms.  Gradient = " + gradient + "ms.");
	}
	
	//-------------------------------------------------------
	
	//-------------------------------------------------------
	// does the real rendering of the experiment
	public void Render()
	{
		GL.PushMatrix();
		GL.LoadIdentity();
		// At -1, before the first tick and after a run, nothing is drawn; otherwise each quad is
		// drawn over the last.
		if (m_currentTrial >= 0)
		{
			for (int i = 0; i < m_currentTrial; ++ i)
			{
				render_quad(m_blitMaterial);
			}
		}
		GL.PopMatrix();
	}

	//-------------------------------------------------------
	
	//-------------------------------------------------------
	private void create_materials()
	{
		Texture2D solrolia = Texture2D.FromFile(TheFileSystem.instance.BuildPath("/Build/Shaders/solrolia.png"));
		solrolia.name = "PerformanceExperiment";
		m_blitMaterial = MaterialLibrary.Instance.GetMaterial(MaterialName.CombineX, solrolia);
		// One/Zero with blending off makes each quad replace the colour underneath, and the RGB
		// mask leaves alpha untouched.
		m_blitMaterial.BlendMode(BlendFuncMode.Add, BlendFuncFactor.One, BlendFuncFactor.Zero);
		m_blitMaterial.blend = false;
		m_blitMaterial.depthTest = false;
		m_blitMaterial.colourMask = ColourMask.RGB;
	}
	
	//-------------------------------------------------------
	private void create_quad()
	{
		// Four x, y, z positions and four u, v pairs go counter-clockwise from (-1, -1) at z = 1,
		// with texture coordinates (0, 0) to (1, 1), so a four-vertex triangle fan fills the
		// square.
		float[] positions					= new float[(MAX_PRIMS + 3) * 3];
		float[] textureCoordinates			= new float[(MAX_PRIMS + 3) * 2];
		
		m_vertexBuffer = new VertexBuffer(4,	VertexFormat.Float3, VertexFormat.Float2);
		
		int offset = 0;
		positions[offset + 0] = -1.0f;
		positions[offset + 1] = -1.0f;
		positions[offset + 2] = 1.0f;
		textureCoordinates[offset + 0] = 0.0f;
		textureCoordinates[offset + 1] = 0.0f;
		
		positions[offset + 3] = 1.0f;
		positions[offset + 4] = -1.0f;
		positions[offset + 5] = 1.0f;
		textureCoordinates[offset + 2] = 1.0f;
		textureCoordinates[offset + 3] = 0.0f;
		
		positions[offset + 6] = 1.0f;
		positions[offset + 7] = 1.0f;
		positions[offset + 8] = 1.0f;
		textureCoordinates[offset + 4] = 1.0f;
		textureCoordinates[offset + 5] = 1.0f;
		
		positions[offset + 9] = -1.0f;
		positions[offset + 10] = 1.0f;
		positions[offset + 11] = 1.0f;
		textureCoordinates[offset + 6] = 0.0f;
		textureCoordinates[offset + 7] = 1.0f;
		
		m_vertexBuffer.SetVertices(0, positions);
		m_vertexBuffer.SetVertices(1, textureCoordinates);
	}
	
	//-------------------------------------------------------
	private void render_quad(Material material)
	{
		material.DrawPrimitivesImmediately(DrawMode.TriangleFan, m_vertexBuffer, 0, 4, 0);
	}
}
