/*
 * Plays a bar-based MIDI composition by having one shared background thread advance every live
 * instance every few milliseconds against the audio clock. On each pass, elapsed audio-clock ticks
 * become MIDI ticks, and the current bar of each track fires its events across bar boundaries.
 * Note-offs are queued by audio time and later either stop their sources or start a linear volume
 * fade. All playback state changes and edits share one playback lock, and EditingBegin/EditingEnd
 * hold it across a whole edit. Position wraps or stops according to PlayCount and StopMeasure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Sanford.Collections;
using System.Runtime.CompilerServices;
using UnityShim;

public class DirectComposition : Composition
{
	const int THREAD_FREQUENCY = 200;
	const int MILLISECONDS_PER_SECOND = 1000;
	const int MICROSECONDS_PER_MILLISECOND = 1000;
	const int MICROSECONDS_PER_SECOND = 1000000;

	/// <summary>
	/// add_note_offs has this signature and is the callback handed to DirectBar.FireEvents;
	/// duration is in MIDI ticks.
	/// </summary>
	public delegate void OnPlayed(DirectSource[] sources, int duration);

	/// <summary>
	/// A group of sources that must all be stopped at offTime, an audio-clock time. CompareTo
	/// orders instances by offTime, which is the key m_offNotes sorts on.
	/// </summary>
	class PlayingNotes : IComparable
	{
		public long offTime;
		public DirectSource[] sources;

		public PlayingNotes()
		{
		}

		public PlayingNotes(long offTime, DirectSource[] sources)
		{
			this.offTime = offTime;
			this.sources = sources;
		}

        int IComparable.CompareTo(object obj)
        {
            if (obj is PlayingNotes)
            {
                PlayingNotes other = (PlayingNotes)obj;
                return this.offTime.CompareTo(other.offTime);
            }

            throw new ArgumentException("object is not a PlayingNotes");
        }
    }

	/// <summary>
	/// Fades one source linearly from startVol to zero between startTime and endTime, then stops
	/// it.
	/// </summary>
	class ReleasingNotes
	{
		SoundEnginePSM.SoundSource m_source;
		Int64 m_startTime;
		Int64 m_endTime;
		float m_startVol;
		float m_duration;

		public ReleasingNotes(SoundEnginePSM.SoundSource source, Int64 startTime, Int64 endTime, float startVol)
		{
			m_source = source;
			m_startTime = startTime;
			m_endTime = endTime;
			m_startVol = startVol;
			m_duration = endTime - startTime;
		}

		public bool Update(Int64 currentTime)  // false when finished
		{
		    // Example: start 1000, end 1400, now 1100 gives alpha 0.25 and volume startVol * 0.75;
		    // before startTime alpha is at most zero and the volume is left unchanged.
		    float alpha = (float)(currentTime - m_startTime) / m_duration;
			
			// Checked first so a source that ended by itself is dropped without calling Stop.
			if (!m_source.isPlaying)
			{
				return false;	// nothing more to do - source has stopped itself
			}
			else if (alpha >= 1.0f)
			{
				// fully faded in/out
				m_source.Stop();
				return false;
			}
			else if (alpha > 0.0f)
			{
				// partially faded in/out
				float vol = m_startVol * (1.0f - alpha);
				m_source.volume = vol;
			}
			return true;
		}
	}

	class TrackInfo
	{
		public bool isGameplay;
		public DirectBar[] bars;
		public int midiVolume;
		public int midiPan;
		public PresetID preset;
		public bool muted;
		/// <summary>
		/// AddTrack passes maxBarCount here, so this is the slot count and ResetBars rebuilds an
		/// array of the same size.
		/// </summary>
		int m_barCount;

		public TrackInfo(int barCount, bool isGameplay)
		{
			bars = new DirectBar[barCount];
			m_barCount = barCount;
			midiVolume = -1;
			midiPan = -1;
			preset = PresetID.INVALID_PRESET;
			this.isGameplay = isGameplay;
			muted = false;
		}

		public void ResetBars()
		{
			// Every slot becomes null, so after the next grab_bars the track plays nothing until
			// bars are added again.
			bars = new DirectBar[m_barCount];
		}
	}

	/// <summary>
	/// Audio-clock ticks per second, read once at type initialisation and used by both tick
	/// conversions.
	/// </summary>
	static long TICKS_PER_SECOND = TheTime.audio_frequency;

	/// <summary>
	/// Pending note-offs as PlayingNotes, keyed by audio-clock off time.
	/// </summary>
	Sanford.Collections.PriorityQueue m_offNotes;
	List<ReleasingNotes> m_releasingNotes;
	bool m_playing;
	/// <summary>
	/// Microseconds per quarter note; 500000 is the standard MIDI default of 120 beats per minute.
	/// </summary>
	int m_tempo = 500000;
	TimeSig m_timeSignature = TimeSig.DEFAULT;
	int m_barCount;
	int m_maxBarCount;
	/// <summary>
	/// MIDI ticks per quarter note; calculate_lengths and both conversions depend on it.
	/// </summary>
	int m_division;
    bool m_isRemix;
    List<TrackInfo> m_trackInfo;
	List<DirectBar> m_activeBars;
	/// <summary>
	/// Audio time up to which whole MIDI ticks have been consumed; it trails the clock by the
	/// unconsumed remainder.
	/// </summary>
	Int64 m_lastUpdateAudioTicks;
	int m_barLength;
	int m_compositionLength;
	int m_currentPosition;
	/// <summary>
	/// Start and end of the cached current bar in MIDI ticks; -1 forces set_playback_bars to select
	/// bars again.
	/// </summary>
	int m_currentBarStart;
	int m_currentBarEnd;
	/// <summary>
	/// Set by edits so the next playing pass re-reads the active bars before firing events.
	/// </summary>
	bool m_barsDirty;

	/// <summary>
	/// Built at type initialisation, which starts the worker thread at once; it runs until
	/// TermPlaybackThread.
	/// </summary>
	private static readonly DirectCompositionWorker ms_worker = new DirectCompositionWorker();

	class DirectCompositionWorker
	{
		private const int THREAD_PERIOD_MS = 5;
		private Thread m_workerThread;
		private List<DirectComposition> m_activeCompositions = new List<DirectComposition>();
		private object m_compositionLOCK = new object();
		private bool m_inUse;

		public DirectCompositionWorker()
		{
			m_inUse = true;
			m_workerThread = new Thread(this.thread_main);
			m_workerThread.Priority = System.Threading.ThreadPriority.AboveNormal;
			m_workerThread.Start();
		}

		public void Add(DirectComposition composition)
		{
			lock (m_compositionLOCK)
			{
				m_activeCompositions.Add(composition);
			}
		}

		public void Remove(DirectComposition composition)
		{
			lock (m_compositionLOCK)
			{
				m_activeCompositions.Remove(composition);
			}
		}

		public void Term()
		{
			m_inUse = false;
			// Waits for the thread to finish its current pass and sleep before returning.
			m_workerThread.Join();
		}

		private void thread_main()
		{
			Debug.Log("++++++++++++++++    Audio Thread started    +++++++++++++++++++++");

			while (m_inUse)
			{
				lock (m_compositionLOCK)
				{
					// Each composition is updated while the list lock is held. Add and Remove
					// therefore wait until the pass ends, and the list is never changed during the
					// loop. A composition whose playback lock is held elsewhere is skipped, not
					// waited for.
					foreach (DirectComposition composition in m_activeCompositions)
					{
						composition.update_playing();
					}
				}
				Thread.Sleep(THREAD_PERIOD_MS);
			}
		}
	};

	object m_playbackLOCK = new object();	// playback lock must be taken whenever m_playing is changing states (from false to true or vice versa)
	
	/// <summary>
	/// calculate_lengths must run before CurPos is set, because set_playback_bars divides by
	/// m_barLength. Registering with the worker comes last, so the thread never sees a half-built
	/// instance.
	/// </summary>
	public DirectComposition(SoundFont soundFont, int division, int barCount, int maxBarCount, int gameplayLoopCount, bool isRemix)
		: base(soundFont)
	{
		m_division = division;
		m_barCount = barCount;
		m_maxBarCount = maxBarCount;

		m_trackInfo = new List<TrackInfo>();
		m_activeBars = new List<DirectBar>();
		m_offNotes = new Sanford.Collections.PriorityQueue();
		m_releasingNotes = new List<ReleasingNotes>();
		
		m_isRemix = isRemix;
		m_barsDirty = false;
		calculate_lengths();

		invalidate_bar_cache();

		CurPos = 0;

		ms_worker.Add(this);
	}

	protected override void Dispose(bool dispose)
	{
		if (!isDisposed)
		{
			// Remove waits on the list lock that the worker holds for a whole pass, so
			// update_playing cannot run on this instance after the fields below are cleared.
			ms_worker.Remove(this);
			
			if (dispose)
			{
				m_offNotes.Clear();
				m_offNotes = null;
				m_releasingNotes.Clear();
				m_releasingNotes = null;
				m_trackInfo.Clear();
				m_trackInfo = null;
				m_activeBars.Clear();
				m_activeBars = null;
			}
		}

		base.Dispose(dispose);
	}

	public static void StartPlaybackThread()
	{
	}

	public static void TermPlaybackThread()
	{
		ms_worker.Term();
	}

	public override bool Playing
	{
		get { return m_playing; }
	}

	/// <summary>
	/// Resets the time base to now, so the first advance_time counts only from here, and rewinds to
	/// position 0.
	/// </summary>
	public override void Play(int playCount)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		base.Play(playCount);
		
		lock (m_playbackLOCK)
		{
			m_lastUpdateAudioTicks = TheTime.instance.audio_time;
			this.CurPos = 0;
			m_playing = true;
		}
	}

	/// <summary>
	/// Keeps the position but resets the time base, so the paused interval is not played as
	/// catch-up.
	/// </summary>
	public override void Resume()
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		lock (m_playbackLOCK)
		{
			m_lastUpdateAudioTicks = TheTime.instance.audio_time;
			m_playing = true;
			Debug.Log("Resuming audio.  Playcount is: " + this.PlayCount);
		}
	}

	/// <summary>
	/// Queued note-offs are stopped at once. Fades already in m_releasingNotes continue, because
	/// update_playing runs them even when not playing.
	/// </summary>
	public override void Stop()
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		lock (m_playbackLOCK)
		{
			m_playing = false;
			all_notes_off();
		}
	}

    public override void Update()
    {
        base.Update();
    }

    /// <summary>
    /// The lock stays held until EditingEnd, which must run on the same thread because Monitor.Exit
    /// requires the owner. Monitor is reentrant, so edit methods that lock again still work
    /// meanwhile.
    /// </summary>
    public override void EditingBegin()
	{
		if (isDisposed)
		{
			throw new ObjectDisposedException(this.GetType().Name);
		}

		// the only way Monitor.Enter can fail is if the object hasn't been initialised
		System.Threading.Monitor.Enter(m_playbackLOCK);
	}

	public override void EditingEnd()
	{
		if (isDisposed)
		{
			throw new ObjectDisposedException(this.GetType().Name);
		}
		
		// the only way Monitor.Exit can fail is if the object hasn't been initialised
		System.Threading.Monitor.Exit(m_playbackLOCK);
	}

	public override int Length
	{
		get { return m_compositionLength; }
	}

	public override int MeasureLength
	{
		// A measure is barCount bars; with a bar length of 1920 and barCount 4 this is 7680 ticks.
		get { return m_barCount * m_barLength; }
	}

    /// <summary>
    /// The setter clears the bar cache so bars are re-grabbed even within the same bar.
    /// set_playback_bars then snaps the position to the bar start (bar length 1920, value 2500:
    /// slot 1, position 1920). It can also end playback or wrap the position.
    /// </summary>
    public override int CurPos
	{
		get { return m_currentPosition; }
		set
		{
			lock (m_playbackLOCK)
			{
				m_currentPosition = value;
				invalidate_bar_cache();
				set_playback_bars(m_currentPosition);
			}
        }
    }

    public override void ResetTrack(int trackNo)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		lock (m_playbackLOCK)
		{
			m_trackInfo[trackNo].ResetBars();
			m_barsDirty = true;
		}
	}

	public override void MuteTrack(int trackIdx, bool mute)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		lock (m_playbackLOCK)
		{
			m_trackInfo[trackIdx].muted = mute;
			m_barsDirty = true;
		}
	}

	/// <summary>
	/// Gameplay bars are written to every barCount-th slot from barNo. With barCount 4 and
	/// maxBarCount 16, barNo 1 fills slots 1, 5, 9 and 13 with the same object; other tracks use
	/// barNo only.
	/// </summary>
	public override void AddBar(int barNo, int trackNo, Bar barData)
	{
        if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

        if (!(barData is DirectBar))
		{
			throw new InvalidOperationException("Attempt to add Invalid bar type to the DirectComposition");
		}

        lock (m_playbackLOCK)
		{
			TrackInfo trackInfo = m_trackInfo[trackNo];
			if (trackInfo.isGameplay)
			{
				// we need to fill barCount slots in the track
				for (int slotNo = barNo; slotNo < m_maxBarCount; slotNo += m_barCount)
				{
					trackInfo.bars[slotNo] = (DirectBar)barData;
				}
			}
			else
			{
				trackInfo.bars[barNo] = (DirectBar)barData;
			}

			m_barsDirty = true;
		}
	}

	public int Division
	{
		get { return (m_division); }
	}

	/// <summary>
	/// The presets the tracks are set to, each once.
	/// </summary>
	public override PresetID[] Patches
	{
		get
		{
			List<PresetID> patches = new List<PresetID>();
			foreach (TrackInfo track in m_trackInfo)
			{
				if (!track.preset.Equals(PresetID.INVALID_PRESET) && !patches.Contains(track.preset))
				{
					patches.Add(track.preset);
				}
			}
			return patches.ToArray();
		}
	}

    /// <summary>
    /// The returned index addresses both m_trackInfo and m_activeBars, which grow together; the
    /// active bar starts null.
    /// </summary>
    public override int AddTrack(bool isGameplay)
	{
        if (isDisposed)
        {
            throw (new ObjectDisposedException(this.GetType().Name));
        }

        int trackNo;

		lock (m_playbackLOCK)
		{
			trackNo = m_trackInfo.Count;
			m_trackInfo.Add(new TrackInfo(this.m_maxBarCount, isGameplay));
			m_activeBars.Add(null);
			m_barsDirty = true;
		}

        return (trackNo);
	}

	public override void SetTrackPatch(int trackNo, PresetID patch)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		m_trackInfo[trackNo].preset = patch;
	}

	public override void SetTrackVolume(int trackNo, int midiVolume)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		m_trackInfo[trackNo].midiVolume = midiVolume;
	}
	
	public override void SetTrackPan(int trackNo, int midiPan)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		m_trackInfo[trackNo].midiPan = midiPan;
	}



	/// <summary>
	/// Changes only the tick-conversion rate; bar lengths are in MIDI ticks and need no
	/// recalculation.
	/// </summary>
	public override void SetTempo(int tempo)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		m_tempo = tempo;
	}

	/// <summary>
	/// Bar and composition lengths depend on the time signature, so they are recomputed here.
	/// </summary>
	public override void SetTimeSignature(TimeSig timeSig)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		m_timeSignature = timeSig;
		calculate_lengths();
	}	

	public void DumpBarNotes(int trackNo, int barNo)
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		DirectBar db = m_trackInfo[trackNo].bars[barNo];
		if (db != null)
		{
			db.verbose = true;
			db.DumpNotes();
		}
		else
		{
			Debug.Log(string.Format("NOTEDUMP: BAD BAR"));
		}
	}

	/// <summary>
	/// Runs on the worker thread under its list lock. Note-offs and release fades are processed
	/// even when not playing.
	/// </summary>
	private void update_playing()
	{
		if (isDisposed)
		{
			throw (new ObjectDisposedException(this.GetType().Name));
		}

		// A caller that holds the playback lock (while editing) may be waiting on the worker's list
		// lock, so this pass skips the composition instead of waiting; the next pass catches up.
		if (!System.Threading.Monitor.TryEnter(m_playbackLOCK))
		{
			return;
		}
		try
		{
			if (this.Playing)
			{
				
				int numTicks = advance_time();

				if (numTicks > 0)
				{
					// Example with bar length 1920: position 1900 and 50 ticks fire 20 ticks at
					// bar position 1900. The remaining 30 move to the bar at 1920 and fire from
					// bar position 0, leaving the position at 1950.
					do
					{
						if (m_barsDirty)
						{
							grab_bars();
						}

						// get current bar position
						int barPosition = m_currentPosition - m_currentBarStart;

						// get number of ticks until we hit the end of the bar or the end of the clip
						int numBarTicks = Math.Min(numTicks, m_currentBarEnd - m_currentPosition);

						// decrement for all tracks
						numTicks -= numBarTicks;

						if (m_activeBars != null)
						{
							for (int iTrack = 0; iTrack < m_activeBars.Count; ++iTrack)
							{
								DirectBar bar = m_activeBars[iTrack];
								if (bar != null)
								{
									// Passes the ticks left after this bar; the track index is
									// passed only for remixes, otherwise -1.
									bar.FireEvents(barPosition, numBarTicks, numTicks, add_note_offs, m_isRemix ? iTrack : -1);
                                }
							}
						}


						if (numTicks > 0)
						{
							if(!this.set_playback_bars(m_currentBarEnd)) // We may return false if the composition is done
							{
								numTicks = 0; // Make sure we don't go in this loop
							}
						}
						else
						{
							// The position advances only here; when a bar is crossed,
							// set_playback_bars sets it to the new bar start instead.
							m_currentPosition += numBarTicks;
						}
					}
					while (numTicks > 0);
				}
			}

			update_note_offs();
			update_releasing_sources();
		}
		finally
		{
			System.Threading.Monitor.Exit(m_playbackLOCK);
		}
	}

	/// <summary>
	/// The off time is measured from m_lastUpdateAudioTicks, which at this point already includes
	/// all ticks consumed in the current pass.
	/// </summary>
	void add_note_offs(DirectSource[] sources, int duration)
	{
		long durationIn100nsTicks = miditicks_to_clockticks(duration);
		long noteOffTime = m_lastUpdateAudioTicks + durationIn100nsTicks;
		m_offNotes.Enqueue(new PlayingNotes(noteOffTime, sources));
	}
	
	/// <summary>
	/// Stops front entries whose time has passed and ends at the first front entry that is still in
	/// the future.
	/// </summary>
	void update_note_offs()
	{
		long curTime = TheTime.instance.audio_time;
		
		while (m_offNotes.Count != 0)
		{
			PlayingNotes notes = m_offNotes.Peek() as PlayingNotes;
			if (notes != null)
			{
				if (notes.offTime < curTime)
				{
					foreach (DirectSource source in notes.sources)
					{
						stop_source(source);
					}
					m_offNotes.Dequeue();
				}
				else
				{
					break;
				}
			}
			else
			{
				Debug.Log("Garbage at front of Pri queue");
				m_offNotes.Dequeue();
			}

		}
	}

	/// <summary>
	/// A negative release time stops the source at once; zero or more starts a fade, so zero still
	/// goes through the fade list.
	/// </summary>
	void stop_source(DirectSource source)
	{
		if (source.soundSource != null)
		{
			if (source.releaseTime >= 0.0f)
			{
				add_release_source(source.soundSource, source.releaseTime);
			}
			else
			{
				source.soundSource.Stop();
			}
		}
	}

	void add_release_source(SoundEnginePSM.SoundSource source, float releaseTime)
	{
		long now = TheTime.instance.audio_time;
		// The release time is truncated to whole milliseconds before scaling; at 10000 ticks per
		// second, 0.2505 s becomes 250 ms and 2500 ticks.
		long stopTime = now + (TheTime.audio_frequency * (Int64)(releaseTime * MILLISECONDS_PER_SECOND)) / MILLISECONDS_PER_SECOND;
		float volume = source.volume;
		m_releasingNotes.Add(new ReleasingNotes(source, now, stopTime, volume));
	}
	
	void update_releasing_sources()
	{
		long now = TheTime.instance.audio_time;

		// Iterates backwards so RemoveAt does not shift unvisited entries.
		for (int i = m_releasingNotes.Count - 1; i >= 0; i--)
		{
			ReleasingNotes note = m_releasingNotes[i];
			if (!note.Update(now))
			{
				m_releasingNotes.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Empties the whole queue and stops sources immediately, with no release fade.
	/// </summary>
	void all_notes_off()
	{
		while (m_offNotes.Count != 0)
		{
			PlayingNotes notes = m_offNotes.Dequeue() as PlayingNotes;	
			if (notes != null)
			{
				foreach (DirectSource source in notes.sources)
				{
					if (source.soundSource != null)
					{
						source.soundSource.Stop();
					}
				}
			}
		}
	}

	void invalidate_bar_cache()
	{
		m_currentBarStart = m_currentBarEnd = -1;
	}

	/// <summary>
	/// Returns false when playback ends. With bar length 1920, barCount 4 and maxBarCount 16,
	/// position 32000 gives slot 16 and measure 4. StopMeasure 4 ends here; otherwise a PlayCount
	/// above 0 is decremented and a nonzero count (negatives included) wraps to slot 0. The
	/// StopMeasure test uses the unwrapped slot.
	/// </summary>
	bool set_playback_bars(int position)
	{
		int barSlot = position / m_barLength;      // which bar slot to play from

		int measure = barSlot / m_barCount;					// which measure are we playing?

		if ((this.StopMeasure >= 0) &&	// we should stop before this measure
			(measure == this.StopMeasure))
		{
			// we are done
			Debug.Log("End of measure - finishing");
			m_playing = false;
			all_notes_off();
			return false;
		}
		else if (barSlot >= m_maxBarCount)
		{
			if (this.PlayCount > 0)
			{
				this.PlayCount--;
			}

			if (this.PlayCount != 0)
			{
				// we have more play counts left:  loop!
				int loopNumber = barSlot / m_maxBarCount;		// The number of the go-around we are in:  0 is the first loop, 1 is the 2nd time around, etc.
				position -= (m_compositionLength * loopNumber);
				barSlot -= (m_maxBarCount * loopNumber);
				m_currentPosition = barSlot * m_barLength;
			}
			else
			{
				// we are done
				Debug.Log("End of Track - finishing");
				m_playing = false;
				return false;
			}
		}
		int curBarStart = barSlot * m_barLength;
		// Bars are re-grabbed only when the bar start changes or the cache was invalidated.
		if (curBarStart != m_currentBarStart)
		{
			m_currentBarStart = curBarStart;
			m_currentBarEnd = curBarStart + m_barLength;
			m_currentPosition = curBarStart;
			grab_bars();
		}
		return true;
	}

	/// <summary>
	/// A bar is Reset only when it replaces a different object in that track, so a bar that stays
	/// active keeps its state. Muted tracks get null.
	/// </summary>
	void grab_bars()
	{
		int barSlot = m_currentBarStart / m_barLength;

		for (int trackNo = 0; trackNo < m_trackInfo.Count; trackNo++)
		{
			DirectBar oldBar = m_activeBars[trackNo];
			if (!m_trackInfo[trackNo].muted)
			{
				m_activeBars[trackNo] = m_trackInfo[trackNo].bars[barSlot];
			}
			else
			{
				m_activeBars[trackNo] = null;
			}

			if ((m_activeBars[trackNo] != null) && (m_activeBars[trackNo] != oldBar))
			{
                m_activeBars[trackNo].Reset();
			}
		}
		m_barsDirty = false;
	}

	/// <summary>
	/// Example with 10,000,000 clock ticks per second, tempo 500000 and division 480: 120000
	/// elapsed clock ticks are 12000 µs, or 11 MIDI ticks. Those 11 ticks convert back to 114583
	/// clock ticks, so 5417 remain for the next pass.
	/// </summary>
	int advance_time()
	{
		long timeNow = TheTime.instance.audio_time;
		long last = m_lastUpdateAudioTicks;

		int ticks = clockticks_to_miditicks(timeNow - last);

		// A clock that reads earlier than the time base yields no ticks, and the base is left
		// unchanged.
		if (ticks < 0)
		{
			return (0);
		}
		
		// to keep the remainders, instead of setting m_lastUpdateAudioTicks = timeNow,
		// we just make it one note ahead of where it is, which keeps the remainder part
		// (the change in time) to be consumed in the next update
		long durationIn100nsTicks = miditicks_to_clockticks(ticks);
		m_lastUpdateAudioTicks += durationIn100nsTicks;

		return (ticks);
	}

	int clockticks_to_miditicks(long clockTicks)
	{
		long microSeconds = ((clockTicks * MICROSECONDS_PER_SECOND) / DirectComposition.TICKS_PER_SECOND);
		// Clamped to int.MaxValue before the cast.
		return ((int)Math.Min((m_division * microSeconds) / (m_tempo), int.MaxValue));
	}

	long miditicks_to_clockticks(int midiTicks)
	{
		// we do the multiply first to avoid truncation errors in the divide by MICROSECONDS_PER_SECOND
		return (((long)midiTicks * (long)m_tempo * DirectComposition.TICKS_PER_SECOND) / ((long)m_division * MICROSECONDS_PER_SECOND));
	}

	void calculate_lengths()
	{
		// With division 480, a 3/4 bar is 480*4*3/4 = 1440 ticks, and so is 6/8.
		m_barLength = (m_division * 4 * m_timeSignature.Numerator) / m_timeSignature.Denominator;
		m_compositionLength = m_barLength * m_maxBarCount;
	}
}
