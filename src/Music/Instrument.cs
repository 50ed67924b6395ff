/*
 * Holds a named sound-font instrument: ranged zones keyed by note and velocity, plus an optional
 * global zone. GetSamples gathers each ranged zone's sample reference. PlayNote plays the sample
 * of every zone matching the note, writing the global zone and current zone into the shared
 * PlaybackParams before each sample call.
 */
using System.Collections;

public class Instrument {
    string m_name;

    SoundFontRangedGenerators m_rangedZones;
    SoundFontGenerators m_globalZone;

    public string Name { get { return m_name; } }

    public Instrument(string name, SoundFontRangedGenerators rangedZones, SoundFontGenerators globalZone) {
        // Only logs; construction goes on with null zones.
        if(rangedZones == null)
            UnityShim.Debug.LogError("Constructing instrument with no ranged zones");
        m_name = name;
        m_rangedZones = rangedZones;
        m_globalZone = globalZone;
    }

    public SampleReference[] GetSamples() {
        var samples = new ArrayList();

        var rangedGenerators = m_rangedZones.GetData();
        foreach(var rg in rangedGenerators) {
            var sample = rg.GetObject(SoundFontGenerator.Sample) as SampleReference;
            if(sample != null)
                samples.Add(sample);
        }

        // Zones without a SampleReference are left out of the result.
        return (SampleReference[])samples.ToArray(typeof(SampleReference));
    }

    // Playnote takes the note, the velocity, and a volume adjust
    public void PlayNote(PlaybackParams playback, MidiNote note, int velocity, float volume) {
        if(TheAudioManager.instance.DebugSpam)
            UnityShim.Debug.Log("Instrument.Playnote: " + this.Name);
        // The same playback object is reused for every zone, so each sample's PlayNote sees the
        // zone set just before it.
        playback.m_instrumentGlobal = m_globalZone;

        var zones = m_rangedZones.Lookup(note.NoteNumber, velocity);
        // Several zones can match one note and velocity, and each one plays its own sample.
        foreach(var zone in zones) {
            var samplePtr = zone.GetObject(SoundFontGenerator.Sample) as SampleReference;
            if(samplePtr == null) {
                UnityShim.Debug.LogError("Instrument: " + Name + " is not assigned a sample in zone " + note.ToString() + "," + velocity);
                continue;
            }
            playback.m_instrumentSample = zone;
            samplePtr.PlayNote(playback, note, velocity, volume);
        }

    }

    public override string ToString() {
        string text = "Instrument: " + Name + "\n  ";
        text += m_rangedZones.ToString();
        if(m_globalZone != null)
            text += m_globalZone.ToString();
        text += base.ToString();

        return text;
    }
}
