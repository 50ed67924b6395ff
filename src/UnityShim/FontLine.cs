using System;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;

namespace UnityShim
{
	/// <summary>
	/// One line of text in its own vertex buffer, with position and rotation applied by a cached
	/// matrix.
	/// </summary>
	public class FontLine
	{
		private Material m_fontMaterial;
		private Matrix4 m_rotMatrix = Matrix4.Identity;
		private Matrix4 m_transformMatrix = Matrix4.Identity;
		
		public Material material { get { return m_fontMaterial; } }
		
		VertexBuffer m_vertexBuffer;
		
		Font m_font;
		TextDimensions m_dimensions;
		bool m_dynamic;
		float m_rotation;
		bool m_rotationDirty;
		bool m_matrixDirty;
		Vector2 m_rotationPivot;
		Vector2 m_position;
		
		string m_text = string.Empty;
		int m_characterCount = 0;
		
		public TextDimensions dimensions { get { return m_dimensions; } }
		
		public float rotation
		{
			get { return m_rotation; }
			set
			{
				// Near-equal angles are ignored so small float noise doesn't force a matrix
				// rebuild.
				if(!Mathf.Approximately(m_rotation, value))
				{
					m_rotation = value;
					m_matrixDirty = true;
					m_rotationDirty = true;
				}
			}
		}
		
		public Vector2 rotationPivot
		{
			get { return m_rotationPivot; }
			set
			{
				if(!m_rotationPivot.Equals(value))
				{
					m_rotationPivot = value;
					m_matrixDirty = true;
					m_rotationDirty = true;
				}
			}
		}
		
		public Vector2 position
		{
			get { return m_position; }
			set
			{
				if(!m_position.Equals(value))
				{
					m_position = value;
					m_matrixDirty = true;
					// The rotation matrix holds the pivot's offset from the position.
					m_rotationDirty = true;
				}
			}
		}
		
		public string text
		{
			get { return m_text; }
			set
			{
				if(!m_text.Equals(value))
				{
					int valLen = value.Length;
					// The buffer only grows; shorter text reuses it and draws only m_text.Length*6
					// vertices.
					if(valLen > m_characterCount)
					{
						new_vertBuffer(valLen);
					}
					m_text = value;
					m_dimensions = FontRenderer.FillVertexBuffer(m_vertexBuffer, m_text, m_font);
					
					m_rotationDirty = true;
					m_matrixDirty = true;
				}
			}
		}
		
		
		/**
		 * This constructor only exists as a helper for cases when the user wants to do the rendering themselves, which currently there appears
		 * to be nothing of.
		 */
		public FontLine(string text, Font font, bool dynamic)
		{
			m_font = font;
			m_characterCount = 0;
			m_dynamic = dynamic;
			
			// newInstance true gives this line its own material, so changing its colour affects no
			// other user.
			m_fontMaterial = MaterialLibrary.Instance.GetMaterial(MaterialName.Font, true, font.texture);
			m_fontMaterial.color = Color.white;
			m_fontMaterial.alphaThreshold = 1;
			this.text = text;
		}
		~FontLine()
		{
		}
		
		public void Dispose()
		{
			if(m_vertexBuffer != null)
			{
				m_vertexBuffer.Dispose();
				m_vertexBuffer = null;
			}
			if(m_fontMaterial != null)
			{
				// The delete of the texture will delete the material
				m_fontMaterial = null;
			}
		}
		
		public void Render(Color colour, float zValue)
		{
			// A non-identity GL stack can change between frames, so the matrix is rebuilt whenever
			// one is active.
			if(m_matrixDirty || GL.currentIndex != 0)
			{
				rebuild_matrix();
			}
			
			m_fontMaterial.color = colour;
			RenderRequest.Render(DrawMode.Triangles,
				m_vertexBuffer,
				0,
				m_text.Length*FontRenderer.VERTS_PER_GLYPH,
				zValue,
				m_fontMaterial,
				ref m_transformMatrix);
		}
		
		private void new_vertBuffer(int charCount)
		{
			if(m_vertexBuffer != null)
			{
				m_vertexBuffer.Dispose();
				m_vertexBuffer = null;
			}
			// Six vertices per character, two triangles, each vertex with a 2D position and 2D UV.
			m_vertexBuffer = new VertexBuffer(charCount*FontRenderer.VERTS_PER_GLYPH, VertexFormat.Float2, VertexFormat.Float2);
			m_characterCount = charCount;
		}
		
		
		/**
		 * Full matrix calculation every frame might be heavy for a list of text, but simpler than recalculating as necessary.
		 */
		private void rebuild_matrix()
		{
			if(m_rotationDirty)
			{
				// Rotation needs adjusting, and does an invalid all by itself, so no need to set matrix dirty.
				Vector2 screenSpacePivot = new Vector2(rotationPivot.x, Screen.height-rotationPivot.y);
				// The line is placed by its top edge in top-down coordinates; subtracting the
				// ascender moves it to the baseline in bottom-up space.
				Vector2 screenSpacePos = new Vector2(position.x, Screen.height-position.y-m_dimensions.ascender);
			
				Vector2 diff = screenSpacePivot - screenSpacePos;

				// Matrices move the pivot to the origin, rotate, and move back, so the text turns
				// about rotationPivot and not its own origin.
				Matrix4 mov = new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -diff.x, -diff.y, 0, 1);
				Matrix4 movBack = new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, diff.x, diff.y, 0, 1);
				Matrix4 rot;
				Matrix4.RotationZ(rotation*(float)Math.PI/180f, out rot);
				Matrix4.Multiply(ref rot, ref mov, out m_rotMatrix);
				Matrix4.Multiply(ref movBack, ref m_rotMatrix, out m_rotMatrix);
				m_rotationDirty = false;
			}
			Matrix4 worldMat = new Matrix4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, position.x, Screen.height-position.y-m_dimensions.ascender, 0, 1);
			Matrix4.Multiply(ref worldMat, ref m_rotMatrix, out m_transformMatrix);
			
			if(GL.currentIndex != 0)
			{
				// no need to put it if it's the identity matrix.
				Matrix4 currentMat = GL.current;
				Matrix4.Multiply(ref currentMat, ref m_transformMatrix, out m_transformMatrix);
			}
			// Applied last so the screen pixel mapping is outermost.
			Matrix4.Multiply(ref GL.screenPixelMatrix, ref m_transformMatrix, out m_transformMatrix);
			m_matrixDirty = false;
		}
	}
}
