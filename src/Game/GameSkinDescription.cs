/*
 * Skin resource read from XML that holds a play head texture binding and a tint; MusicBoard builds
 * its play head material from both.
 */
using System;
using UnityShim;

[Serializable()]
public class GameSkinDescription : Resource, IGameXml
{
    public GenericResourceBinding<TextureResource> playHeadTexture
    {
        get { return m_playHeadTexture; }
        set { m_playHeadTexture = value; }
    }
    public Color playHeadTint
    {
        get { return m_playHeadTint; }
        set { m_playHeadTint = value; }
    }

    Color m_playHeadTint = Color.grey;
    /// <summary>
    /// Null until ReadXML or the setter assigns it, and the MusicBoard constructor reads
    /// playHeadTexture.resource.texture, so a skin must be read before a board is built with it.
    /// </summary>
    GenericResourceBinding<TextureResource> m_playHeadTexture;

    public override void ForEachResourceBinding(BindingAction action)
    {
        base.ForEachResourceBinding(action);
        action(m_playHeadTexture);
    }

    #region IGameXml Methods
    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
        playHeadTexture = reader.ParseCustom<GenericResourceBinding<TextureResource>>("playHeadTexture");
        playHeadTint = reader.ParseIGameXml<Color>("playHeadTint");
    }
    #endregion
}
