/*
 * Loads a texture file when the resource is instantiated and keeps optional texture meta-data
 * whose opaque flag is copied onto the loaded texture. Meta-data arrives either through the
 * GameXmlReader path, which parses a "meta" child, or through the XmlReader path. The XmlReader
 * path walks a fixed element sequence: Resource, meta, MetaData, then opaque, srcWidth and
 * srcHeight. IMeta.metaData and meta share one field, and the IMeta setter rejects any non-null
 * meta-data that is not a TextureMeta.
 */
using UnityShim;
using System;
using System.Xml;

/// <summary>
/// Texture file-based resource, with meta-data that defines whether the texture is opaque - needed by the renderer
/// </summary>
public class TextureResource : FileResource, IMeta, IGameXml
{
	#region Instance members
	private TextureMeta m_metaData;
	MetaData IMeta.metaData
	{
		get
		{
			return m_metaData;
		}

		set
		{
			// Null is accepted and clears the meta-data; any other MetaData subtype throws rather
			// than being turned into null by the cast below.
			if (value != null && value is TextureMeta == false)
			{
				throw new System.InvalidOperationException("Attempt to set non texture meta data to the texture");
			}

			m_metaData = value as TextureMeta;
		}
	}

	public TextureMeta meta
	{
		get
		{
			return m_metaData;
		}
		set
		{
			m_metaData = value;
		}
	}
	#endregion Instance members

	#region Type members		
	private enum Direction
	{
		HORIZONTAL,
		VERTICAL
	};
	#endregion Type members

	#region Construction
	/// <summary>
	/// Default construction
	/// </summary>
	public TextureResource()
	{
	}

	/// <summary>
	/// Named construction
	/// </summary>
	/// <param name="resourceName">Resource name</param>
	public TextureResource( string resourceName )
		: base(resourceName)
	{
	}
	#endregion

	#region Properties		
	/// <summary>
	/// The loaded texture
	/// </summary>
	public Texture2D texture
	{
		get
		{
			return instantiated_object as Texture2D;
		}
	}
	#endregion

	#region Methods

	#region XML and IGameXML methods

	/// <summary>
	/// Read from the System.Xml.Serialization code
	/// </summary>
	/// <param name="reader"></param>
	public override void ReadXml( XmlReader reader )
	{
		base.ReadXml(reader);
		// The base read leaves the reader on the element's attributes, so it must return to the
		// element before checking IsEmptyElement and reading child elements.
		reader.MoveToElement();

		bool wasEmpty = reader.IsEmptyElement;

		// An empty element has no meta child, so the current meta-data is left unchanged.
		if (!wasEmpty)
		{
			reader.ReadStartElement("Resource");
			reader.MoveToContent();

			reader.ReadStartElement("meta");
			reader.MoveToContent();
				reader.ReadStartElement("MetaData");
				reader.MoveToContent();

				TextureMeta readMeta = new TextureMeta();

				reader.ReadStartElement("opaque");
				reader.MoveToContent();
				readMeta.opaque = Convert.ToBoolean(reader.ReadContentAsString());
				reader.ReadEndElement();

				reader.ReadStartElement("srcWidth");
				reader.MoveToContent();
				readMeta.srcWidth = Convert.ToInt32(reader.ReadContentAsString());
				reader.ReadEndElement();

				reader.ReadStartElement("srcHeight");
				reader.MoveToContent();
				readMeta.srcHeight = Convert.ToInt32(reader.ReadContentAsString());
				reader.ReadEndElement();

				meta = readMeta;

				reader.ReadEndElement();
			reader.ReadEndElement();

			reader.ReadEndElement();
		}
	}
	#endregion Specific XML override

	#region Resource
	protected override void Instantiate()
	{
		Texture2D newTexture = null;

		{
			newTexture = Texture2D.FromFile( buildFullFileName );
		}
		// Without meta-data the texture keeps the opaque value it was loaded with.
		if (m_metaData != null)
		{
			newTexture.opaque = m_metaData.opaque;
			if (newTexture.opaque)
			{
				Debug.Log("Opaque texture found - w00t");
			}
		}

		instantiated_object = newTexture;

		base.Instantiate();
	}

	protected override string GetExtension()
	{
		return ".png";
	}

	#endregion

	/// <summary>
	/// This is called by the resource manager to check in with the resource system
	/// </summary>
	public static void Register()
	{
		TheResourceManager.instance.RegisterResource(typeof(TextureResource));
	}

	#endregion Methods
	#region IGameXml

	/// <summary>
	/// Meta-data comes from the "meta" child, parsed as a TextureMeta carrying opaque, srcWidth and
	/// srcHeight.
	/// </summary>
	public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML(reader);

		// read metadata
		meta = reader.ParseIGameXml<TextureMeta>("meta");
	}
	#endregion
}
