/*
 * Describes a sound font preset, identified by bank and program, as key- and velocity-ranged zones
 * that each point to an instrument, plus an optional global zone. PlayNote looks up the zones
 * matching a note and velocity and hands each zone's instrument one shared set of playback
 * parameters.
 */
using System.Collections;
using UnityShim;

public class SoundPreset : PresetID
{
    private string m_name = null;
    private SoundFontRangedGenerators m_rangedZones = null;
    private SoundFontGenerators m_globalZone = null;

    public string Name { get { return m_name; } }

    public SoundPreset(string name, int bankNo, int programNo, SoundFontRangedGenerators rangedZones, SoundFontGenerators globalZone)
        : base(bankNo, programNo)
    {
        if (rangedZones == null) {
            Debug.LogError("Constructing Preset with no ranged zones");
        }
        m_name = name;
        m_rangedZones = rangedZones;
        m_globalZone = globalZone;
    }

    public override string ToString()
    {
        string s = "SoundPreset: (" + Bank + "," + Program + ")=" + Name + "\n";
        s += "Instruments:\n  ";
        s += m_rangedZones.ToString();
        if (m_globalZone != null) {
            s += "Globals:\n  ";
            s += m_globalZone.ToString();
        }
        return s;
    }

    public Instrument[] GetInstruments()
    {
        // Collects the instrument of every zone in order, skipping zones with none; an instrument
        // used by several zones appears once per zone.
        ArrayList instruments = new ArrayList();
        SoundFontGenerators[] allZones = m_rangedZones.GetData();
        foreach (SoundFontGenerators zone in allZones) {
            Instrument instrument = zone.GetObject(SoundFontGenerator.Instrument) as Instrument;
            if (instrument != null) {
                instruments.Add(instrument);
            }
        }
        return instruments.ToArray(typeof(Instrument)) as Instrument[];
    }

    /// <summary>
    /// This will play the note on the preset
    /// </summary>
    /// <param name="note">
    /// The note to play
    /// </param>
    /// <param name="velocity">
    /// The note on velocity (key pressed velocity)
    /// </param>
    /// <param name="volume">
    /// The current midi channel volume between 0 and 127
    /// </param>
    public void PlayNote(MidiNote note, int velocity, float volume, float pan, SampleReference.PlaySample play)
    {
        // One parameter object serves all matching zones: the global zone is set once and the
        // instrument zone is overwritten before each call, so each instrument sees the zone that
        // selected it.
        PlaybackParams par = new PlaybackParams(play);

        par.m_presetGlobal = m_globalZone;

        // Now play all notes that we need
        SoundFontGenerators[] lookupZones = m_rangedZones.Lookup(note.NoteNumber, velocity);
        foreach (SoundFontGenerators zone in lookupZones) {
            Instrument instrument = zone.GetObject(SoundFontGenerator.Instrument) as Instrument;
            if (instrument == null) {
                Debug.LogError("Preset: " + Name + " is not assigned an instrument in zone " + note.ToString() + "," + velocity);
                // A zone without an instrument is logged and skipped so the remaining layers still
                // play.
                continue;
            }
            par.m_presetInstrument = zone;
            instrument.PlayNote(par, note, velocity, volume);
        }
    }
}
