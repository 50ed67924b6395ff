/*
 * Maps each sound effect to a bound WAV resource and plays effects as one-shots through the shared
 * audio pool. Instantiate activates every binding and then publishes this object as the static
 * instance that PlayEffect reads. Retire withdraws that instance before deactivating, so
 * PlayEffect does nothing whenever no effect set is instantiated.
 */
using SoundEnginePSM;

public class SFX : Resource, IGameXml
{
    private static SFX instance = null;

    private SerializableDictionary<SoundEffect, GenericResourceBinding<WavResource>> _m_dictionary = new SerializableDictionary<SoundEffect, GenericResourceBinding<WavResource>>();

    public SerializableDictionary<SoundEffect, GenericResourceBinding<WavResource>> m_dictionary { get { return this._m_dictionary; } set { this._m_dictionary = value; } }

    public SFX()
    {
        base.name = "Sound Effects";
    }

    #region Resource functions
    /// <summary>
    /// This loads each WAV file and assigns it to the sound effect map
    /// </summary>
    protected override void Instantiate()
    {
        base.Instantiate();
        foreach (GenericResourceBinding<WavResource> rb in _m_dictionary.Values) {
            rb.Activate();
        }
        SFX.instance = this;
    }

    protected override void Retire()
    {
        SFX.instance = null;
        foreach (GenericResourceBinding<WavResource> rb in _m_dictionary.Values) {
            rb.Deactivate();
        }
        base.Retire();
    }

    public override void ForAllContainedResources(ResourceAction action)
    {
        base.ForAllContainedResources(action);
        foreach (GenericResourceBinding<WavResource> rb in _m_dictionary.Values) {
            // Bindings whose resource is not set are skipped rather than visited.
            if (rb.resource != null) {
                rb.resource.ForAllContainedResources(action);
            }
        }
    }
    #endregion

    public static void PlayEffect(SoundEffect effect)
    {
        if (SFX.instance != null) {
            if (effect == SoundEffect.None) {
                return;
            }
            // Effects with no entry, or whose clip is not loaded, are skipped without error.
            if (instance._m_dictionary.ContainsKey(effect)) {
                WavResource wav = (WavResource)instance._m_dictionary[effect];
                if (wav.soundClip != null) {
                    // Always plays at normal pitch and full volume, centred and not looped; the
                    // returned source is not kept here.
                    TheAudioManager.instance.PlayNote(wav.soundClip, 1.0f, 1.0f, 0.0f, false);
                }
            }
        }
    }

    public override void ReadXML(GameXmlReader reader)
    {
        base.ReadXML(reader);
        // Replaces the whole map with the one parsed from XML, so earlier bindings are dropped.
        _m_dictionary = reader.ParseIGameXml<SerializableDictionary<SoundEffect, GenericResourceBinding<WavResource>>>("m_dictionary");
    }
}
