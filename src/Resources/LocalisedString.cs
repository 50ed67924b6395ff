/*
 * Wraps an English key for the string table. Setting the text retires the old key and adds the new
 * one, and localised looks the key up in the current language. Dispose or the finalizer retires
 * the key once. Equals compares case-insensitively while the operators compare exactly, and XML
 * serialization stores only the English text.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

[Serializable]
public class LocalisedString : IDisposable, IXmlSerializable
{
    /// <summary>
    /// One shared instance holding empty text.
    /// </summary>
    static public readonly LocalisedString Empty    = new LocalisedString(string.Empty);

    public string english
    {
        get { return m_english; }
        set
        {
            // The old text is retired before the new one is added; null or empty old text is not
            // retired.
            if (!string.IsNullOrEmpty(m_english))
            {
                StringTable.instance.RetireString(m_english);
            }

            m_english = value;
            StringTable.instance.AddString(m_english);
        }
    }

    public string localised
    {
        get 
        {
            if (m_english == null)
            {
                return string.Empty;
            }
            // Text that is missing from the table comes back as the English itself.
            return StringTable.instance.GetString(m_english); 
        }
    }

    static public implicit operator LocalisedString(string english)
    {
        return new LocalisedString(english);
    }

    public LocalisedString(string english)
    {
        this.english = english;
    }

    public LocalisedString()
    {
        // Even the parameterless form passes through the setter, so AddString is called with the
        // empty text.
        english = string.Empty;
    }

    ~LocalisedString()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected void Dispose(bool isDisposing)
    {
        // The flag makes a second call do nothing.
        if (!m_disposed)
        {
            if (!string.IsNullOrEmpty(m_english))
            {
                StringTable.instance.RetireString(m_english);
            }

            // Only an explicit Dispose clears the text; after finalization m_english keeps its
            // value.
            if (isDisposing)
            {
                m_english = null;
            }

            m_disposed = true;
        }
    }

    static public bool operator ==(LocalisedString first, LocalisedString second)
    {
        if ((object) first == null && (object) second == null)
            return true;
        if ((object) first == null || (object) second == null)
            return false;
        // Ordinal and case-sensitive, unlike Equals, which ignores case; a disposed value equals
        // only another disposed one.
        return string.Equals(first.m_english, second.m_english);
    }

    static public bool operator !=(LocalisedString first, LocalisedString second)
    {
        return !(first == second);
    }

    public override bool Equals(object obj)
    {
        if (obj is string)
        {
            // Compare with ignoreCase set uses the current culture, so "Play" equals "PLAY".
            return (string.Compare(m_english, (string)obj, true) == 0);
        }

        if (obj is LocalisedString)
        {
            return (string.Compare(m_english, ((LocalisedString)obj).m_english, true) == 0);
        }
        return false;
    }

    /// <summary>
    /// Hash ignores case in the current culture, as Equals compares, so two values equal by
    /// Equals hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return StringComparer.CurrentCultureIgnoreCase.GetHashCode(m_english);
    }

    static public bool operator ==(LocalisedString first, string second)
    {
        // A null or empty string counts as equal to Empty; a null or disposed value equals no
        // other text.
        if (string.IsNullOrEmpty(second))
            return first == LocalisedString.Empty;
        return (object) first != null && string.Equals(first.m_english, second);
    }

    static public bool operator !=(LocalisedString first, string second)
    {
        return !(first == second);
    }

    public override string ToString()
    {
        // Returns the translated text, not the English key.
        return localised;
    }

#region IXmlSerializable members
    public void WriteXml(XmlWriter writer)
    {
        // Only the English key is written; translations come from the table when the text is read
        // back.
        writer.WriteString(m_english);
    }

    public void ReadXml(XmlReader reader)
    {
        // An empty element keeps the current text; it has no end tag, so it is read past.
        if (reader.IsEmptyElement)
        {
            reader.Read();
            return;
        }

        // Goes through the setter so the string table learns of the new text.
        english = reader.ReadString();

        reader.ReadEndElement();
    }

    public System.Xml.Schema.XmlSchema GetSchema()
    {
        return null;
    }
#endregion

#region Metadata
    private string m_english;

    private bool   m_disposed;
#endregion
}
