/*
 * Loads an sf2 file and builds a SoundFont from its bytes and the intermediate prefix, which
 * soundFont exposes; before instantiation soundFont is null. Register adds the type to the
 * resource manager, and XML reading adds nothing beyond the base class.
 */
using System;
using System.IO;

[Serializable()]
public class SoundFontResource : FileResource, IGameXml
{
    public static string extension { get { return "sf2"; } }

    public SoundFont soundFont { get { return instantiated_object as SoundFont; } }
    #region Initialization
    public SoundFontResource() { }
    public SoundFontResource(string resourceName)
        : base(resourceName) { }

    protected override void Instantiate()
    {
        base.Instantiate();
        byte[] data = File.ReadAllBytes(buildFullFileName);
        SoundFont instance = new SoundFont(data, intermediatePrefix);
        instantiated_object = instance;
    }

    public static void Register() {
        TheResourceManager.instance.RegisterResource(typeof(SoundFontResource));
    }

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
    }
    #endregion
}
