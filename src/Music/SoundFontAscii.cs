/*
 * Loads an sfa file as raw bytes without parsing; soundFont returns those bytes, or null before
 * instantiation. Register makes the type known to the resource manager.
 */
using System;
using System.IO;
using UnityShim;

[Serializable()]
public class SoundFontAscii : FileResource
{
    public static string extension { get { return "sfa"; } }

    public byte[] soundFont { get { return instantiated_object as byte[]; } }
    #region Initialization
    public SoundFontAscii() { }
    public SoundFontAscii(string resourceName)
        : base(resourceName) { }

    protected override void Instantiate()
    {
        byte[] data = File.ReadAllBytes(buildFullFileName);
        instantiated_object = data;
        base.Instantiate();
    }
    public static void Register() {
        TheResourceManager.instance.RegisterResource(typeof(SoundFontAscii));
    }
    #endregion
}
