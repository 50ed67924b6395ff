using UnityShim;

public class PlaybackParams : System.ICloneable
{
    /// <summary>
    /// Pan is stored as -500..500, so 250 gives 0.5.
    /// </summary>
    private const int PAN_MAX = 500;
    /// <summary>
    /// Fine tuning is in cents, so 50 gives 0.5 semitone.
    /// </summary>
    private const int FINE_TUNING_RANGE = 100; // plus or minus
    /// <summary>
    /// Coarse tuning is in semitones and is clamped to ±120.
    /// </summary>
    private const float COARSE_TUNING_LIMIT = 120f; // plus or minus

    public SoundFontGenerators m_presetGlobal;
    public SoundFontGenerators m_presetInstrument;
    public SoundFontGenerators m_instrumentGlobal;
    public SoundFontGenerators m_instrumentSample;
    public SampleReference m_sampleReference;
    /// <summary>
    /// Callback that starts playback of the sample.
    /// </summary>
    public SampleReference.PlaySample play;

    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public float Pan
    {
        get
        {
            // We have to have all of our shtuff available to run
            // the pan controls
            sanity_check("Pan");
            int val = get_value(SoundFontGenerator.Pan);

            // int.MaxValue is the marker for a value that is unset at every level.
            if (val == int.MaxValue) // Unset
            {
                val = 0;
            }
            float rv = (float)val / (float)PAN_MAX;
            // Let's make sure the value is not insane
            rv = Mathf.Clamp(rv, -1.0f, 1.0f);
            return rv;
        }
    }

    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public float FineTuning
    {
        get
        {
            // We have to have all of our shtuff available
            sanity_check("FineTuning");
            int val = get_value(SoundFontGenerator.FineTune);

            if (val == int.MaxValue) // Unset
            {
                val = 0;
            }
            float rv = (float)val / (float)FINE_TUNING_RANGE;
            return rv;
        }
    }

    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public float CoarseTuning
    {
        get
        {
            // We have to have all of our shtuff available
            sanity_check("CoarseTuning");
            int val = get_value(SoundFontGenerator.CoarseTune);

            if (val == int.MaxValue) // Unset
            {
                val = 0;
            }
            float rv = (float)val;
            rv = Mathf.Clamp(rv, -COARSE_TUNING_LIMIT, COARSE_TUNING_LIMIT);
            return rv;
        }
    }
    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public float Tuning
    {
        get
        {
            // We have to have all of our shtuff available
            sanity_check("Tuning");

            // The sum is in semitones. For example, coarse 2 with fine 50 gives 2.5.
            float rv = FineTuning + CoarseTuning;

            return rv;
        }
    }
    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public MidiNote RootNote
    {
        get
        {
            // We have to have all of our shtuff available
            sanity_check("RootNote");

            MidiNote rv = null;
            // The root key override is read only from the instrument levels and is not added to
            // the preset, so the sample key is used only when both are unset.
            int val = get_instrument_value(SoundFontGenerator.OverridingRootKey);

            if (val == int.MaxValue) // Unset
            {
                val = m_sampleReference.Key;
            }
            // A negative key gives a null root note rather than a MidiNote.
            if (val >= 0)
            {
                rv = new MidiNote(val);
            }
            return rv;
        }
    }
    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public uint SampleModes
    {
        get
        {
            // We have to have all of our shtuff available
            sanity_check("SampleModes");
            int val = get_instrument_value(SoundFontGenerator.SampleModes);

            if (val == int.MaxValue) // Unset
            {
                val = 0;
            }
            return (uint)val;
        }
    }
    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public float InitialAttenuation
    {
        get
        {
            // We have to have all of our shtuff available
            sanity_check("InitialAttenuation");
            int val = get_value(SoundFontGenerator.InitialAttenuation);

            if (val == int.MaxValue) // Unset
            {
                val = 0;
            }
            // Value is in tens of DB, therefore positives
            // aren't really allowed
            float aval = ((float)val) * TheAudioManager.instance.SOUNDBLASTER_DRIVER_DECIBEL_CONVERSION / 10.0f;
            // Converts decibels to a linear gain: 10^(-dB/20). For example, 6 dB gives about 0.5.
            float rv = Mathf.Pow(10, -(aval / 20));

            return rv;
        }
    }

    /// <summary>
    /// Uses currently available values to create a parameter
    /// </summary>
    public float ReleaseTime
    {
        get
        {
            // We have to have all of our shtuff available
            sanity_check("ReleaseVolEnv");
            float rv;
            int val = get_value(SoundFontGenerator.ReleaseVolEnv);

            if (val == int.MaxValue) // Unset
            {
                // -1 marks an unset release, and it never comes out of the formula below.
                rv = -1; // play all the way through
            }
            else
            {
                // Timecents to seconds: 2^(v/1200), so 0 gives 1 s and -1200 gives 0.5 s.
                rv = Mathf.Pow(2,((float)val) / 1200.0f);
            }
            return rv;
        }
    }

    public PlaybackParams(SampleReference.PlaySample play)
    {
        this.play = play;
    }
    #region ICloneable Members

    public object Clone()
    {
        // A shallow copy, so the clone shares the generator and sample objects.
        return MemberwiseClone();
    }

    #endregion

    /// <summary>
    /// Needs the preset instrument, the instrument sample and the sample reference. Both global
    /// levels may be null.
    /// </summary>
    public void sanity_check(string paramName)
    {
        if (m_presetInstrument == null)
        {
            throw new System.Exception("Preset not defined, reading parameter " + paramName);
        }
        if (m_instrumentSample == null)
        {
            throw new System.Exception("Instrument not defined, reading parameter " + paramName);
        }
        if (m_sampleReference == null)
        {
            throw new System.Exception("Sample not defined, reading parameter " + paramName);
        }
    }

    /// <summary>
    /// The local level wins, and the global level is used only when the local value is unset.
    /// </summary>
    private int get_preset_value(SoundFontGenerator type)
    {
        int rv = m_presetInstrument.GetIntValue(type);
        if (rv == int.MaxValue && m_presetGlobal != null)
        {
            rv = m_presetGlobal.GetIntValue(type);
        }
        return rv;
    }
    private int get_instrument_value(SoundFontGenerator type)
    {
        int rv = m_instrumentSample.GetIntValue(type);
        if (rv == int.MaxValue && m_instrumentGlobal != null)
        {
            rv = m_instrumentGlobal.GetIntValue(type);
        }
        return rv;
    }
    private int get_sample_value(SoundFontGenerator type)
    {
        int rv = int.MaxValue;
        switch (type)
        {
            case SoundFontGenerator.FineTune:
                rv = m_sampleReference.FineTune;
                break;
            default:
                break;
        }
        return rv;
    }
    /// <summary>
    /// Preset, instrument and sample values add together as offsets, and unset levels are skipped.
    /// For example, preset 10 with instrument 20 gives 30. The result stays int.MaxValue only when
    /// all three are unset.
    /// </summary>
    private int get_value(SoundFontGenerator type)
    {
        int rv = int.MaxValue;
        int presetValue = get_preset_value(type);
        int instrumentValue = get_instrument_value(type);
        int sampleValue = get_sample_value(type);

        if (presetValue != int.MaxValue)
        {               
            rv = presetValue;
        }
        if (instrumentValue != int.MaxValue)
        {
            if (rv != int.MaxValue)
            {
                rv += instrumentValue;
            }
            else
            {
                rv = instrumentValue;
            }
        }
        if (sampleValue != int.MaxValue)
        {
            if (rv != int.MaxValue)
            {
                rv += sampleValue;
            }
            else
            {
                rv = sampleValue;
            }
        }
        return rv;
    }

}
