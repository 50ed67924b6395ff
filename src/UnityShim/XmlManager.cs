/*
 * Process-wide registry with one XmlSerializer per type. Registering a type twice, or fetching an
 * unregistered one, throws, so registration must come before Font or SerializableDictionary reads
 * or writes XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

public class XmlManager
{
    private Dictionary<Type, XmlSerializer> m_serialisers;

    public static XmlManager instance
    {
        get { return s_instance; }
    }

    private XmlManager()
    {
        m_serialisers = new Dictionary<Type, XmlSerializer>();
    }

    public void RegisterSerializer(Type type, XmlSerializer serializer)
    {
        m_serialisers.Add(type, serializer);
    }

    public XmlSerializer GetSerializer(Type type)
    {
        return m_serialisers[type];
    }
		
    private static readonly XmlManager s_instance = new XmlManager();
}
