/*
 * Holds a four-vertex quad for a screen rectangle and its texture rectangle, with rect given in
 * top-origin pixels and flipped to a bottom-up y using Screen.height. Setting rect or uvRect
 * rewrites the GPU buffer only when the value changes and only once both have been set, so the
 * parameterless constructor leaves the buffer unwritten until both are assigned. Draw either wraps
 * a pixel matrix around the render or uses a model-to-screen matrix the caller passes in.
 */
using System;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;

public class RectVertexBuffer : UnityShim.VertBuffer
{
	const int NUM_VERTS = 4;
	const int POSITION_DIMENSIONS = 3;	// x, y, z
	const int TEXTURE_DIMENSIONS = 2;	// u, v
	
	/// <summary>
	/// Scratch arrays shared by all instances, guarded by the type lock in update_buffer.
	/// </summary>
	static float[] ms_positions = new float[NUM_VERTS*POSITION_DIMENSIONS];
	static float[] ms_textureCoordinates = new float[NUM_VERTS*TEXTURE_DIMENSIONS];
		
	
	bool m_rectSet = false;
	bool m_uvRectSet = false;
	UnityShim.Rect m_rect;
	UnityShim.Rect m_uvRect;
	
	public UnityShim.Rect rect
	{
		get { return m_rect; }
		set
		{
			m_rectSet = true;
			// The flag is set even when the value is unchanged, so assigning the default Rect
			// still counts as set.
			bool shouldUpdate = !m_rect.Equals(value);
			m_rect = value;
			if(shouldUpdate)
			{
				update_buffer();
			}
		}
	}
	
	public UnityShim.Rect uvRect
	{
		get { return m_uvRect; }
		set
		{
			m_uvRectSet = true;
			bool shouldUpdate = !m_uvRect.Equals(value);
			m_uvRect = value;
			if(shouldUpdate)
			{
				update_buffer();
			}
		}
	}
	
	public RectVertexBuffer(UnityShim.Rect rect)
		: base(NUM_VERTS,
			     VertexFormat.Float3,
			     VertexFormat.Float2)
	{
		// Full texture by default: UVs run from (0,0) to (1,1).
		this.uvRect = new UnityShim.Rect(0, 0, 1f, 1f);
		this.rect = rect;
	}
	
	public RectVertexBuffer(UnityShim.Rect rect, UnityShim.Rect uvRect)
		: base(NUM_VERTS,
			     VertexFormat.Float3,
			     VertexFormat.Float2)
	{
		this.uvRect = uvRect;
		this.rect = rect;
	}
	
	public RectVertexBuffer()
		: base(NUM_VERTS,
			     VertexFormat.Float3,
			     VertexFormat.Float2)
	{
	}
	
	public void Draw(UnityShim.Material material, float zVal)
	{
		// The pixel matrix is pushed and popped around the draw, so the caller's GL matrix is left
		// as it was.
		UnityShim.GL.PushMatrix();
		UnityShim.GL.LoadPixelMatrix();
		UnityShim.RenderRequest.Render(DrawMode.TriangleStrip,
			            sceVertexBuffer,
			            0,
			            NUM_VERTS,
			            zVal,
			            material);
		UnityShim.GL.PopMatrix();
		
	}
	
	public void Draw(UnityShim.Material material, float zVal, ref Matrix4 modelToScreen)
	{
		UnityShim.RenderRequest.Render(DrawMode.TriangleStrip,
			            sceVertexBuffer,
			            0,
			            NUM_VERTS,
			            zVal,
			            material,
						ref modelToScreen);
	}
	
	public void Draw(UnityShim.Material material, float zVal, float fakeZVal, ref Matrix4 modelToScreen)
	{
		UnityShim.RenderRequest.Render(DrawMode.TriangleStrip,
			            sceVertexBuffer,
			            0,
			            NUM_VERTS,
			            zVal,
						fakeZVal,
			            material,
						ref modelToScreen);
	}
	
	void update_buffer()
	{
		if(false == m_rectSet || false == m_uvRectSet)
		{
			return;
		}
		lock(typeof(RectVertexBuffer))
		{
			int posOffset;
			// Vertex order is top-left, top-right, bottom-left, bottom-right, which is the order a
			// triangle strip needs to cover the quad.
			posOffset = 0*POSITION_DIMENSIONS;
			// We assume GL_Quad calls, which need a certain vertex order for PSSG purposes.
			ms_positions[posOffset] = m_rect.x;
			// For example, with Screen.height 544 and rect.y 10, the top edge sits at y = 534.
			ms_positions[posOffset+1] = UnityShim.Screen.height-m_rect.y;
			ms_positions[posOffset+2] = 1f;
			ms_textureCoordinates[posOffset] = m_uvRect.x;
			// V is flipped too: the top vertices take 1-(y+height), so uvRect (0,0,1,1) maps the
			// top to v = 0 and the bottom to v = 1.
			ms_textureCoordinates[posOffset+1] = 1f-(m_uvRect.y+m_uvRect.height);
			
			ms_positions[posOffset+3] = m_rect.x+m_rect.width;
			ms_positions[posOffset+4] = UnityShim.Screen.height-m_rect.y;
			ms_positions[posOffset+5] = 1f;
			ms_textureCoordinates[posOffset+2] = m_uvRect.x+m_uvRect.width;
			ms_textureCoordinates[posOffset+3] = 1f-(m_uvRect.y+m_uvRect.height);
			
			ms_positions[posOffset+6] = m_rect.x;
			ms_positions[posOffset+7] = UnityShim.Screen.height-(m_rect.y+m_rect.height);
			ms_positions[posOffset+8] = 1f;
			ms_textureCoordinates[posOffset+4] = m_uvRect.x;
			ms_textureCoordinates[posOffset+5] = 1f-m_uvRect.y;
			
			ms_positions[posOffset+9] = m_rect.x+m_rect.width;
			ms_positions[posOffset+10] = UnityShim.Screen.height-(m_rect.y+m_rect.height);
			ms_positions[posOffset+11] = 1f;
			ms_textureCoordinates[posOffset+6] = m_uvRect.x+m_uvRect.width;
			ms_textureCoordinates[posOffset+7] = 1f-m_uvRect.y;
			
			sceVertexBuffer.SetVertices(0, ms_positions);
			sceVertexBuffer.SetVertices(1, ms_textureCoordinates);
		}
	}
}
