/*
 * Holds the data of a TrueType source file. It registers like other resources and reads its pixel
 * height from directory XML. Instantiating it always throws, so it serves only as data, such as
 * the target of FontResource's TrueType binding.
 */
using System;
using SceIo   = Sce.PlayStation.Core.IO;




[Serializable]
public class TrueTypeResource : Resource, IGameXml
{
    static public string extension { get { return "ttf"; } }

    static public void Register()
    {
        TheResourceManager.instance.RegisterResource(typeof(TrueTypeResource));
    }

    public int pixelHeight;

    public TrueTypeResource()
    {
    }

    public TrueTypeResource(string resourceName)
        : base(resourceName)
    {
    }

    protected override void Instantiate()
    {
        throw new NotImplementedException("Attempt to instantiate a TrueType font in the game");
    }

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);

        pixelHeight = reader.ParseInt32("pixelHeight");
    }
}
