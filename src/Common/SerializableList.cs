/*
 * A list that reads itself from game XML as a run of item elements, each turned into a TValue by
 * GameXmlReader.DeSerialize. The plain XmlReader read throws, and writing emits nothing.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;

[System.Serializable]
public class SerializableList<TValue> : System.Collections.Generic.List<TValue>, IGameXml where TValue : IGameXml, new()
{
	public XmlSchema GetSchema()
	{
		return null;
	}

	public void ReadXml(XmlReader reader)
	{
		throw new NotImplementedException("serializablelist");
	}

	public void WriteXml(XmlWriter writer)
	{
	}

	public void ReadXML( GameXmlReader gameReader )
	{
		XmlReader reader = gameReader.reader;
		reader.MoveToContent();

		// Stops at the first end element without consuming it; items are appended after any
		// already in the list.
		while(reader.NodeType != XmlNodeType.EndElement) 
		{ 
    		reader.ReadStartElement("item"); 
			TValue ret = GameXmlReader.DeSerialize<TValue>(reader);
			Add( ret );
	    	reader.ReadEndElement(); 
			reader.MoveToContent(); 
		} 
	}
}
