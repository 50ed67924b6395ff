/// <summary>
/// Pairs a sound source with the release time kept for it.
/// </summary>
public struct DirectSource
{
    public SoundEnginePSM.SoundSource soundSource;
    public float releaseTime;
}
