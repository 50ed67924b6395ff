/*
 * Sets up game content in one static call: Register runs each resource class's own Register, hands
 * GameXmlReader derived types and an alias, gives XmlManager a serializer per data type, and only
 * then has TheResourceManager load the resource directory.
 */
using UnityShim;
using Online;
using System.Xml.Serialization;

public static class BeatSliderResources
{
    public static void Register()
    {
        FontResource.Register();
        MaterialResource.Register();
        TextResource.Register();
        TextureResource.Register();
        MidiResource.Register();
        SoundFontResource.Register();
        WavResource.Register();
        SoundFontAscii.Register();
        TileGrooveLines.Register();

        // Each concrete class goes to GameXmlReader as a Type object, covering texture metadata,
        // both tile set classes and the GUI element classes.
        GameXmlReader.RegisterDerrivedType(typeof(TextureMeta));
        GameXmlReader.RegisterDerrivedType(typeof(TileSet));
        GameXmlReader.RegisterDerrivedType(typeof(TileSetNew));
        GameXmlReader.RegisterDerrivedType(typeof(GUIScreen));
        GameXmlReader.RegisterDerrivedType(typeof(GUIButton));
        GameXmlReader.RegisterDerrivedType(typeof(GUITexture));
        GameXmlReader.RegisterDerrivedType(typeof(GUILabel));
        GameXmlReader.RegisterDerrivedType(typeof(GUISlideShow));
        GameXmlReader.RegisterDerrivedType(typeof(GUITextBox));
        GameXmlReader.RegisterDerrivedType(typeof(GUIKeyboard));
        GameXmlReader.RegisterDerrivedType(typeof(GUIBoard));
        GameXmlReader.RegisterDerrivedType(typeof(GUIHighScores));

        // The alias uses HighScoreEntry's simple type name from Type.Name, which has no namespace,
        // paired with the shorter "Entry".
        GameXmlReader.RegisterClassAlias(typeof(HighScoreEntry).Name, "Entry");

        // Each serializer is built for the same type it is keyed by, including the primitive char
        // and the generic binding closed over WavResource.
        XmlManager.instance.RegisterSerializer(typeof(char), new XmlSerializer(typeof(char)));
        XmlManager.instance.RegisterSerializer(typeof(GlyphMetric), new XmlSerializer(typeof(GlyphMetric)));
        XmlManager.instance.RegisterSerializer(typeof(KerningPair), new XmlSerializer(typeof(KerningPair)));
        XmlManager.instance.RegisterSerializer(typeof(Vector2), new XmlSerializer(typeof(Vector2)));
        XmlManager.instance.RegisterSerializer(typeof(SoundEffect), new XmlSerializer(typeof(SoundEffect)));
        XmlManager.instance.RegisterSerializer(typeof(Font), new XmlSerializer(typeof(Font)));
        XmlManager.instance.RegisterSerializer(typeof(GenericResourceBinding<WavResource>), new XmlSerializer(typeof(GenericResourceBinding<WavResource>)));
        XmlManager.instance.RegisterSerializer(typeof(TileGrooveLines), new XmlSerializer(typeof(TileGrooveLines)));
        XmlManager.instance.RegisterSerializer(typeof(LevelSaveData), new XmlSerializer(typeof(LevelSaveData)));
        XmlManager.instance.RegisterSerializer(typeof(SaveData), new XmlSerializer(typeof(SaveData)));

        // The directory load runs last, after every reader type, alias and serializer above is
        // registered.
        TheResourceManager.instance.LoadResourceDirectory();
    }
}
