/*
 * Class: 
 * Description: A GUI transition that fades in or out
 * Notes:
 */

using UnityShim;
using Sce.PlayStation.Core; // For Vector3


public class GUITransitionFade : GUITransition
{
	public enum FadeType
	{
		IN,
		OUT,
		INOUT
	}
	
	#region Member Variables
	private FadeType m_fadeType = FadeType.IN;
	private float m_inTime = 0.0f;
	private float m_outTime = 0.0f;
	private float m_alpha = 0.0f;
	private ColourRectVertexBuffer m_vertexBuffer = null;
	private Material m_material = null;
	private Color m_colour;
	#endregion
	
	#region Constructors and Destructors
	
	public GUITransitionFade(FadeType type, float inTime, float outTime) 
	{
		m_fadeType = type;
		m_inTime = inTime;
		m_outTime = outTime;
		
		// IN and INOUT start fully black (alpha 1) and fade to clear; OUT starts clear.
		if (m_fadeType != FadeType.OUT) 
		{
			m_alpha = 1.0f;
		}
		else
		{
			m_alpha = 0.0f;
		}
		
		// A black quad covering the whole screen, alpha-blended over what was drawn before it.
		m_vertexBuffer = new ColourRectVertexBuffer(new Rect(0, 0, Screen.width , Screen.height));
		m_material = MaterialLibrary.Instance.GetMaterial(MaterialName.COLOUR, true);

		m_material.blendFuncMode = Sce.PlayStation.Core.Graphics.BlendFuncMode.Add;
		m_material.srcBlend = Sce.PlayStation.Core.Graphics.BlendFuncFactor.SrcAlpha;
		m_material.destBlend = Sce.PlayStation.Core.Graphics.BlendFuncFactor.OneMinusSrcAlpha;
		m_material.blend = true;
		m_material.depthTest = true;
		m_material.depthWrite = true;
		m_material.cullFace = false;
		m_material.opaque = false;
		m_material.colourMask = ColourMask.RGBA;
		m_material.scissor = false;
		m_material.scissorRectangle = new Sce.PlayStation.Core.Rectangle(0, 0, Screen.width, Screen.height); // the scissor rectangle
		m_colour = new Color(0.0f, 0.0f, 0.0f, 1.0f);
		m_colour.alpha = m_alpha;
		m_material.color = m_colour;
	}
	
	public override void Dispose()
	{
		base.Dispose();
		
		if (m_vertexBuffer != null) { m_vertexBuffer.Dispose(); m_vertexBuffer = null; }
		if (m_material != null) { m_material = null; }
	}
	
	#endregion
	
	
	#region GUITransition Core Functions and Behaviours
	

	
	/// <summary>
	/// While TRANSITION_IN, alpha falls as 1 - timeInState/inTime, so inTime 0.5 with 0.25 s
	/// elapsed gives 0.5; once it drops below 0 the state moves to HOLD_IN. TRANSITION_OUT rises as
	/// timeInState/outTime until it passes 1. A type without that phase jumps straight to the hold
	/// state. Returns true only while fading, false once a hold state is reached or in any other
	/// state.
	/// </summary>
	public override bool Update(float deltaTime)
	{
		base.Update(deltaTime);
		
		bool ret = false;
		
		// Update state based on fade type
		switch (state)
		{
		case State.TRANSITION_IN:
			if (m_fadeType == FadeType.OUT) 
			{ 
				state = State.HOLD_IN;
				ret = true;
			}
			else
			{
				m_alpha = 1.0f - (timeInState / m_inTime);
				if (m_alpha < 0.0f) 
				{ 
					state = State.HOLD_IN;
					ret = true;
				}
			}
			break;
		case State.TRANSITION_OUT:
			if (m_fadeType == FadeType.IN) 
			{ 
				state = State.HOLD_OUT;
				ret = true;
			}
			else
			{
				m_alpha = timeInState / m_outTime;
				if (m_alpha > 1.0f) 
				{ 
					state = State.HOLD_OUT;
					ret = true;
				}
			}
			break;
		default: ret = true; break;
		}
		
		// Clamped because the last step overshoots past 0 or 1, so PostRender never sees alpha
		// outside 0..1.
		m_alpha = Mathf.Clamp01(m_alpha);
		return !ret;
	}
	
	/// <summary>
	/// Draws only during the two transition states, at z 0 in screen pixel space.
	/// </summary>
	public override void PostRender()
	{
		base.PostRender();
		
		switch (state)
		{
		case State.TRANSITION_IN:
		case State.TRANSITION_OUT:
		{
			Sce.PlayStation.Core.Matrix4 projMtx = GL.screenPixelMatrix;
			m_colour.alpha = m_alpha;
			m_material.color = m_colour;
			m_vertexBuffer.Draw(m_material, 0.0f, ref projMtx);
		}
		break;
		}
	}
	#endregion
}
