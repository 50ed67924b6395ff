/*
 * Abstract base for a playable piece of music made of tracks of bars, holding a sound font
 * reference, disposal state and repeat settings. Subclasses supply playback, positions in MIDI
 * ticks and editing, while the base derives measure numbers from CurPos, Length and MeasureLength.
 * Setting Repeat to false arms StopMeasure at the next measure, and Play with Repeat off sets it
 * to measure 1.
 */
using System;
using UnityShim;

// represents a piece of music
public abstract class Composition : IDisposable {
    SoundFont m_soundFont;
    bool m_disposed;

    //////////////////////////////////////////////////////////////////////////
    //
    //  Construction and Destruction
    //
    public Composition(SoundFont soundFont) {
        m_soundFont = soundFont;
    }

    ~Composition() {
        Dispose(false);
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    //////////////////////////////////////////////////////////////////////////
    //
    //  Properties
    //

    public abstract PresetID[] Patches { get; }

    public abstract bool Playing { get; }
	
	// these next are midi ticks
    public abstract int CurPos { get; set; }

    public abstract int Length { get; }     // midi ticks

    public abstract int MeasureLength { get; }

    protected SoundFont soundFont {
        get { return m_soundFont; }
        set { m_soundFont = value; }
    }

    protected bool isDisposed {
        get { return m_disposed; }
    }

    public bool Repeat {
        get { return m_repeat; }
        set {
            m_repeat = value;
            if (m_repeat) {
                // Repeating puts PlayCount and StopMeasure back to -1, the values both fields
                // start with.
                PlayCount = -1;
                StopMeasure = -1;
            } else {
                PlayCount = 0;
                // Turning repeat off mid-play schedules the stop at the measure after the current
                // one, which wraps to 0 from the last measure.
                StopMeasure = NextMeasure;
            }
        }
    }
    bool m_repeat = true;

    public int PlayCount {
        get { return m_playCount; }
        set {
            m_playCount = value;
        }
    }
    int m_playCount = -1;

    public int StopMeasure {
        get { return m_stopMeasure; }
        set {
            Debug.Log("Stopping at measure: " + value);
            m_stopMeasure = value;
        }
    }
    int m_stopMeasure = -1;

    public int CurrentMeasure {
        // Integer division: CurPos 1900 with MeasureLength 960 gives measure 1; a zero
        // MeasureLength throws.
        get { return CurPos / MeasureLength; }
    }

    public int NextMeasure {
        get {
            int retVal = CurrentMeasure + 1;
            // With 4 measures, current measure 3 gives 4, which wraps to 0.
            if (retVal >= NumMeasures) {
                retVal = 0;
            }
            return retVal;
        }
    }

    public int NumMeasures {
        // A partial final measure is dropped: Length 4000 with MeasureLength 960 gives 4.
        get { return Length / MeasureLength; }
    }

    //////////////////////////////////////////////////////////////////////////
    //
    //  Methods
    //
    public abstract void Resume();

    public abstract void Stop();

    public virtual void Play(int playCount) {
        PlayCount = playCount;
        if (!Repeat) {
            // Non-repeating playback stops at measure 1 whatever the current position.
            StopMeasure = 1;
        }
    }

    public virtual void Update() {
	}
    public abstract void MuteTrack(int trackIdx, bool mute);

    protected virtual void Dispose(bool dispose) {
        if (!m_disposed) {
            if (dispose) {
                // Only the reference is dropped and the font itself is not disposed; the finalizer
                // path skips this step.
                m_soundFont = null; // not our property
            }
            m_disposed = true;
        }
    }

    public abstract void EditingBegin();

    public abstract void EditingEnd();

    public abstract void ResetTrack(int trackNo);

    public abstract void AddBar(int barNo, int trackNo, Bar barData);

    public abstract int AddTrack(bool isGameplay);

    public abstract void SetTrackPatch(int trackNo, PresetID patch);

    public abstract void SetTrackVolume(int trackNo, int midiVolume);

    public abstract void SetTrackPan(int trackNo, int midiPan);

    public abstract void SetTempo(int tempo);

    public abstract void SetTimeSignature(TimeSig timeSig);
}
