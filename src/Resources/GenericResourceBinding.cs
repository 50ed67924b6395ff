/*
 * Gives a binding typed access to a resource of type TResource. Setting the name looks the
 * resource up in the resource manager by type and name. The typed property and the implicit
 * conversion cast the bound resource back to TResource.
 */
using System.Xml.Serialization;

//=============================================================================
// Generic version of a binding - used to patch the xml string to a resource load
//=============================================================================
public class GenericResourceBinding<TResource> : ResourceBinding
    where TResource : Resource
{
	[XmlIgnore]
	public override string name
	{
		get
		{
			return base.name;
		}

		set
		{
			// For TrueTypeResource the name is dropped and no resource is bound.
			if (typeof( TResource ) != typeof( TrueTypeResource ) )
			{
				base.resource = TheResourceManager.instance.GetResource( typeof(TResource), value );
			}
		}
	}

	public TResource resource
	{
		get
		{
			return base.resource as TResource;
		}
		
		set
		{
			base.resource = value;
		}
	}
		
	public static implicit operator TResource( GenericResourceBinding<TResource> binding )
	{
		return binding.resource;
	}

}
