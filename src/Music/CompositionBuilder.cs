/*
 * Base for builders that turn a source MIDI composition into a new Composition, supplying each
 * part's bars, optionally as remixes.
 */
using UnityShim;

internal abstract class CompositionBuilder {
    MidiComposition m_sourceComposition;

    public MidiComposition sourceComposition {
        get { return m_sourceComposition; }
    }

    public CompositionBuilder(MidiComposition sourceComposition) {
        m_sourceComposition = sourceComposition;
    }

    public abstract Bar GetBar(Part part, int barNo, bool isRemix);

    public abstract Composition CreateComposition();
}
