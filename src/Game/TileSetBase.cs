/*
 * An abstract tile-set resource that tracks one static current set. Instantiating a set makes it
 * current, and retiring the current set clears it, so the most recently instantiated set wins and
 * current can be null. Subclasses supply the size and the scissor handling.
 */
using System;
using System.Xml.Serialization;
using UnityShim;

[Serializable]
public abstract class TileSetBase : Resource, IGameXml
{
	protected override void Instantiate()
	{
		base.Instantiate();
		SetActive();
	}

	protected override void Retire()
	{
		// The current set is cleared only when the set being retired is the current one, so
		// retiring an older set leaves a newer one in place.
		if (this == s_currentSet)
			s_currentSet = null;
		base.Retire();
	}

    public abstract int width { get; }

    public abstract int height { get; }

	public void SetActive()
	{
		s_currentSet = this;
	}

    public abstract void SetScissor(int x, int y, int width, int height);
    public abstract void ClearScissor();

    [XmlIgnore]
    public virtual float dimCorrect
    {
        // The base class reports 1 and ignores assignments, so only a subclass can change this
        // value.
        get { return 1.0f; }
        set { }
    }

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
    }

    public static TileSetBase current { get { return s_currentSet; } }

    private static TileSetBase s_currentSet = null;
}
