/*
 * A Dictionary that reads and writes itself as XML. Each entry is an item element holding a key
 * element and a value element, each serialised with the XmlSerializer that XmlManager holds for
 * its type. Serializers for TKey and TValue must be registered before any read or write, or
 * GetSerializer throws.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

[XmlRoot("dictionary")]
public class SerializableDictionary<TKey, TValue>
    : Dictionary<TKey, TValue>, IXmlSerializable, IGameXml
{
    #region IXmlSerializable Members

    /// <summary>
    /// Returning null is the usual IXmlSerializable choice when no schema is offered.
    /// </summary>
    public XmlSchema GetSchema()
    {
        return null;
    }

    /// <summary>
    /// Deserializes this instance.
    /// </summary>
    /// <param name="reader">The reader.</param>
    public void ReadXml(XmlReader reader)
    {
        XmlSerializer keySerialiser = XmlManager.instance.GetSerializer(typeof(TKey));
        XmlSerializer valueSerialiser = XmlManager.instance.GetSerializer(typeof(TValue));

        // Whitespace before the element is skipped first, so the empty flag is read from the element.
        if (reader.NodeType == XmlNodeType.Whitespace)
        {
            reader.MoveToContent();
        }
        // An empty dictionary element has no end tag, so reading stops right after its start
        // element.
        bool wasEmpty = reader.IsEmptyElement;
        reader.ReadStartElement();
        if (wasEmpty)
            return;

        reader.MoveToContent();

        while (reader.NodeType != XmlNodeType.EndElement)
        {
            reader.ReadStartElement("item");

            reader.ReadStartElement("key");
            TKey key = (TKey)keySerialiser.Deserialize(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("value");
            TValue value = (TValue)valueSerialiser.Deserialize(reader);
            reader.ReadEndElement();

            // Add throws on a repeated key, so a file with duplicate keys fails to load.
            this.Add(key, value);
            reader.ReadEndElement();   // Read	  end of <item>
            reader.MoveToContent();
        }
        reader.ReadEndElement();
    }

    /// <summary>
    /// Serializes this instance.
    /// </summary>
    /// <param name="writer">The writer.</param>
    public void WriteXml(XmlWriter writer)
    {
        XmlSerializer keySerialiser = XmlManager.instance.GetSerializer(typeof(TKey));
        XmlSerializer valueSerialiser = XmlManager.instance.GetSerializer(typeof(TValue));

        // Writes the items only; the outer element comes from the XmlSerializer that called
        // WriteXml.
        foreach (TKey key in Keys)
        {
            writer.WriteStartElement("item");

            writer.WriteStartElement("key");
            keySerialiser.Serialize(writer, key);
            writer.WriteEndElement();

            writer.WriteStartElement("value");
            TValue value = this[key];
            valueSerialiser.Serialize(writer, value);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Unlike ReadXml, this starts inside the outer element and consumes neither its start tag nor
    /// its end tag. It stops on the first end element and leaves the reader there for the caller.
    /// </summary>
    public void ReadXML(GameXmlReader gameReader)
    {
        XmlReader reader = gameReader.reader;
        XmlSerializer keySerialiser = XmlManager.instance.GetSerializer(typeof(TKey));
        XmlSerializer valueSerialiser = XmlManager.instance.GetSerializer(typeof(TValue));

        reader.MoveToContent();

        while (reader.NodeType != XmlNodeType.EndElement)
        {
            reader.ReadStartElement("item");

            reader.ReadStartElement("key");
            TKey key = (TKey)keySerialiser.Deserialize(reader);
            reader.ReadEndElement();

            reader.ReadStartElement("value");
            TValue value = (TValue)valueSerialiser.Deserialize(reader);
            reader.ReadEndElement();

            this.Add(key, value);
            reader.ReadEndElement();   // Read	  end of <item>
            reader.MoveToContent();
        }
    }

    #endregion
}
