/*
 * Loads a MIDI file into a source composition, splits its parts into gameplay rows and background
 * parts starting at a bar offset, and builds the composition that actually plays. The
 * constructor's order matters: missing patches are filled in first, the builder then supplies the
 * background bars, and the playable composition is assembled last. Gameplay tracks are added first
 * and background tracks after them, so background part i is track GameplayParts.Length + i, which
 * the muting methods rely on. Play, Stop and a counted Pause drive that composition, OnUpdate
 * forwards updates to it, and Term drops every reference.
 */
using System;
using System.Collections.Generic;
using Sanford.Threading;
using Sanford.Multimedia.Midi;

public class Music
{
	
	/// <summary>
    /// Parts are tracks and channels that are being used for gameplay 
    /// and not background
    /// </summary>
    private Part[] m_gameplayParts;
    /// <summary>
    /// Parts that are just being used for background music
    /// </summary>
    private Part[] m_backgroundParts;

    private SoundFont m_soundFont;
    private MidiComposition m_sourceComposition;
    private Composition m_currentComposition;
    private CompositionBuilder m_compositionBuilder;
    /// <summary>
    /// First source bar used; gameplay and background bar lookups add it to their own zero-based
    /// bar index.
    /// </summary>
    private int m_startBarOffset;
    private int m_barCount;
    private int m_backgroundBarCount;
    /// <summary>
    /// Number of whole gameplay loops that fit into the background bars.
    /// </summary>
    private int m_gameplayLoopCount;
    private int m_rowCount;
    /// <summary>
    /// Indexed [bar, background part], where bar counts from the start offset.
    /// </summary>
    private Bar[,] m_backgroundBars;

    private bool m_isPlaying;
    private int m_pausePos;
    /// <summary>
    /// Depth of nested Pause(true) calls; playback resumes only when it drops back to zero.
    /// </summary>
    private int m_pauseCount;
    /// <summary>
    /// Time signature and tempo are read at the start bar and applied to the whole built
    /// composition.
    /// </summary>
    private TimeSig m_sourceTimeSig;
    private int m_sourceTempo;

    public int gameplayLoopCount
    {
        get { return m_gameplayLoopCount; }
    }
    /// <summary>
    /// The getter reports true when no composition is built; the setter needs a built composition.
    /// </summary>
    public bool Repeat
    {
        get
        {
            if (m_currentComposition == null)
            {
                return true;
            }
            return m_currentComposition.Repeat;
        }
        set
        {
            m_currentComposition.Repeat = value;
        }
    }
    /// <summary>
    /// Returns the source composition loaded from the file, not the one that plays; that one is
    /// CurrentComposition.
    /// </summary>
    public Composition Composition
    {
        get { return m_sourceComposition; }
    }

    public Composition CurrentComposition
    {
        get { return m_currentComposition; }
    }

    public Part[] GameplayParts
    {
        get { return m_gameplayParts; }
    }

    public Part[] BackgroundParts
    {
        get { return m_backgroundParts; }
    }

    /// <summary>
    /// Reports 0 whenever m_isPlaying is false, which includes the time while paused.
    /// </summary>
    public int CurrentPosition
    {
        get
        {
            int rv = 0;
            if (m_isPlaying)
            {
                rv = m_currentComposition.CurPos;
            }
            return rv;
        }
    }

    public int Length
    {
        get
        {
            return m_currentComposition.Length;
        }
    }

    /// <summary>
    /// Asks the composition directly, so it can differ from m_isPlaying.
    /// </summary>
    public bool Playing
    {
        get
        {
            bool rv = false;
            if (m_currentComposition != null)
            {
                rv = m_currentComposition.Playing;
            }
            return rv;
        }
    }

    /// <summary>
    /// Loads the midi file and builds the composition that plays it back.
    /// </summary>
    /// <param name="midiFile"></param>
    /// <param name="sf"></param>
    /// <param name="numBars"></param>
    /// <param name="isRemix"></param>
    /// <param name="startBarOffset"></param>
    public Music(byte[] midiFile, SoundFont sf, int startBarOffset, int numBars, int numRows, bool isRemix)
    {
        m_soundFont = sf;
		m_startBarOffset = startBarOffset;
        m_barCount = numBars;
        m_rowCount = numRows;
        m_isPlaying = false;

        m_sourceComposition = new MidiComposition(midiFile, m_soundFont);
        m_sourceTimeSig = m_sourceComposition.GetTimeSignatureAtBar(m_startBarOffset);
        m_sourceTempo = m_sourceComposition.GetTempoAtBar(m_startBarOffset);
        // Example: a 40-bar source with offset 8 gives 32 background bars, and 8 bars per loop
        // gives 4 loops. The division is integer, so 34 bars would also give 4, and numBars of 0
        // throws DivideByZeroException.
        m_backgroundBarCount = m_sourceComposition.barCount - startBarOffset;
        m_gameplayLoopCount = m_backgroundBarCount / m_barCount;
        UnityShim.Debug.Log(string.Format("Music is in {0}/{1} and has {2} bars",
            m_sourceTimeSig.Numerator, m_sourceTimeSig.Denominator, m_backgroundBarCount));


        m_gameplayParts =
            m_sourceComposition.PickGameplayParts(m_rowCount, numBars, m_startBarOffset, true);
        m_backgroundParts =
            m_sourceComposition.PickBackgroundParts(m_rowCount, numBars, m_startBarOffset, m_gameplayParts);

        // Runs before the builder and track creation so every part has a patch by the time they
        // use it.
        CheckPatches();
        m_compositionBuilder = new DirectCompositionBuilder(
            m_sourceComposition, m_soundFont, m_barCount, m_gameplayLoopCount, isRemix, m_gameplayParts);
        ActivateSamples();
        UnityShim.Debug.Log("Getting background parts");
        // Needs the builder created above, and create_current_composition needs the bars it fills.
        GetBackgroundBars();
        UnityShim.Debug.Log("Naming parts");
        NameParts();
        UnityShim.Debug.Log("Creating current composition");
        create_current_composition();
        UnityShim.Debug.Log("Music setup");
    }

    /// <summary>
    /// Resets the pause depth, so earlier Pause(true) calls are forgotten.
    /// </summary>
    public void Play(int playCount)
    {
        m_pauseCount = 0;
        if (m_currentComposition != null)
        {
            m_currentComposition.Play(playCount);
        }
        m_isPlaying = true;
    }

    public void Stop()
    {
        if (m_currentComposition != null)
        {
            m_currentComposition.Stop();
        }
        m_isPlaying = false;
        m_pauseCount = 0;
    }

    /// <summary>
    /// Pauses nest. Example: two Pause(true) calls followed by one Pause(false) leave the depth at
    /// 1 and the music stopped; the second Pause(false) resumes. An extra Pause(false) logs a
    /// warning, resets the depth to 0 and still resumes if not playing.
    /// </summary>
    public void Pause(bool pause)
    {
        if (m_currentComposition != null)
        {
            if (pause)
            {
                // if play is requested && playback is not paused
                if (m_currentComposition.Playing)
                {
                    m_pausePos = m_currentComposition.CurPos;
                    m_currentComposition.Stop();
                    m_isPlaying = false;
                }
                m_pauseCount++;
                UnityShim.Debug.Log("Music: Pause: " + m_pauseCount);
            }
            else
            {
                m_pauseCount--;
                UnityShim.Debug.Log("Music: UnPause: " + m_pauseCount);
                if (m_pauseCount < 0)
                {
                    UnityShim.Debug.LogWarning("The music has been resumed more times than it has been paused");
                }
                if (m_pauseCount <= 0)
                {
                   // The saved position is reset to 0 when it falls outside 0 to Length - 1.
                   if (!is_valid_position(m_pausePos))
                    {
                        m_pausePos = 0;
                    }
                    if (! m_currentComposition.Playing)
                    {
                        // Restarts using the composition's own play count.
                        m_currentComposition.Play(m_currentComposition.PlayCount);
                    }
                    m_isPlaying = true;
                    m_pauseCount = 0;
                }
            }
        }
    }

    /// <summary>
    /// Disposes the built composition and drops every reference; afterwards Playing reports false
    /// and Repeat reports true.
    /// </summary>
    public void Term()
    {
        if (m_currentComposition != null)
        {
            m_currentComposition.Dispose();
            m_currentComposition = null;
        }
        m_gameplayParts = null;
        m_backgroundParts = null;
        m_soundFont = null;
        m_sourceComposition = null;
        m_currentComposition = null;
        m_compositionBuilder = null;
        m_backgroundBars = null;
    }

    /// <summary>
    /// Activates the sound font samples for every patch listed by the source composition.
    /// </summary>
    public void ActivateSamples()
    {
        UnityShim.Debug.Log("Trying to activate samples, base on " + this.Composition.Patches.Length + " patches");
        m_soundFont.ActivateSamples(this.Composition.Patches);
    }
    public void DeActivateSamples()
    {
        UnityShim.Debug.Log("Trying to deactivate samples, base on " + this.Composition.Patches.Length + " patches");
        // The audio manager is reset before the same patch list is deactivated.
        TheAudioManager.instance.Reset();
        m_soundFont.DeActivateSamples(this.Composition.Patches);
    }
    public void PersistResources()
		{
			m_soundFont.PersistSamples( this.Composition.Patches );
		}

    public void OnUpdate()
    {
        if (m_currentComposition != null)
        {
            m_currentComposition.Update();
        }
    }

    /// <summary>
    /// Using the m_backgroundBars array and the m_gameplayBars array
    /// construct the composition that will play back the music
    /// </summary>
    private void create_current_composition()
    {
        // The composition is built from the builder and given the tempo and time signature of the
        // start bar.
        Composition composition = m_compositionBuilder.CreateComposition();

        UnityShim.Debug.Log("Setting tempo");
        composition.SetTempo(m_sourceTempo);
        composition.SetTimeSignature(m_sourceTimeSig);

        UnityShim.Debug.Log("Setting gameplay parts");
        int track;
        // Gameplay tracks get patch, volume and pan from their parts, but no bars are added to
        // them here.
        foreach (Part part in m_gameplayParts)
        {
            track = composition.AddTrack(true);
            composition.SetTrackPatch(track, part.Patch);
            composition.SetTrackVolume(track, part.MidiVolume);
            composition.SetTrackPan(track, part.MidiPan);
        } 
        
        UnityShim.Debug.Log("Setting background");
        // Background track partNo gets all its bars, and composition bar i comes from source bar i
        // plus the start offset.
        for (int partNo = 0; partNo < m_backgroundParts.Length; partNo++)
        {
            int backgroundTrack = composition.AddTrack(false);
            composition.SetTrackPatch(backgroundTrack, m_backgroundParts[partNo].Patch);
            composition.SetTrackVolume(backgroundTrack, m_backgroundParts[partNo].MidiVolume);
            composition.SetTrackPan(backgroundTrack, m_backgroundParts[partNo].MidiPan);
            for (int i = 0; i < m_backgroundBarCount; i++)
            {
                composition.AddBar(i, backgroundTrack, m_backgroundBars[i, partNo]);
            }
        }
        UnityShim.Debug.Log("Assigning to current");
        // The old composition is disposed only once the new one is built, so an exception while
        // building leaves the old one in place.
        if (m_currentComposition != null) 
        { 
            m_currentComposition.Dispose(); 
            m_currentComposition = null; 
        }
        m_currentComposition = composition;
    }

    /// <summary>
    /// Goes through the compositor and returns the bar.
    /// </summary>
    /// <param name="columnNo"></param>
    /// <param name="rowNo"></param>
    /// <returns></returns>
    public Bar GetBar(int columnNo, int rowNo, bool isRemix)
    {
        // Column numbers count from the start offset: with an offset of 8, column 2 reads source
        // bar 10 of that row's gameplay part.
        return m_compositionBuilder.GetBar(m_gameplayParts[rowNo], m_startBarOffset + columnNo, isRemix);
    }

    #region private helper functions

    /// <summary>
    /// The first passes record, per MIDI channel, the patch of the parts that have one, with later
    /// parts overriding earlier ones and background parts overriding gameplay parts. The later
    /// passes give each part without a patch the recorded patch of its channel, sharing that same
    /// PresetID instance, or else a default: bank 128 program 0 on the percussion channel and bank
    /// 0 program 0 on others.
    /// </summary>
    private void CheckPatches()
    {
        // Indexed by channel, so every part's channel must lie in 0..15.
        PresetID[] midiChannels = new PresetID[MidiNote.MIDI_MAX_CHANNELS];
        foreach (Part curPart in m_gameplayParts)
        {
            if (curPart.Patch != null)
            {
                midiChannels[curPart.Channel] = curPart.Patch;
            }
        }
        foreach (Part curPart in m_backgroundParts)
        {
            if (curPart.Patch != null)
            {
                midiChannels[curPart.Channel] = curPart.Patch;
            }
        }

        foreach (Part curPart in m_gameplayParts)
        {
            if (curPart.Patch == null)
            {
                if (midiChannels[curPart.Channel] != null)
                {
                    curPart.Patch = midiChannels[curPart.Channel];
                }
                else
                {
                    UnityShim.Debug.LogWarning("No patch available for part:" + curPart.ToString() + " assigning default");
                    if (curPart.Channel == MidiNote.PERCUSSION_CHANNEL)
                    {
                        curPart.Patch = new PresetID(128, 0);
                    }
                    else
                    {
                        curPart.Patch = new PresetID(0, 0);
                    }
                }
            }
        }
        foreach (Part curPart in m_backgroundParts)
        {
            if (curPart.Patch == null)
            {
                if (midiChannels[curPart.Channel] != null)
                {
                    curPart.Patch = midiChannels[curPart.Channel];
                }
                else
                {
                    UnityShim.Debug.LogWarning("No patch available for part:" + curPart.ToString() + " assigning default");
                    if (curPart.Channel == MidiNote.PERCUSSION_CHANNEL)
                    {
                        curPart.Patch = new PresetID(128, 0);
                    }
                    else
                    {
                        curPart.Patch = new PresetID(0, 0);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Builds the background array.
    /// </summary>
    private void GetBackgroundBars()
    {
        // Each background bar is fetched through the builder with the remix flag off.
        m_backgroundBars = new Bar[m_backgroundBarCount, m_backgroundParts.Length];
        for (int track = 0; track < m_backgroundParts.Length; track++)
        {
            for (int bar = 0; bar < m_backgroundBarCount; bar++)
            {
                m_backgroundBars[bar, track] =
                    m_compositionBuilder.GetBar(m_backgroundParts[track], bar + m_startBarOffset, false);
            }
        }
    }

    private void NameParts()
    {
        NameParts(m_gameplayParts);
        NameParts(m_backgroundParts);
    }
    private void NameParts(Part[] parts)
    {
        foreach (Part part in parts)
        {
            NamePart(part);
        }
    }

    /// <summary>
    /// Falls back from the track name to the instrument name and then to "Unknown Track", so every
    /// part ends up with a name.
    /// </summary>
    private void NamePart(Part part)
    {
        part.TrackName = m_sourceComposition.GetTrackName(part.Track, part.Channel);
        if (part.TrackName == null)
        {
            part.TrackName = m_sourceComposition.GetInstrumentName(part.Track, part.Channel);
        }
        if (part.TrackName == null)
        {
            part.TrackName = "Unknown Track";
        }
    }

    /// <summary>
    /// Valid positions run from 0 up to Length - 1 of the current composition.
    /// </summary>
    private bool is_valid_position(int musicPos)
    {
        bool isValidPos = false;
        if ((musicPos >= 0) && (musicPos < m_currentComposition.Length))
        {
            isValidPos = true;
        }
        return isValidPos;
    }


    #endregion

    #region texture layer muting support

    /// <summary>
    /// Groups the background parts by MIDI track, with tracks in ascending order, and picks one
    /// with a modulo. Example: background tracks 2, 5 and 7 with an argument of 4 give 4 % 3 = 1,
    /// so track 5 stays audible. With no background parts the modulo divides by zero, and a
    /// negative argument gives a negative index that the key list rejects.
    /// </summary>
    public void SetBackgroundMuting(int backingTrackToUnmute)
    {
        // We mute all of the background tracks,
        // except the channels of one midi track.
        Part[] bt = BackgroundParts;
        SortedList<int, List<int>> distinctTrackToChannelMapping = new System.Collections.Generic.SortedList<int, List<int>>();
        foreach (Part p in bt)
        {
            if (!distinctTrackToChannelMapping.ContainsKey(p.Track))
            {
                distinctTrackToChannelMapping.Add(p.Track, new List<int>());
            }
            distinctTrackToChannelMapping[p.Track].Add(p.Channel);
        }
        UnityShim.Debug.Log(string.Format("Found {0} disctint backing tracks.", distinctTrackToChannelMapping.Count));
        int targetTrack = backingTrackToUnmute % distinctTrackToChannelMapping.Count;
        int midiTrackToUnmute = distinctTrackToChannelMapping.Keys[targetTrack];
        UnityShim.Debug.Log(string.Format(
            "Based on {0} unlocked levels, we're picking track {1} which is MIDI track {2}",
            backingTrackToUnmute, targetTrack, midiTrackToUnmute));
        List<int> channelsToUnmute = distinctTrackToChannelMapping.Values[targetTrack];

        // Background tracks come after all gameplay tracks in the built composition, so their
        // indices are offset by this count.
        int gpOffset = GameplayParts.Length;

        // First mute all background parts
        for (int i = 0; i < bt.Length; i++)
        {
            CurrentComposition.MuteTrack(gpOffset + i, true);
        }
        // Next unmute specific midi tracks
        for (int i = 0; i < channelsToUnmute.Count; i++)
        {
            // Array.IndexOf compares with Part.Equals, which checks only track and channel, so the
            // invalid preset and the zero volume and pan do not stop a match.
            Part p = new Part(midiTrackToUnmute, channelsToUnmute[i], PresetID.INVALID_PRESET, 0, 0);
            int btToActuallyUnmute = Array.IndexOf(bt, p);
            if (btToActuallyUnmute >= 0)
            {
                UnityShim.Debug.Log(string.Format(
                "Enabling backing track: {0}, with channel {1}",
                gpOffset + btToActuallyUnmute, channelsToUnmute[i]));
                CurrentComposition.MuteTrack(gpOffset + btToActuallyUnmute, false);
            }
        }
    }
    /// <summary>
    /// Clears muting on every background track, using the same offset past the gameplay tracks.
    /// </summary>
    public void UnmuteAllBackground()
    {
        int gpOffset = GameplayParts.Length;
        for (int i = 0; i < BackgroundParts.Length; i++)
        {
            CurrentComposition.MuteTrack(gpOffset + i, false);
        }
    }

    #endregion
}
