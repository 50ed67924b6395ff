/// <summary>
/// Texture meta data (opaque etc...)
/// </summary>
public class TextureMeta : MetaData, IGameXml
{
	#region Properties
	private bool m_opaque = false;
	public bool opaque
	{
		get
		{
			return m_opaque;
		}
		set
		{
			m_opaque = value;
		}
	}

	// We need to keep track of the original width and height of the image so that we can
	// keep our UV's simple - i.e., if we scale the image down in our texture (making either
	// width or height odd-valued, we need to be with even-valued UV's).
	private int m_srcWidth = -1;
	public int srcWidth
	{
		get
		{
			return m_srcWidth;
		}
		set
		{
			m_srcWidth = value;
		}
	}

	private int m_srcHeight = -1;
	public int srcHeight
	{
		get
		{
			return m_srcHeight;
		}
		set
		{
			m_srcHeight = value;
		}
	}
	#endregion Properties
	#region Methods
	#region IGameXML
	public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML(reader);
		opaque = reader.ParseBoolean("opaque");

		srcWidth = reader.ParseInt32("srcWidth");
		srcHeight = reader.ParseInt32("srcHeight");
	}
	#endregion
	#endregion Methods
}
