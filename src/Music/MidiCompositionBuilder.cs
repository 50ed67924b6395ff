/// <summary>
/// Adapts a MidiComposition for the rebuild: every bar is returned straight from the source
/// composition whatever the remix flag says, and CreateComposition makes a new MidiComposition from
/// the source's division and bar count, the stored sound font, the requested bar count and the loop
/// count.
/// </summary>
internal class MidiCompositionBuilder : CompositionBuilder
{
    private SoundFont m_soundFont;
    private int m_barCount;
    private int m_gameplayLoopCount;
    public MidiCompositionBuilder(MidiComposition sourceComposition, SoundFont soundFont, int barCount, int gameplayLoopCount)
        : base(sourceComposition)
    {
        m_soundFont = soundFont;
        m_barCount = barCount;
        m_gameplayLoopCount = gameplayLoopCount;
    }
    public override Bar
    GetBar(Part part, int barNo, bool isRemix)
    {
        return sourceComposition.GetBar(part, barNo);
    }
    public override Composition
    CreateComposition()
    {
        return new MidiComposition(sourceComposition.Division, m_soundFont, m_barCount, sourceComposition.barCount, m_gameplayLoopCount);
    }
}
