/*
 * Draws text from a Font as textured quads in batches. RenderText walks the characters, applies
 * kerning, writes two triangles per glyph into CPU-side position and texture coordinate arrays,
 * and counts the queued glyphs. Any change of font, colour, alpha write, transform or scissor
 * flushes first. A flush copies the queued glyphs into one shared vertex buffer at a running frame
 * offset and submits them with a per-batch material. The offset and the material index grow
 * through the frame until EndFrame resets them. GetTextDimensions and FillVertexBuffer run the
 * same layout walk without batching, to measure text or to fill a caller's buffer.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using IO = System.IO;

namespace UnityShim
{
    public class FontRenderer
    {
        /// <summary>
        /// Floats per position and per texture coordinate, and two triangles of three vertices for
        /// each glyph quad.
        /// </summary>
        public const int DIMENSIONS = 2;
        public const int TEXTURE_DIMENSIONS = 2;
        public const int VERTS_PER_GLYPH = 6;

        private FontRenderer()
		{
			// Alpha blending with depth test and no culling; the batch materials below start as
			// copies of this setup.
			m_defaultMaterial = new Material( IO.Path.Combine("/Application/Shaders", "font.vsh"), IO.Path.Combine("/Application/Shaders", "font.fsh") );
			m_defaultMaterial.blend = true;
			m_defaultMaterial.srcBlend = BlendFuncFactor.SrcAlpha;
			m_defaultMaterial.destBlend = BlendFuncFactor.OneMinusSrcAlpha;
			m_defaultMaterial.cullFace = false;
			m_defaultMaterial.depthTest = true;
			m_defaultMaterial.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            m_defaultMaterial.colourMask = ColourMask.RGBA;
            // The copies are made once here, and flush reuses them by index each frame,
            // overwriting texture, colour, colour mask and scissor every time.
            for (int i = 0; i < MAX_BATCHES_PER_FRAME; i++)
                m_instanceMaterials[i] = new Material(m_defaultMaterial);
            
			// Sized for 10000 glyphs: 10000 * 6 * 2 = 120000 floats in each array. Every batch
			// writes them from index 0.
			m_positions = new float[ MAX_CHARACTERS_PER_FRAME * VERTS_PER_GLYPH * DIMENSIONS ];
			m_textureCoordinates = new float[ MAX_CHARACTERS_PER_FRAME * VERTS_PER_GLYPH * TEXTURE_DIMENSIONS ];
            
			// 60000 vertices is 10000 glyphs times 6, so the GPU buffer holds a whole frame of
			// batches laid end to end.
			m_vBuffer = new VertexBuffer( 60000, VertexFormat.Float2, VertexFormat.Float2 );

			m_characterCount = 0;
        }

		public void Term()
		{
			// Both references are cleared, so the renderer must not draw after Term.
			m_defaultMaterial.Term();
			m_defaultMaterial = null;

			m_vBuffer.Dispose();
			m_vBuffer = null;
		}

		// We have to split the fill function in two as we can't in C# to pass the vertex arrays as parameters
		// by reference.
		internal static TextDimensions FillVertexBuffer( VertexBuffer vertBuffer, string text, Font font )
		{
			// Capacity counts whole glyphs: a 600-vertex buffer holds 100. The check counts every
			// character, including ones without a glyph, which take no slot.
			int maxGlyphs = vertBuffer.VertexCount / VERTS_PER_GLYPH;
            if (text.Length > maxGlyphs)
            {
                throw new Exception( "Attempt to fill a font's vertex buffer with more characters than it has" );
            }
			// Everything is local/temp
			TextDimensions r;
			// The arrays cover the whole buffer, so slots past the last written glyph are uploaded
			// as zeros.
			float[] vertices = new float[maxGlyphs * VERTS_PER_GLYPH * DIMENSIONS];
			float[] textureCoordinates = new float[maxGlyphs * VERTS_PER_GLYPH * TEXTURE_DIMENSIONS];
			float maxAscender = 0.0f;
			float maxDescender = 0.0f;

			Vector2 currentPos = Vector2.Zero;
			char previousCharacter = '\0';
			int characterCount = 0;

			for (int j = 0; j < text.Length; ++j)
			{
				char charToRender = text[j];
				GlyphMetric metric = font.GetMetrics(charToRender);
				if (metric != null)
				{
					// Kerning
					if (metric.lookupKerning)
					{
						// A previous character of '\0' marks the start of the text or a gap after
						// a missing glyph, so no kerning applies there.
						if (previousCharacter != '\0')
						{
							KerningPair kp = new KerningPair(previousCharacter, charToRender);
							if (font.HasKerning(kp))
							{
								Vector2 kerning = font.GetKerning(kp);
								currentPos.x += kerning.x;
							}
						}
					}

					// Post-increment: this glyph writes at index characterCount, and the next one
					// lands after it.
					do_write_vertices(characterCount++, vertices, textureCoordinates, ref currentPos, metric);


					// Ascender is how far the bitmap reaches above the pen line, and descender is
					// the rest of its height. With top 12 and height 16 these are 12 and 4. A
					// second glyph with top 8 and height 14 raises the descender to 6, giving a
					// height of 18.
					float ascender = metric.m_bitmap_top;
					float descender = metric.m_bitmap_height - ascender;
					if (ascender > maxAscender)
					{
						maxAscender = ascender;
					}
					if (descender > maxDescender)
					{
						maxDescender = descender;
					}

					// Move the pen along and continue
					currentPos.x += metric.m_horiAdvance;
					previousCharacter = charToRender;
				}
				else
				{
					// No glyph: advance by spaceWidth, write nothing, and clear the previous
					// character so the next glyph is not kerned against this one.
					currentPos.x += font.spaceWidth;
					previousCharacter = '\0';
				}
			}
			vertBuffer.SetVertices(0, vertices);
			vertBuffer.SetVertices(1, textureCoordinates);
			// Width is the final pen x truncated to int, kerning included. Height is the tallest
			// ascender plus the deepest descender, which may come from different glyphs.
			r.width = (int)currentPos.x;
			r.height = (int)(maxAscender + maxDescender);
			r.ascender = (int)maxAscender;
			return r;
		}

        public void RenderText(string text, Font font, Vector2 startPos)
        {
			// Flushes glyphs queued under a different font first, since each batch binds one font
			// texture.
			check_state(font);
			// The pen starts at startPos offset by Vector2.Half; both RenderText overloads lay
			// text out the same way.
			Vector2 currentPos = startPos + Vector2.Half;
			char previousCharacter = '\0';

			for (int j = 0; j < text.Length; ++j)
			{
				char charToRender = text[j];
				GlyphMetric metric = font.GetMetrics(charToRender);
				currentPos = render_character(charToRender, currentPos, font, metric, previousCharacter);


				// Move the pen along and continue
				if (metric != null)
				{
					// The next glyph is kerned against this character only if this one had a
					// glyph.
					previousCharacter = charToRender;
				}
				else
				{
					previousCharacter = '\0';
				}
			}
        }

        public void RenderText(char[] chars, Font font, Vector2 startPos)
        {
			check_state(font);

			Vector2 currentPos = startPos + Vector2.Half;
			char previousCharacter = '\0';

			for (int j = 0; j < chars.Length; ++j)
			{
				char charToRender = chars[j];
				GlyphMetric metric = font.GetMetrics(charToRender);
				currentPos = render_character(charToRender, currentPos, font, metric, previousCharacter);


				// Move the pen along and continue
				if (metric != null)
				{
					previousCharacter = charToRender;
				}
				else
				{
					previousCharacter = '\0';
				}
			}
        }

		/// <summary>
		/// Lays out one character at the pen and returns the advanced pen. Glyph vertices go into
		/// the shared arrays at the current batch count, and the count is then increased and
		/// checked against the frame limit.
		/// </summary>
		private Vector2 render_character(char charToRender, Vector2 currentPos, Font font, GlyphMetric metric, char previousCharacter)
		{
			if (metric != null)
			{
				// Kerning
				if (metric.lookupKerning)
				{
					if (previousCharacter != '\0')
					{
						KerningPair kp;
						// The fields are set one by one on a local struct, so the overlapping
						// integer is zeroed first to make the struct definitely assigned before
						// use.
						kp.m_characterPair = 0;
						kp.m_char1 = previousCharacter;
						kp.m_char2 = charToRender;
						if (font.HasKerning(kp))
						{
							Vector2 kerning = font.GetKerning(kp);
							currentPos.x += kerning.x;
						}
					}
				}

				write_vertices(ref currentPos, metric);

				// Move the pen along and continue
				currentPos.x += metric.m_horiAdvance;
				// Runs after the vertices are written, so an overflow throws only once the glyph's
				// slot is already filled.
				increment_character_count(font);
				previousCharacter = charToRender;
			}
			else
			{
				currentPos.x += font.spaceWidth;
				previousCharacter = '\0';
			}
			return currentPos;
		}

		/// <summary>
		/// Same walk as FillVertexBuffer, so the measured size matches the laid-out vertices.
		/// Missing glyphs add spaceWidth to the width but nothing to the height, and empty text
		/// gives all zeros.
		/// </summary>
		public static TextDimensions GetTextDimensions( string text, Font font )
		{
			char previousCharacter = '\0';

			TextDimensions r;
			float maxAscender = 0.0f;
			float maxDescender = 0.0f;

			Vector2 currentPos = new Vector2( 0, 0 );

			for (int j = 0; j < text.Length; ++j)
			{
				char charToRender = text[j];
				GlyphMetric metric = font.GetMetrics(charToRender);
				if (metric != null)
				{
					// Kerning
					if (metric.lookupKerning)
					{
						if (previousCharacter != '\0')
						{
							KerningPair kp = new KerningPair(previousCharacter, charToRender);
							if (font.HasKerning(kp))
							{
								Vector2 kerning = font.GetKerning(kp);
								currentPos.x += kerning.x;
							}
						}
					}

					float ascender = metric.m_bitmap_top;
					float descender = metric.m_bitmap_height - ascender;
					if (ascender > maxAscender)
					{
						maxAscender = ascender;
					}
					if (descender > maxDescender)
					{
						maxDescender = descender;
					}

					// Move the pen along and continue
					currentPos.x += metric.m_horiAdvance;
					previousCharacter = charToRender;
				}
				else
				{
					currentPos.x += font.spaceWidth;
					previousCharacter = '\0';
				}
			}

			r.width = (int)currentPos.x;
			r.height = (int)(maxAscender + maxDescender);
			r.ascender = (int)maxAscender;
			return r;
		}

		public static Rect GetTextRect( string text, Font font, Vector2 position )
		{
			TextDimensions dims = GetTextDimensions( text, font );
			// The rectangle starts one descender below position.y: with height 18 and ascender 12,
			// y is position.y - 6 and the rectangle is 18 high.
			return new Rect( position.x, position.y - dims.descender, dims.width, dims.height );
		}

		public Color colour
		{
			get { return m_currentColour; }
			set
			{
				// Queued glyphs keep the old colour because flush applies m_currentColour to the
				// whole batch; setting the same colour does not split the batch.
				if (!value.Equals( m_currentColour ))
				{
					Flush();
				}
				m_currentColour = value;
            }
		}

		public bool alphaWrite
		{
			get
			{
				return (m_defaultMaterial.colourMask & ColourMask.ALPHA) == ColourMask.ALPHA;
			}
			set
			{
				// Same batching rule as colour: a change flushes first, because the colour mask is
				// copied into each batch material at flush time.
				if (value != alphaWrite)
				{
					Flush();
				}
				if (value)
				{
					m_defaultMaterial.colourMask = m_defaultMaterial.colourMask | ColourMask.ALPHA;
				}
				else
				{
					m_defaultMaterial.colourMask = m_defaultMaterial.colourMask & ~ColourMask.ALPHA;
				}
			}
		}

        public void Flush()
        {
			// Before any text is drawn no font is set, so there is nothing to flush.
			if (m_currentFont != null)
			{
				flush(m_currentFont);
			}
        }

		public void SetTransform( ref Matrix4 transform )
		{
            // Flushing first makes the new transform apply only to text drawn after this call.
            Flush();
			m_transform = transform;
			m_extraTransform = true;
		}

		public void ClearTransform()
		{
            Flush();
			m_extraTransform = false;
		}

		public void SetScissor( int x, int y, int width, int height )
		{
			Flush();
			m_scissor = true;
			m_scissorRectangle = (new Rectangle( x, y, width, height ));
		}

		public void ClearScissor()
		{
			Flush();
			m_scissor = false;
		}

		public void EndFrame()
		{
			// Resets the vertex buffer offset and the batch material index for the next frame;
			// glyphs still queued are not flushed here.
			m_frameFlushCount = 0;
            m_currentInstance = 0;
		}

		private void flush( Font font )
		{
			if (m_characterCount > 0)
			{
                // The screen pixel matrix is pushed onto GL's stack, combined with the level below
                // if there is one. Every push here is popped after drawing, so flush leaves the GL
                // stack depth as it found it.
                GL.PushMatrix(ref GL.screenPixelMatrix);
                if (m_extraTransform)
                {
                    // With an extra transform, the current top is multiplied by m_transform and
                    // pushed as a new level; that level is popped first below.
                    Matrix4 current = GL.current;
                    Matrix4 combine;
                    Matrix4.Multiply(ref current, ref m_transform, out combine);
                    GL.PushMatrix();
                    GL.current = combine;
                }

                // Copies this batch from index 0 of the CPU arrays into the vertex buffer starting
                // at m_frameFlushCount, so the batches of one frame sit end to end.
                m_vBuffer.SetVertices(0, m_positions, m_frameFlushCount, 0, m_characterCount * VERTS_PER_GLYPH);
                m_vBuffer.SetVertices(1, m_textureCoordinates, m_frameFlushCount, 0, m_characterCount * VERTS_PER_GLYPH);

                Material mat = get_next_instance_material();
				mat.mainTexture = font.texture;
				mat.color = m_currentColour;
				// The batch copies were made at construction, so alphaWrite reaches them here.
				mat.colourMask = m_defaultMaterial.colourMask;
				mat.scissor = m_scissor;
				if (m_scissor)
				{
					mat.scissorRectangle = m_scissorRectangle; 
				}
				else
				{
					mat.scissorRectangle = ms_defaultScissor;
				}
				// Draws only this batch's range: it starts at vertex m_frameFlushCount and covers
				// 6 vertices per glyph.
				RenderRequest.Render( Sce.PlayStation.Core.Graphics.DrawMode.Triangles, m_vBuffer, m_frameFlushCount, m_characterCount * VERTS_PER_GLYPH, 1.0f, mat );

                // After two 50-glyph batches the offset is 600.
                m_frameFlushCount += m_characterCount * VERTS_PER_GLYPH;
                if (m_extraTransform)
                {
                    GL.PopMatrix();
                }
                GL.PopMatrix();
                m_characterCount = 0;
            }
        }

        private Material get_next_instance_material()
        {
            // Past 20 batches it logs, and the batch gets a copy of its own, as earlier batches
            // of the frame are still waiting to be drawn with theirs.
            if (m_currentInstance >= MAX_BATCHES_PER_FRAME)
            {
                Debug.LogError("Increase MAX_BATCHES_PER_FRAME");
                return new Material(m_defaultMaterial);
            }

            // Hands out the pre-built materials in order; the index returns to 0 only in EndFrame.
            return m_instanceMaterials[m_currentInstance++];
        }

        private void write_vertices(ref Vector2 currentPos, GlyphMetric metric)
        {
            do_write_vertices(m_characterCount, m_positions, m_textureCoordinates, ref currentPos, metric);
        }

        private static void do_write_vertices(int currentChar, float[] positions, float[] textureCoordinates, ref Vector2 currentPos, GlyphMetric metric)
        {
            // Each glyph owns 12 floats in each array, so glyph 3 starts at index 36.
            int positionOffset = currentChar * DIMENSIONS * VERTS_PER_GLYPH;
            int textureOffset = currentChar * TEXTURE_DIMENSIONS * VERTS_PER_GLYPH;
            // Corner A is the pen shifted by bitmap_left and bitmap_top. Corner B lies
            // bitmap_width right of A and bitmap_height below A's y. Pen (10,20) with left 1, top
            // 12, width 8 and height 16 gives A (11,32) and B (19,16).
            Vector2 bottomLeft = currentPos;
            bottomLeft.x += metric.m_bitmap_left;
            bottomLeft.y += metric.m_bitmap_top;

            Vector2 topRight = bottomLeft;
            topRight.x += metric.m_bitmap_width;
            topRight.y -= metric.m_bitmap_height;

            // 1st triangle
            positions[positionOffset + 0] = bottomLeft.x;
            positions[positionOffset + 1] = bottomLeft.y;

            // Corner A takes (tUMin, tVMin) and corner B takes (tUMax, tVMax); the other corners
            // mix the two, so the texture rectangle maps directly onto the quad.
            textureCoordinates[textureOffset + 0] = metric.m_tUMin;
            textureCoordinates[textureOffset + 1] = metric.m_tVMin;

            positions[positionOffset + 2] = bottomLeft.x;
            positions[positionOffset + 3] = topRight.y;

            textureCoordinates[textureOffset + 2] = metric.m_tUMin;
            textureCoordinates[textureOffset + 3] = metric.m_tVMax;

            positions[positionOffset + 4] = topRight.x;
            positions[positionOffset + 5] = topRight.y;

            textureCoordinates[textureOffset + 4] = metric.m_tUMax;
            textureCoordinates[textureOffset + 5] = metric.m_tVMax;

            // 2nd triangle
            positions[positionOffset + 6] = bottomLeft.x;
            // The second triangle shares the A-B diagonal with the first and closes the quad
            // through corner (B.x, A.y).
            positions[positionOffset + 7] = bottomLeft.y;

            textureCoordinates[textureOffset + 6] = metric.m_tUMin;
            textureCoordinates[textureOffset + 7] = metric.m_tVMin;

            positions[positionOffset + 8] = topRight.x;
            positions[positionOffset + 9] = topRight.y;

            textureCoordinates[textureOffset + 8] = metric.m_tUMax;
            textureCoordinates[textureOffset + 9] = metric.m_tVMax;

            positions[positionOffset + 10] = topRight.x;
            positions[positionOffset + 11] = bottomLeft.y;

            textureCoordinates[textureOffset + 10] = metric.m_tUMax;
            textureCoordinates[textureOffset + 11] = metric.m_tVMin;
        }

		private void increment_character_count(Font font)
		{
			m_characterCount++;
			// Adds glyphs already flushed this frame to those queued; reaching 10000 throws, so at
			// most 9999 glyphs fit in one frame, within the vertex buffer's 60000 vertices.
			if (m_frameFlushCount / VERTS_PER_GLYPH + m_characterCount >= MAX_CHARACTERS_PER_FRAME)
			{
				throw new InvalidOperationException("Not enough characters exist to render the font for this frame");
			}
		}

		private void check_state(Font font)
		{
			// The (object) casts make this a reference comparison only.
			if ((object)m_currentFont != (object)font)
			{
				if (m_currentFont != null)
				{
					flush(m_currentFont);
				}
				m_currentFont = font;
			}
		}

        /// <summary>
        /// Read from Screen once, when the class is first initialized, and used whenever no scissor
        /// is set.
        /// </summary>
        private static Rectangle ms_defaultScissor = new Rectangle(0, 0, Screen.width, Screen.height);

        public static FontRenderer instance
        {
            get { return ms_instance; }
        }

        private Font m_currentFont;
        private Material m_defaultMaterial;
		private Material[] m_instanceMaterials = new Material[MAX_BATCHES_PER_FRAME];
        private VertexBuffer m_vBuffer;
        
        float[] m_positions;
        float[] m_textureCoordinates;

        private int m_frameFlushCount = 0;
		private int m_characterCount;

		private bool m_extraTransform = false;
		private Matrix4 m_transform;

		private bool m_scissor = false;
		private Rectangle m_scissorRectangle;

		private Color m_currentColour = Color.white;

		const int MAX_BATCHES_PER_FRAME = 20;
        const int MAX_CHARACTERS_PER_FRAME = 10000;

        private int m_currentInstance;

        /// <summary>
        /// Created during type initialization, after ms_defaultScissor, because static fields
        /// initialize in declaration order.
        /// </summary>
        private static readonly FontRenderer ms_instance = new FontRenderer();
    }

	public struct TextDimensions
	{
		public int width;
		public int height;
		public int ascender;

		/// <summary>
		/// Height minus ascender; in results from this file that is the deepest descender found.
		/// </summary>
		public int descender
		{
			get { return height - ascender; }
		}
	}
}
