using UnityShim;
using System.Diagnostics;
using System.IO;
using Debugger = System.Diagnostics.Debugger;

/// <summary>
/// Midi file-based resource
/// </summary>
public class MidiResource : FileResource, IGameXml
{
	#region Methods
	#region Construction
	/// <summary>
	/// Default construction
	/// </summary>
	public MidiResource()
	{
	}

	/// <summary>
	/// Named construction
	/// </summary>
	/// <param name="resourceName">Resource name</param>
	public MidiResource(string resourceName)
		: base(resourceName)
	{
	}
	#endregion

	public byte[] midi
	{
		get
		{
			// Null until the resource has been activated.
			return this.instantiated_object as byte[];
		}
	}

	#region Resource
	protected override void Instantiate()
	{
		// Loads the raw bytes with no parsing; interpreting the MIDI data is left to the consumer.
		byte[] data = File.ReadAllBytes(this.buildFullFileName);
		instantiated_object = data;

		base.Instantiate();
	}
	#endregion

	/// <summary>
	/// This is called by the resource manager to check in with the resource system
	/// </summary>
	public static void Register()
	{
		// Makes MidiResource a type the manager can create.
		TheResourceManager.instance.RegisterResource(typeof(MidiResource));
	}

	#endregion

	#region IGameXml

	public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML(reader);
	}

	#endregion

}
