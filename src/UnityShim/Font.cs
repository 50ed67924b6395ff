/*
 * Holds a bitmap font: glyph metrics per character, with texture coordinates into one atlas
 * texture, and kerning offsets keyed by ordered character pairs. Load reads the metrics and
 * kernings as XML through the serializer registered for Font in XmlManager. It then attaches a
 * luminance texture from a matching .png, because the texture is excluded from the XML. AddGlyph
 * and AddKerning build a font in code, and AddKerning also flags the second character's glyph.
 * Renderers call GetMetrics, then HasKerning and GetKerning only for flagged glyphs, as they walk
 * text.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Linq;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace UnityShim
{
    /// <summary>
    /// Metrics for one glyph, with a public property per field so XmlSerializer can read and write
    /// it. The m_t* values are the glyph's texture coordinates in the font texture, and the
    /// m_bitmap_* values place its quad relative to the pen.
    /// </summary>
    [Serializable]
    public class GlyphMetric
    {
        private float m_m_width;
        private float m_m_height;
        private float m_m_horiBearingX;
        private float m_m_horiBearingY;
        private float m_m_horiAdvance;
        private float m_m_vertBearingX;
        private float m_m_vertBearingY;
        private float m_m_vertAdvance;
        private float m_m_bitmap_left;
        private float m_m_bitmap_top;
        private float m_m_bitmap_width;
        private float m_m_bitmap_height;
        private float m_m_tUMin;
        private float m_m_tUMax;
        private float m_m_tVMin;
        private float m_m_tVMax;
        /// <summary>
        /// Set by Font.AddKerning when a kerning entry names this glyph as the second character;
        /// renderers skip the kerning lookup when it is false.
        /// </summary>
        private bool m_lookupKerning;

        public float m_width
        {
            get { return m_m_width; }
            set { m_m_width = value; }
        }

        public float m_height
        {
            get { return m_m_height; }
            set { m_m_height = value; }
        }

        public float m_horiBearingX
        {
            get { return m_m_horiBearingX; }
            set { m_m_horiBearingX = value; }
        }

        public float m_horiBearingY
        {
            get { return m_m_horiBearingY; }
            set { m_m_horiBearingY = value; }
        }

        public float m_horiAdvance
        {
            get { return m_m_horiAdvance; }
            set { m_m_horiAdvance = value; }
        }

        public float m_vertBearingX
        {
            get { return m_m_vertBearingX; }
            set { m_m_vertBearingX = value; }
        }

        public float m_vertBearingY
        {
            get { return m_m_vertBearingY; }
            set { m_m_vertBearingY = value; }
        }

        public float m_vertAdvance
        {
            get { return m_m_vertAdvance; }
            set { m_m_vertAdvance = value; }
        }

        public float m_bitmap_left
        {
            get { return m_m_bitmap_left; }
            set { m_m_bitmap_left = value; }
        }

        public float m_bitmap_top
        {
            get { return m_m_bitmap_top; }
            set { m_m_bitmap_top = value; }
        }

        public float m_bitmap_width
        {
            get { return m_m_bitmap_width; }
            set { m_m_bitmap_width = value; }
        }

        public float m_bitmap_height
        {
            get { return m_m_bitmap_height; }
            set { m_m_bitmap_height = value; }
        }

        public float m_tUMin
        {
            get { return m_m_tUMin; }
            set { m_m_tUMin = value; }
        }

        public float m_tUMax
        {
            get { return m_m_tUMax; }
            set { m_m_tUMax = value; }
        }

        public float m_tVMin
        {
            get { return m_m_tVMin; }
            set { m_m_tVMin = value; }
        }

        public float m_tVMax
        {
            get { return m_m_tVMax; }
            set { m_m_tVMax = value; }
        }

        public bool lookupKerning
        {
            get { return m_lookupKerning; }
            set { m_lookupKerning = value; }
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances while
        /// reading; every field starts at zero and lookupKerning at false.
        /// </summary>
        public GlyphMetric()
        {
        }

        /// <summary>
        /// Texture coordinates are taken in the order tuMin, tvMin, tuMax, tvMax, which differs
        /// from the field order, so callers pass both minima before both maxima.
        /// </summary>
        public GlyphMetric(float width, float height, float horiBearingX, float horiBearingY, float horiAdvance,
            float vertBearingX, float vertBearingY, float vertAdvance, float bitmapLeft, float bitmapTop,
            float bitmapWidth, float bitmapHeight, float tuMin, float tvMin, float tuMax, float tvMax)
        {
            m_width = width;
            m_height = height;
            m_horiBearingX = horiBearingX;
            m_horiBearingY = horiBearingY;
            m_horiAdvance = horiAdvance;
            m_vertBearingX = vertBearingX;
            m_vertBearingY = vertBearingY;
            m_vertAdvance = vertAdvance;
            m_bitmap_left = bitmapLeft;
            m_bitmap_top = bitmapTop;
            m_bitmap_width = bitmapWidth;
            m_bitmap_height = bitmapHeight;
            m_tUMin = tuMin;
            m_tUMax = tuMax;
            m_tVMin = tvMin;
            m_tVMax = tvMax;
            // A new glyph starts without kerning; AddKerning sets the flag later only if the glyph
            // is already in the font.
            lookupKerning = false;
        }
    }

    /// <summary>
    /// Ordered pair of characters used as the kerning key. The explicit layout puts the two 16-bit
    /// chars over the two halves of the 32-bit m_characterPair, so one integer compares and hashes
    /// both characters at once. ('A','V') and ('V','A') give different values.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct KerningPair
    {
        [FieldOffset(0)]
        public char m_char1;
        [FieldOffset(2)]
        public char m_char2;

        /// <summary>
        /// Overlaps both chars, so it is left out of the XML; only the two chars are written, and
        /// reading them back rebuilds this value.
        /// </summary>
        [FieldOffset(0)]
        [XmlIgnore]
        public uint m_characterPair;

        public KerningPair( char character1, char character2 )
        {
            // A struct constructor must assign every field before returning. Zeroing the combined
            // value first satisfies that, and the two char writes then fill in both halves.
            m_characterPair = 0;
            m_char1 = character1;
            m_char2 = character2;
        }

        public override bool Equals(Object obj) 
        {
            if (!(obj is KerningPair))
                return false;

            KerningPair kp = (KerningPair)obj;

            // Comparing the combined value is the same as comparing both characters, because the
            // two chars cover all 32 bits.
            if (m_characterPair != kp.m_characterPair)
                return false;

            return true;
        }

        public override int GetHashCode() 
        {
            // Consistent with Equals, so equal pairs hash alike in the kernings dictionary.
            return m_characterPair.GetHashCode();
        }
    }

    public class Font : UnityEngine.Object, IDisposable
    {
		/// <summary>
		/// Advance used for any character that has no glyph, both when measuring and when
		/// rendering; it stays 10 unless the XML or code sets spaceWidth.
		/// </summary>
		private const int DEFAULT_SPACE_WIDTH = 10;
        int m_spaceWidth = DEFAULT_SPACE_WIDTH;

        /// <summary>
        /// The Font constructor.
        /// </summary>
        public Font()
        {
            // Both tables start empty, so a font built in code can use AddGlyph and AddKerning at
            // once.
            glyphs = new SerializableDictionary<char, GlyphMetric>();
            kernings = new SerializableDictionary<KerningPair, Vector2>();
        }

        /// <summary>
        /// Destroys this instance.  Unmanaged clean up routine to be called from the Garbage Collector.
        /// </summary>
        ~Font()
        {
            // Finalizer path: passing false leaves the texture object untouched and only sets the
            // disposed flag.
            Dispose(false);
        }

        /// <summary>
        /// Gets whether this instance has been disposed.
        /// </summary>
        protected bool isDisposed
        {
            get { return m_isDisposed;  }
        }

        private static Font ms_defaultFont;
        public static Font defaultFont
        {
            get
            {
               // Loaded on first access and then cached; after Term clears the cache, the next
               // access loads the files again.
               if (ms_defaultFont == null)
               {
                   ms_defaultFont = Load("./defaults/DefaultFont");
               }
               return ms_defaultFont;
            }
        }


        /// <summary>
        /// Dispose this instance.  Called from user code to allow proper disposal of this object and all of its children/resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The texture is released only on an explicit Dispose (disposing true), and the flag turns
        /// any later call into a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if(disposing)
                {
                    // Dispose any children/resource objects
                    if (m_texture != null)
                    {
                        m_texture.Dispose();
                    }
                    m_texture = null;
                }
                m_isDisposed = true;
            }
        }

		/// <summary>
		/// Disposes the cached default font and clears the cache; if nothing was loaded, it only
		/// clears the field.
		/// </summary>
		static public void Term()
		{
			if( ms_defaultFont != null )
			{
				ms_defaultFont.Dispose();
			}
			ms_defaultFont = null;
		}


        /// <summary>
        /// Gets the glyphs.
        /// </summary>
        /// <value>The glyphs.</value>
        public SerializableDictionary<char, GlyphMetric> glyphs
        {
            get { return m_glyphs; }
            set { m_glyphs = value; }
        }

        /// <summary>
        /// Gets the kernings.
        /// </summary>
        /// <value>The kernings.</value>
        public SerializableDictionary<KerningPair, Vector2> kernings
        {
            get { return m_kernings; }
            set { m_kernings = value; }
        }

        /// <summary>
        /// Gets the width of the space.
        /// </summary>
        /// <value>The width of the space.</value>
        public int spaceWidth
        {
            // FontRenderer adds this to the pen for any character missing from glyphs, and also
            // drops kerning across that gap.
            get { return m_spaceWidth; }
            set { m_spaceWidth = value; }
        }

        /// <summary>
        /// Gets the height of the line.
        /// </summary>
        /// <value>The height of the line.</value>
        public int lineHeight
        {
            get { return m_lineHeight; }
            set { m_lineHeight = value; }
        }

        /// <summary>
        /// Gets the ascender.
        /// </summary>
        /// <value>The ascender.</value>
        public int ascender
        {
            get { return m_ascender; }
            set { m_ascender = value; }
        }

        /// <summary>
        /// Gets the descender.
        /// </summary>
        /// <value>The descender.</value>
        public int descender
        {
            get { return m_descender; }
            set { m_descender = value; }
        }

        /// <summary>
        /// Gets the texture.
        /// </summary>
        /// <value>The texture.</value>
        [XmlIgnoreAttribute]
        public Texture2D texture
        {
            // Not serialised; Load attaches it after reading the XML, and Dispose(true) disposes
            // it.
            get { return m_texture; }
            set { m_texture = value; }
        }

        /// <summary>
        /// Gets the size of the resource data.
        /// </summary>
        /// <value>The size of the resource data.</value>
        public int resourceSize
        {
            get
            {
                // Counts texels as width times height, so a 256 by 256 texture reports 65536; with
                // no texture it is 0.
                if (m_texture != null)
                {
                    return m_texture.width * m_texture.height;
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets the size of the managed data.
        /// </summary>
        /// <value>The size of the managed data.</value>
        public int managedSize
        {
            get
            {
                // Estimate from table sizes alone, at a fixed 19 per glyph and 12 per kerning: 100
                // glyphs and 10 kernings give 1900 + 120 = 2020.
                return glyphs.Count * 19 +
                kernings.Count * 12;
            }
        }
        /// <summary>
        /// Reads a font from the specified XML file.
        /// </summary>
        private static Font DeSerialise(String fileName)
        {
            // GetSerializer indexes its table directly, so this throws unless a serializer for
            // Font was registered with XmlManager beforehand.
            XmlSerializer serializer = XmlManager.instance.GetSerializer(typeof(Font));

            XmlReaderSettings readerSettings = new XmlReaderSettings();

            Font deserialisedFont;

            // The using block closes the file even when Deserialize throws on bad XML.
            using (XmlReader reader = XmlReader.Create(fileName, readerSettings))
            {
                deserialisedFont = (Font)serializer.Deserialize(reader);
            }

            return deserialisedFont;
        }

        /// <summary>
        /// fileName comes without an extension and names two sibling files: fileName.fon holds the
        /// XML and fileName.png holds the texture, read as single-channel luminance.
        /// </summary>
        public static Font Load(String fileName)
        {
            Debug.Log(String.Format("About to load Font {0}", fileName) );

            Font deserialisedFont = new Font();

            deserialisedFont = DeSerialise(fileName + ".fon");
            Texture2D importedTexture = Texture2D.FromFile(fileName + ".png", PixelFormat.Luminance);

            // The texture is set after reading because the XML never carries one.
            deserialisedFont.texture = importedTexture;

            return deserialisedFont;
        }

        /// <summary>
        /// Serialises this font.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public void Serialise(String fileName)
        {
            // Uses GetType(), so a subclass needs its own registered serializer. The texture is
            // not written, so a matching .png must exist separately for Load to read the result
            // back.
            XmlSerializer serializer = XmlManager.instance.GetSerializer(GetType());

            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;
            writerSettings.IndentChars = "  ";
            writerSettings.NewLineOnAttributes = true;

            using (XmlWriter writer = XmlWriter.Create(fileName, writerSettings))
            {
                serializer.Serialize(writer, this);
            }
        }

        /// <summary>
        /// Adds the glyph.
        /// </summary>
        /// <param name="character">The character.</param>
        /// <param name="metric">The metric.</param>
        public void AddGlyph(char character, GlyphMetric metric)
        {
            // Dictionary.Add throws ArgumentException if the character already has a glyph, so
            // each character can be added only once.
            glyphs.Add(character, metric);
        }

        /// <summary>
        /// Gets the metrics.
        /// </summary>
        /// <param name="character">The character.</param>
        /// <returns>A <see cref="GlyphMetric"/> instance.</returns>
        public GlyphMetric GetMetrics(char character)
        {
            GlyphMetric metric = null;

            // Returns null rather than throwing for characters without a glyph; renderers treat
            // null as a spaceWidth gap.
            if (glyphs.ContainsKey(character))
            {
                metric = glyphs[character];
            }

            return metric;
        }

        /// <summary>
        /// Adds the kerning.
        /// </summary>
        /// <param name="char1">The char1.</param>
        /// <param name="char2">The char2.</param>
        /// <param name="kerning">The kerning.</param>
        public void AddKerning(char char1, char char2, Vector2 kerning)
        {
            // Throws ArgumentException if the same ordered pair is added twice. Only an existing
            // glyph for the second character is flagged, so glyphs must be added before their
            // kernings, or renderers never look the pair up.
            kernings.Add(new KerningPair(char1, char2), kerning);

            if (glyphs.ContainsKey(char2))
            {
                glyphs[char2].lookupKerning = true;
            }
        }

        /// <summary>
        /// Determines whether there is a kerning for the specified char pair.
        /// </summary>
        /// <param name="charPair">The char pair.</param>
        /// <returns>
        /// 	<c>true</c> if the specified char pair has kerning; otherwise, <c>false</c>.
        /// </returns>
        public Boolean HasKerning(KerningPair charPair)
        {
            // Callers check this first, because GetKerning indexes the table and throws
            // KeyNotFoundException for a missing pair.
            return kernings.ContainsKey(charPair);
        }

        /// <summary>
        /// Gets the kerning.
        /// </summary>
        /// <param name="charPair">The char pair.</param>
        /// <returns>A <see cref="Vector2"/> instance.</returns>
        public Vector2 GetKerning(KerningPair charPair)
        {
            return kernings[charPair];
        }

        private SerializableDictionary<char, GlyphMetric> m_glyphs;
        private SerializableDictionary<KerningPair, Vector2> m_kernings;
        private int m_lineHeight;
        private int m_ascender;
        private int m_descender;
        private Texture2D m_texture;
        private bool m_isDisposed;
    }
}
