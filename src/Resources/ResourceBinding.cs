using System;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Binding to a single resource in another item - contains a reference to the named resource
/// </summary>
public class ResourceBinding : IXmlSerializable
{
	#region Properties


	[XmlIgnore]
	private Resource m_resource;

	[XmlIgnore]
	public virtual Resource resource
	{
		get
		{
			return m_resource;
		}

		set
		{
			m_resource = value;
		}
	}

	public virtual string name
	{
		get
		{
			// Empty when no resource is bound, as the setter takes it.
			return resource == null ? string.Empty : resource.name;
		}
	
		set
		{
			// The base binding cannot look a resource up by its name, so any non-empty name
			// throws; typed subclasses override this.
			if( string.IsNullOrEmpty( value ) == false )
			{
				throw new System.InvalidOperationException("Unable to instantiate a base resource from string");
			}
		}
	}
	#endregion Properties
	#region Methods
	#region IXmlSerializable Members
	void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
	{
		writer.WriteString(name);
	}

	void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
	{
		// An empty element leaves the binding unset; it has no end tag, so it is read past.
		if (reader.IsEmptyElement)
		{
			reader.Read();
			return;
		}

		string resourceName = reader.ReadString();
		// Empty text leaves the binding unset instead of going through the name setter.
		if (resourceName.Length > 0)
		{
			name = resourceName;
		}

		reader.ReadEndElement();
	}

	System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
	{
		// No schema defined yet - uses explicit serialization
		return null;
	}
	#endregion IXmlSerializable Members
	#region Pass-through methods exposed on the resource
	/// <summary>
	/// If the member is a resource, then activate it
	/// </summary>
	public virtual void Activate()
	{
		// An unbound binding is a no-op for both activation and deactivation.
		if (resource != null)
		{
			resource.Activate();
		}
	}

	/// <summary>
	///  If the member is a resource then deactivate it
	///  </summary>
	public virtual void Deactivate()
	{
		if (resource != null)
		{
			resource.Deactivate();
		}
	}
	#endregion
	#endregion Methods
}
