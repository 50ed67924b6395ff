/*
 * Keeps a list of resources named by type and name, binds each entry to a live resource, then
 * activates them one per idle update. Setup first matches entries against resources contained
 * under a root resource, then fills the remaining gaps from the resource manager, and warns about
 * any entry still unmatched. Teardown unsubscribes and deactivates the entries activated so far,
 * last first. Entries are structs, so each change is written back into the list by index.
 */
using System;
using System.Xml.Serialization;
using UnityShim;

[Serializable]
public struct PreloadEntry : IGameXml
{
	//
	// Members
	//
	private string m_typeName;
	public string typeName { get { return m_typeName; } set { m_typeName = value; } }
	private string m_resName;
	public string resName { get { return m_resName; } set { m_resName = value; } }

	/// <summary>
	/// Bound resource; it stays null until Setup matches the entry.
	/// </summary>
	internal Resource resource;
	//
	// Constructors
	//
	public PreloadEntry( string typeName, string resName )
	{
		m_typeName = typeName;
		m_resName = resName;
		resource = null;
	}
	//
	// Overides
	//
	public override bool Equals(object obj)
	{
		if (obj is PreloadEntry)	
		{
			PreloadEntry thee = (PreloadEntry)obj;
			// Equality uses only the type and resource names, not the bound resource.
			return (typeName == thee.typeName) && (resName == thee.resName);
		}
		return false;
	}
	
	public override int GetHashCode()
	{
		return typeName.GetHashCode() ^ resName.GetHashCode();
	}
	//
	// Implements IGameXml
	//
	public void ReadXML(GameXmlReader reader)
	{
		typeName = reader.ParseString("typeName");
		resName = reader.ParseString("resName");
	}
}

[Serializable]
public class Preloads : Resource, IGameXml
{
	/* Default Constructor
	*/
	public Preloads() : base()
	{
		name = "Preloads";
	}

	/* Setup preloads - scrapes resources that are fully described
	 */
	public void Setup( Resource rootResource )
	{
		scrape_preloads( rootResource );
		scrape_file_preloads();
		report_missing();
		
		// Activation happens one entry per idle update, so preloading is spread across frames
		// instead of stalling one. A second Setup leaves one subscription.
		GUISlideShow.OnIdleUpdate -= load_next_resource;
		GUISlideShow.OnIdleUpdate += load_next_resource;
		m_activateIdx = 0;
	}

	public void Teardown()
	{
		GUISlideShow.OnIdleUpdate -= load_next_resource;
		// Only entries below m_activateIdx have been reached by load_next_resource, so only those
		// are deactivated.
		for ( int i = m_activateIdx - 1; i >= 0; i-- )
		{
			if ( preloads[i].resource != null )
				preloads[i].resource.Deactivate();
		}

		m_activateIdx = 0;
	}

	/* Access to the preloads array
	 */
	public SerializableList<PreloadEntry> preloads { get { return m_preloads; } set { m_preloads = value; } }
	private SerializableList<PreloadEntry> m_preloads = new SerializableList<PreloadEntry>();

	private void scrape_preloads( Resource baseResource )
	{
		baseResource.ForAllContainedResources( test_resource );
	}

	private void scrape_file_preloads()
	{
		for ( int i = 0; i < preloads.Count; i++ )
		{
			PreloadEntry entry = preloads[i];
			System.Type type = TheResourceManager.instance.GetTypeFromName( entry.typeName );
			// Entries already bound by the contained-resource scrape are skipped, so those
			// bindings take priority over the resource manager.
			if ( entry.resource == null && type != null && TheResourceManager.instance.ContainsResource( type, entry.resName ) )
			{
                entry.resource = TheResourceManager.instance.GetResource( type, entry.resName );
                // entry is a copy of the struct; without this write-back the binding would be
                // lost.
                preloads[i] = entry;
			}
		}
	}

	private void report_missing()
	{
		foreach ( PreloadEntry entry in preloads )
		{
			if ( entry.resource == null )
			{
				Debug.LogWarning( "Unable to match PRELOAD Resource: " + entry.typeName + ":" + entry.resName );
			}
		}
	}

	private void test_resource( Resource resource )
	{
		string typeName = resource.GetType().Name;
		string resName = resource.name;
		for ( int i = 0; i < preloads.Count; i++ )
		{
			PreloadEntry entry = preloads[i];
			// Matches the runtime type's short name and the resource name, ignoring case. The
			// first matching entry wins, so a later duplicate entry stays unbound by this pass.
			if ( string.Compare( entry.typeName, typeName, true ) == 0 && string.Compare( entry.resName, resName, true ) == 0 )
			{
				entry.resource = resource;
				preloads[i] = entry;
				return;
			}
		}
	}

	private int m_activateIdx;
	private void load_next_resource( object sender, EventArgs args )
	{
		// After the last entry the handler stays subscribed but does nothing until Teardown.
		if ( m_activateIdx < preloads.Count )
		{
			if ( preloads[m_activateIdx].resource != null )
			{
				// REFERENCED to stop release
				Debug.Log( "PRELOADING: " + preloads[m_activateIdx].typeName + ":" + preloads[m_activateIdx].resName );
				preloads[m_activateIdx].resource.Activate();
				// Every resource contained in the preloaded one is also flagged persistant.
				preloads[m_activateIdx].resource.ForAllContainedResources( res =>
					{
						res.persistant = true;
					}
					);
			}
			// The index advances even for unbound entries, so a missing resource does not stall
			// the rest.
			m_activateIdx++;
		}
	}
	//
	// Implements IGameXml
	//
	public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML(reader);
		
		preloads = reader.ParseIGameXml<SerializableList<PreloadEntry>>("preloads");
	}
}
