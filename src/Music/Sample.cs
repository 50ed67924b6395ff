/// \file Sample.cs
/// \brief The classes representing a sample ready to be played on a Synthesizer.
using UnityShim;

/// \brief A sample is a clip of audio at a particular note.
/// The sample when played back at the same note as the original sample clip, will give the impression of the clip has been recorded live
/// from the original intrument it was sampled from
/// However the sample in this case may be played back at any note (But most likely within a range), and the playback pitch
/// of the sample clip is automatically adjusted based on the note appropriately.
public class Sample
{
    /// <summary>  frequency ratio between two adjacent semitones </summary>
    public static float SEMI_TONE_FREQ_DIFFERENCE = Mathf.Pow(2f, 1f / 12);
    /// <summary>  inverse of the frequency ratio between two adjacent semitones </summary>
    public static float INV_SEMI_TONE_FREQ_DIFFERENCE = 1f / SEMI_TONE_FREQ_DIFFERENCE;


    private SoundEnginePSM.SoundClip m_audioClip;   ///< The audio clip that this sample represents
    private MidiNote m_clipNote;                    ///< the note of the clip

    /// <summary>
    /// Added to the recorded note, so a positive value means the recording sounds sharper than its
    /// note number.
    /// </summary>
    private int m_cents;                            ///< Fraction of a semitone to aid in tuning


    /// <summary> The constructor requires a source sound clip and also the pitch that the clip was sampled at or recorded at</summary>
    /// <param name="sourceClip">the sample as an audio clip</param>
    /// <param name="noteNumber">the note number that the sample was recorded at (this affects the pitch shifting of the sample when played at a higher or lower note)</param>
    /// <param name="noteCorrection">the number of cents to add to the noteNumber. This is used to correct recordings that have been tuned out of range</param>
    public Sample(SoundEnginePSM.SoundClip sourceClip, int noteNumber, int noteCorrection)
    {
        m_audioClip = sourceClip;
        // The recorded note is kept as a MidiNote so it can be subtracted straight from the
        // playback note.
        m_clipNote = new MidiNote(noteNumber);
        m_cents = noteCorrection;
    }
    /// <summary> The constructor requires a source sound clip and also the pitch that the clip was sampled at or recorded at</summary>
    /// <param name="sourceClip">The sample as an audio clip</param>
    /// <param name="sourceNote">The note as text sounds. eg "C4" to represent middle C</param>
    public Sample(SoundEnginePSM.SoundClip sourceClip, string sourceNote)
    {
        m_audioClip = sourceClip;
        m_clipNote = new MidiNote(sourceNote);
        // A note given as text carries no tuning correction, so playback is tuned only by
        // semitones.
        m_cents = 0;
    }
    /// <summary>Accessor to the audio clip</summary>
    /// <returns>the audio clip represented by this sample</returns>
    public SoundEnginePSM.SoundClip clip
    {
        get { return m_audioClip; }
    }

    /// <summary> Calculates the required play back pitch of the sample for the note that the sample should be played at </summary>
    /// <param name="playbackNote">The note that the sound is expected to be played at </param>
    /// <returns>A multiplier pitch to applied to the pitch of the distributed sample, to achieve the sound </returns>
    /// Note: The sample is a recording of a note using a particular instrument. Each value in playbackNote maps to a key on a MIDI instrument. 
    /// This sample then can be played back at various pitches by adjusting the pitch of the audioClip. 
    /// This method returns the required pitch of the audio clip, to achieve playback as if from the instrument at the note, playbackNote
    public float GetPlaybackPitch(MidiNote playbackNote)
    {
        // Subtracting the recorded note gives the shift in semitones, so a clip recorded at 60 and
        // played at 64 gives +4, which is +400 cents before tuning.
        int noteDiff = playbackNote - m_clipNote;   //The number of semitones from the recording note
        noteDiff *= 100;            // convert to cents
        // The correction is subtracted, so a clip with +50 cents correction played at its own note
        // gives -50 cents, a pitch of about 0.971.
        noteDiff -= m_cents;        // correct for tuning discrepancies (in cents)
        float newPitch = 1f;

        // Divide by 1200 in floating point, since integer division would round every shift under
        // an octave to zero. At +1200 cents the result is exactly 2, and at -1200 it is 0.5.
        newPitch = Mathf.Pow(2f, noteDiff / 1200f);

        return newPitch;
    }
}
//--- EOF ---//
