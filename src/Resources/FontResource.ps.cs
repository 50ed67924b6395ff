/*
 * Describes a bitmap font built from a TrueType source. The directory XML fills in its pixel
 * height, character set and TrueType binding. Instantiate then loads the built font file from the
 * build output, and the font property returns it.
 */
using System;
using System.IO;
using UnityShim;
using SceIo    = Sce.PlayStation.Core.IO;

[Serializable]
public class FontResource : FileResource, IGameXml
{
    static public string extension { get { return "fon"; } }

    /// <summary>
    /// Registers the class under its lowercase type name, which is what the resource directory's
    /// element names are matched against.
    /// </summary>
    static public void Register()
    {
        TheResourceManager.instance.RegisterResource(typeof(FontResource));
    }

    public int pixelHeight
    {
        get { return m_pixelHeight; }
        set { m_pixelHeight = value; }
    }

    private int m_pixelHeight;
    private CharacterSet m_characterSet;
    private GenericResourceBinding<TrueTypeResource> m_trueType = new GenericResourceBinding<TrueTypeResource>();

    public CharacterSet characterSet
    {
        get { return m_characterSet; }
        set { m_characterSet = value; }
    }

    public GenericResourceBinding<TrueTypeResource> trueType
    {
        get { return m_trueType; }
        set { m_trueType = value; }
    }

    /// <summary>
    /// Null until Instantiate has stored a Font.
    /// </summary>
    public Font font{ get { return instantiated_object as Font; } }

    public FontResource()
    {
    }

    public FontResource(string resourceName)
        : base(resourceName)
    {
    }

    protected override void Instantiate()
    {
        // The path is buildPath, then outputFolder, then the resource name.
        string path = Path.Combine(TheResourceManager.buildPath, Path.Combine(outputFolder, name));

        Font font = Font.Load(path);



        instantiated_object = font;

        base.Instantiate();
    }

    public override void ForEachResourceBinding(Resource.BindingAction action)
    {
        // Base bindings are visited first, then the TrueType binding.
        base.ForEachResourceBinding(action);

        action(m_trueType);
    }

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);

        pixelHeight        = reader.ParseInt32("pixelHeight");

        characterSet       = reader.ParseEnum<CharacterSet>("characterSet");

        // Replaces the default binding created by the field initializer.
        trueType = reader.ParseCustom<GenericResourceBinding<TrueTypeResource>>("trueType");
    }
}
