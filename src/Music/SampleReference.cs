/// \file SampleReference.cs
/// \brief Classes for holding information on samples
/// Where a sample holds the actual sound clip and the actual means to play a note, the sample reference is for determining which sample to play

using UnityShim;

/// \brief The class holds information about a sample that is associted with a preset content
/// It does not hold the actual samples, but gives information about what samples to play to achieve the correct aural effects
public class SampleReference
{
    private string m_name;                          ///< The name of the sample
    private int m_sampleRate;                       ///< The actual sample rate of the sample
    private int m_key;                              ///< The note that the sample was played at during its recording. Used for pitch shifting the sample to the required pitch when being played back
    private int m_finetune;                         ///< Cents adjustment for adjusting the note to the actual frequency of a scale
    private int m_type;                             ///< The actual sample type. II for mono but may be for left and right channel recordings
    /// The type is implemented for preset files generated to store mono and the stereo samples. 
    /// Although this is not the original preset file specification, it was a design decision based on distributing preset files in a different format to SoundFont
    private SoundEnginePSM.SoundClip m_clip;
    private enum eValid
    {
        UNKNOWN,
        VALID,
        INVALID
    };
    private eValid m_valid;

    private SampleReference m_nextReference;                  /// Used to store a circular linked other samples, where there are multiple samples of the same pitch with different effects
    private SampleReference m_prevReference;                  /// Used to store a circular linked other samples, where there are multiple samples of the same pitch with different effects


    /// <summary>The name of the sample sub 'font'. Not much is used at this stage</summary>
    /// <returns> A string representing the name of the sample reeference usually All Presets</returns> 
    public string Name { get { return m_name;} }

    /// <summary>The sample rate e.g.48000</summary>
    /// <returns> An int that corresponds to the sample rate.</returns> 
    public int SampleRate {get {return m_sampleRate;}}

    /// <summary>The MIDI note/key that the sample was played at</summary>
    /// <returns> An int that corresponds to the MIDI note/key that the sample was played at.</returns> 
    public int Key {get {return m_key;}}

    /// <summary>The fine tune value</summary>
    /// <returns> Tuning value to adjust the key/tone to the correct note</returns> 
    public int FineTune {get {return m_finetune;}}

    /// <summary>Sample type. 
    /// The sample type is left/right/mono. 
    /// The type is implemented for preset files generated to store mono and the stereo samples. 
    /// Although this is not the original preset file specification, it was a design decision based on distributing preset files in a different format to SoundFont </summary>
    /// <returns> Value indicating if the audio clip is a left or right or mono channel clip</returns> 
    public int Type {get {return m_type;}}

    /// <summary>The audio clip of the sample</summary>
    /// <returns> The audio clip, or null when none has been assigned.</returns> 
    public SoundEnginePSM.SoundClip Clip {get {return m_clip;} set {m_clip = value;}}
    
    //Is the sample valid
    public bool Valid 
    { 
        get 
        { 
            // Having a clip is enough to count as valid, and the cached state is only checked when
            // no clip is assigned.
            if(m_clip != null) 
                return true; 

            // The result is computed once and cached. Assigning a clip later does not reset it,
            // but that case returns true above anyway.
            if (m_valid == eValid.UNKNOWN)
                check_valid();
            return m_valid == eValid.VALID;
        }
    }

    public bool verboseSampleMissingWarning = false;

    public SampleReference(string name, int sampleRate, int key, int fineTune, int type)
    {
        m_name = name;
        m_sampleRate = sampleRate;
        m_key = key;
        m_finetune = fineTune;
        m_type = type;
        m_clip = null;
        // Each reference starts as a ring of one, pointing to itself in both directions, so walks
        // over the list end at once.
        m_nextReference = m_prevReference  = this;
    }


    //Placeholder for getting a Sample Clip. The UNITY asset bundles are loading at strange times. We need to load the sample only when the bundle is downloaded.
    public void LoadSample()
    {
        Debug.Log("Loading Sample: " + Name);
    }

    public delegate void PlaySample(SoundEnginePSM.SoundClip clip,float pitch, float volume, float pan, bool needLoop, float releaseTime);
    public void PlayNote(PlaybackParams playback, MidiNote note, int velocity, float volume)
    {
        // The reference is stored on the playback before the clip is checked, so it is recorded
        // even when nothing plays.
        playback.m_sampleReference = this;

        if (TheAudioManager.instance.DebugSpam)
        {
            Debug.Log("SampleReference.PlayNote: " + 
                "pan(" + playback.Pan + ") " +
                "tuning(" + playback.Tuning + ")" +
                (playback.RootNote != null ? " rootNote(" +playback.RootNote.ToString() + ")" : "UNPITCHED") +
                " attenuation(" + playback.InitialAttenuation + ") " +
                "velocityVol(" + (velocity/127.0f) + ") " +
                "playVol(" + volume + ")"
                );        
        }

        if (m_clip != null)
        {
            //Volume check
            volume = volume * Mathf.Pow(velocity / 127f, TheAudioManager.instance.m_velocityVolumePower);
            // Attenuation is applied as a plain multiplier after the velocity curve. Velocity 127
            // leaves the volume unchanged, and velocity 0 gives silence.
            volume = volume * playback.InitialAttenuation;
            //Loop Control
            bool needLoop = false;
            // Only bit 0 of SampleModes decides looping, and the other bits are ignored here.
            if ((playback.SampleModes & 1) != 0)
            {
                needLoop = true;
            }
            //Determine Playback pitch
            MidiNote rootNote = playback.RootNote;
            if (rootNote == null)
                rootNote = note;
            // Tuning is added in semitones to the played note only. With no root note the two
            // notes are equal, so the pitch depends on Tuning alone, which suits unpitched sounds.
            float pitch = GetPlaybackPitch((note.NoteNumber + playback.Tuning), rootNote.NoteNumber);
            float release = playback.ReleaseTime;

            playback.play(m_clip, pitch, volume, playback.Pan, needLoop, release);
        }
        else
        {
            // With no clip, the Valid check runs, and it can compute and cache the validity of the
            // whole linked ring. The error is only logged when the verbose flag is set.
            if (!Valid)
            {
                if (verboseSampleMissingWarning)
                    Debug.LogError("Attempt to play back a sample '" + Name + "', without a clip");
            }
        }
    }

    /// <summary>
    /// Takes floats so a fractional tuning shift can be added to the played note. Notes 69 and 57
    /// give 0.5, one octave down.
    /// </summary>
    public static float GetPlaybackPitch(float playNote, float recordNote)
    {
        float noteDiff = (playNote - recordNote);            //playNote - recordNote; The number of semitones from the recording note
        float newPitch = 1f;

        newPitch = Mathf.Pow(2f, noteDiff / 12f);

        return newPitch;
    }


    /// <summary>Links another sample reference into this circular list of references</summary>
    /// <param name="other">the sample reference to link</param>
    public void Link(SampleReference other)
    {
        // Only this ring is searched for other. If other already belongs to a different ring, the
        // two rings are spliced together instead.
        for (SampleReference node = m_nextReference; node != this; node = node.m_nextReference)
        {
            if (node == other )
            {
                Debug.LogError("Attempting to link a sample reference, that is already linked" + Name + " & " + other.Name);
                return;
            }
        }
        // Other goes straight after this node. Its old predecessor is then pointed on to this
        // node's old successor, which closes the ring around both.
        m_nextReference.m_prevReference = other.m_prevReference;
        other.m_prevReference.m_nextReference = m_nextReference;
            
        m_nextReference = other;
        other.m_prevReference = this;
    }


    public delegate bool ValidityCheck(SampleReference sampRef);

    public override string ToString()
    {
        string returnStr = "SampleReference: Sample(" + m_name + ") SampleRate(" + SampleRate + ") Key(" + Key + ") FineTune(" + FineTune + ") \n  ";
        returnStr += base.ToString();
        return returnStr;
    }
    
    //
    // diganostic functions
    //

    private void check_valid()
    {
        // Only linked elements with a two-channel clip can make this reference valid. This
        // reference's own clip is never checked, because the walk starts at the next node.
        bool sampleValid = PerformValidityCheck((element) =>
        {
            if (element.m_clip != null && element.m_clip.channels == 2)
            {
                return true;
            }
            return false;
        }
        );

        if (sampleValid)
        {
            m_valid = eValid.VALID;
        }
        else
        {
            m_valid = eValid.INVALID;
        }

    }

    public bool PerformValidityCheck(ValidityCheck check)
    {
        bool is_valid = false;
        // A ring of one never enters the loop, so a lone reference without a clip is always
        // invalid.
        for (SampleReference node = m_nextReference; node != this; node = node.m_nextReference)
        {
            if (check(node))
            {
                int numLetters = 3;
                // Up to three trailing letters are dropped from the name before the prefix
                // comparison. With a name such as "PianoL", the prefix "Pia" must match. A name of
                // one letter gives an empty prefix, which every name matches. An empty name makes
                // Substring throw.
                numLetters = System.Math.Min(numLetters, Name.Length-1);
                if (node.Name.StartsWith(Name.Substring(0, Name.Length - numLetters)))
                {
                    is_valid = true;
                    break;
                }
            }
        }
        return is_valid;
    }
};

//--- EOF ---//
