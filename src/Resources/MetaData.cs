/// <summary>
/// Everything that needs a piece of meta-data should inherit from this
/// </summary>
public abstract class MetaData : IGameXml
{
	#region IGameXml Members

	/// <summary>
	/// Reads nothing by default; derived types read their own fields.
	/// </summary>
	public virtual void ReadXML(GameXmlReader reader)
	{
	}

	#endregion
}
