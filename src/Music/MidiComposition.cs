/*
 * Wraps a MIDI Sequence and Sequencer as a Composition. It either loads a standard MIDI file from
 * bytes, or builds an empty sequence with a control track that gameplay tracks are then written
 * after. During playback, messages the sequencer plays, chases or stops with go to a soundfont
 * output device. Looping works through a flag set in the completion handler, which Update later
 * acts on. Edits are bracketed by EditingBegin and EditingEnd, which pause and resume playback; at
 * the end, recorded gameplay bars are copied for the extra loops. Query methods turn bar numbers
 * into ticks from the current time signature and scan tick-ordered events for notes, presets,
 * volume, pan, tempo and meta data, which the part pickers use to choose gameplay and backing
 * (track, channel) pairs.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Sanford.Multimedia.Midi;

//-----------------------------------------------------------------------------
// MidiComposition Class - Refactored Free Jam Code
//-----------------------------------------------------------------------------
// Takes Midi Files and turns them into the generic class Composition
//-----------------------------------------------------------------------------
[Serializable]
public class MidiComposition : Composition
{
	private const int NUM_CONTROL_TRACKS = 1;
	
	private Sequence m_sequence;
	/// <summary>
	/// Bound to m_sequence in CreateSequencer, so it must be created after the sequence exists.
	/// </summary>
	private Sequencer m_sequencer;
	private MidiOutputSoundFont m_outputDevice;
	/// <summary>
	/// Set by HandlePlayingCompleted when more plays remain and cleared by CheckRepeat, which
	/// restarts the sequencer from Update.
	/// </summary>
	private bool m_needLoop;
	private bool m_isPlaying;
	private List<PresetID> m_presets;
	/// <summary>
	/// Track numbers (in the offset-by-one numbering used by get_track) of gameplay tracks; each
	/// index lines up with the same index in m_gameplayBars.
	/// </summary>
	private List<int> m_gameplayTracks;
	/// <summary>
	/// Per gameplay track, the bars written into the first m_barCount bars plus any volume, pan and
	/// preset overrides, so ResetTrack and duplicate_gameplay_tracks can replay them.
	/// </summary>
	private List<TrackInfo> m_gameplayBars;
	/// <summary>
	/// A negative value means no bar limit: AddBar does not clamp note-offs and EditingEnd does not
	/// pad tracks.
	/// </summary>
	private int m_maxBars = -1;
	private int m_barCount;
	/// <summary>
	/// Ticks per bar, computed only in SetTimeSignature; it stays 0 until that is called, so
	/// MeasureLength is 0 before then.
	/// </summary>
	private int m_barLength;
	/// <summary>
	/// Total number of times the gameplay bars appear; EditingEnd writes this many minus one extra
	/// copies.
	/// </summary>
	private int m_gameplayLoopCount;
	
	// for dynamic editing
	TimeSig m_timeSig = TimeSig.DEFAULT;
	/// <summary>
	/// Position to resume from after editing, or -1 when playback was not running at EditingBegin.
	/// </summary>
	int m_resetPos;

	public int NumTracks
	{	
		get
		{
			return m_sequence.Count;	
		}
	}
	
	public int Division
	{
		get
		{
			return m_sequence.Division;
		}
	}
	
	public override bool Playing
	{
		get
		{
			return m_isPlaying;
		}
	}
	
	public override int CurPos
	{
		get
		{
			return m_sequencer.Position;
		}
		
		set
		{
			m_sequencer.Position = value;
		}
	}
	
	public override int Length
	{
		get
		{
			return m_sequence.GetLength();
		}
	}

	public override int MeasureLength
	{
		get
		{
			// Length in ticks of the gameplay section, e.g. 4 bars of 1920 ticks gives 7680.
			return m_barCount * m_barLength;
		}
	}
	
	public override PresetID[] Patches
	{
		get
		{
			// The preset list is built lazily on first access and cached; Dispose clears it, so
			// access after Dispose rebuilds it from m_sequence.
			if (m_presets == null)
			{
				CreatePatchList();
			}
			return m_presets.ToArray();
		}
	}

	public int barCount
	{
		get 
		{
			int div = m_sequence.Division;
			// Ticks per beat of the denominator's note value: with division 480, a denominator of
			// 4 gives 480 and a denominator of 8 gives 240.
			int ticksInQuarter = div * 4 / m_timeSig.Denominator;
			int barLength = ticksInQuarter * m_timeSig.Numerator;
			// Rounds (Length - 1) up to whole bars: with 1920-tick bars, Length 3841 gives 5759 /
			// 1920 = 2, while Length 3842 gives 5760 / 1920 = 3.
			return (Length - 1 + barLength - 1) / barLength;
		}
	}

	/// <summary>
	/// Constructor	
	/// </summary>
	public MidiComposition(byte[] textAsset, SoundFont soundFont)
		: base(soundFont)
	{
		// Loads the file bytes into m_sequence and builds the preset list; this must come before
		// get_default_timesig, which reads the loaded tracks.
		CreateLoadSequence(textAsset);
		// Takes the time signature from the file so bar-to-tick conversions match the loaded
		// music; m_maxBars stays -1 for loaded files.
		m_timeSig = get_default_timesig();
		m_gameplayTracks = new List<int>();
		m_gameplayBars = new List<TrackInfo>();
		Setup();
	}
	
	public MidiComposition(int division,
							SoundFont soundFont, 
							int gameplayBarCount, 
							int maxBarCount,
							int gameplayLoopCount)
		: base(soundFont)
	{
		UnityShim.Debug.Log("Creaing MidiComposition");
		// An empty sequence at the given ticks-per-quarter resolution, to be filled through
		// AddTrack and AddBar.
		m_sequence = new Sequence(division);
		m_gameplayTracks = new List<int>();
		m_gameplayBars = new List<TrackInfo>();
		
		m_barCount = gameplayBarCount;
		m_maxBars = maxBarCount;
		m_gameplayLoopCount = gameplayLoopCount;
		
		
		UnityShim.Debug.Log("Adding control track");
		// Puts the control track at sequence index 0; SetTempo and SetTimeSignature write there,
		// and get_track skips it by adding one.
		add_control_track();
        UnityShim.Debug.Log("Setting up");
		Setup();
	}

	~MidiComposition()
	{
	}
	
	//-------------------------------------------------------------------------
	// Dispose()
	//-------------------------------------------------------------------------
	protected override void Dispose(bool dispose)
	{
		// Managed references are dropped only on explicit disposal; the sequencer is disposed
		// before its reference is cleared.
		if (dispose)
		{
			m_sequence = null;
			if (m_sequencer != null)
				m_sequencer.Dispose();
			m_sequencer = null;
			m_outputDevice = null;
			if (m_presets != null)
			{
				m_presets.Clear();
			}
			m_presets = null;
		}
		base.Dispose(dispose);
	}
	
	//-------------------------------------------------------------------------
	// Setup()
	//-------------------------------------------------------------------------
	private void Setup()
	{
        UnityShim.Debug.Log("Creaing sequencer");
		// The sequencer must exist before the output device is created, and both need m_sequence
		// and soundFont to be set already.
		CreateSequencer();
        UnityShim.Debug.Log("Creaing Output Sound Font");
		m_outputDevice = new MidiOutputSoundFont(soundFont);
        UnityShim.Debug.Log("MidiComposition set up");
	}

	//-------------------------------------------------------------------------
	// Play()
	//-------------------------------------------------------------------------
	public override void Play(int playCount)
	{
		base.Play(playCount);
		// Play always starts from the beginning; Resume keeps the current position instead.
		m_sequencer.Position = 0;
		m_sequencer.Start();
		m_isPlaying = true;
	}

	public override void Resume()
	{
		// Continue resumes from the sequencer's current position, which EditingEnd sets from
		// m_resetPos before calling this.
		m_sequencer.Continue();
		m_isPlaying = true;
	}

	//-------------------------------------------------------------------------
	// Stop()
	//-------------------------------------------------------------------------
	public override void Stop()
	{
		m_sequencer.Stop();
		// Resetting the output device and sending all-notes-off silences any notes whose note-off
		// the stopped sequencer will not play.
		m_outputDevice.Reset();
		m_isPlaying = false;

		TheAudioManager.instance.AllNotesOff();
	}
	
	//-------------------------------------------------------------------------
	// Update()
	//-------------------------------------------------------------------------
	public override void Update()
	{
		base.Update();
		// Runs the deferred loop restart that HandlePlayingCompleted requested, so looping only
		// happens while Update is being called.
		CheckRepeat();
	}
	
	//-------------------------------------------------------------------------
    //- DYNAMIC EDITING
	//-------------------------------------------------------------------------
	public override void EditingBegin()
	{
		m_resetPos = -1;
		if (Playing)
		{
			// Remembers where playback was so EditingEnd can continue from the same tick after the
			// tracks change.
			m_resetPos = CurPos;
			Stop();
		}
	}
	
	public override void EditingEnd()
	{
		// Writes the extra loop copies of the recorded gameplay bars after the first m_barCount
		// bars.
		duplicate_gameplay_tracks();
		
		if (m_maxBars >= 0)
		{
			// Tick where bar m_maxBars begins; with 1920-tick bars and m_maxBars 8 this is 15360.
			int barEndTime = GetBarStartTicks(m_maxBars);
			for (int i = 0; i < m_gameplayTracks.Count; i++)
			{
				Track tr = get_track(i);
				if (tr.Length < barEndTime)
				{
					// Shorter gameplay tracks get an end-of-track offset so their length reaches
					// the bar limit exactly.
					tr.EndOfTrackOffset = barEndTime - tr.Length;
				} else if (tr.Length > barEndTime)
				{
					UnityShim.Debug.LogError("Track " + i + " is too long after adding new gameplay.  Expected:"+barEndTime+" Got:"+tr.Length);
				}
			}
			// Second pass over all tracks, including the control track, only logs any that end
			// past the limit.
			for (int i = 0; i < NumTracks; i++)
			{
				if (GetTrack(i).Length > barEndTime)
				{
				UnityShim.Debug.LogError("Track " + i + "is longer than trackLength.  End of Track = " + GetTrack(i).EndOfTrackOffset + ". Length = " + GetTrack(i).Length);
				}
			}
		}
		
		// Resume only happens when playback was running at EditingBegin, at the saved position.
		if (m_resetPos >= 0)
		{
			CurPos = m_resetPos;
			Resume();
		}
	}

    public override void ResetTrack(int trackNo)
	{
		Track trackData = get_track(trackNo);
		// Clears every event in the track, including patch, volume and pan, so stored gameplay
		// overrides are written again below.
		trackData.Clear();
		int idx = m_gameplayTracks.IndexOf(trackNo);
		if (idx >= 0)
		{
			TrackInfo track = m_gameplayBars[idx];
			// Overrides use -1 or INVALID_PRESET to mean never set; only values that were set are
			// restored.
			if (track.midiVolume >= 0)
			{
				SetTrackVolume(trackNo, track.midiVolume);
			}
			if (track.midiPan >= 0)
			{
				SetTrackPan(trackNo, track.midiPan);
			}
			if (track.preset != PresetID.INVALID_PRESET)
			{
				SetTrackPatch(trackNo, track.preset);
			}
		}
	}
	
	public override void AddBar(int barNo, int trackNo, Bar barData)
	{
		Track trackData = get_track(trackNo);
		// Notes are placed relative to the bar's start tick; with 1920-tick bars, bar 2 starts at
		// 3840.
		int barStartUnits = GetBarStartTicks(barNo);
		int barEndUnits = int.MaxValue;
		if (m_maxBars >= 0)
		{
			// Last tick allowed for a note-off: one before the start of bar m_maxBars, e.g. 7679
			// when m_maxBars is 4 and bars are 1920 ticks.
			barEndUnits = GetBarStartTicks(m_maxBars) - 1;
		}
        int channel = get_channel(trackNo);
		int idx = m_gameplayTracks.IndexOf(trackNo);
		if (idx >= 0)
		{
			// Only bars in the first gameplay pass are recorded, so copies written by
			// duplicate_gameplay_tracks are not recorded again.
			if (barNo < m_barCount)
			{
				m_gameplayBars[idx].bars[barNo] = barData;
			}
		}
		for (int i = 0; i < barData.Length; i++)
		{
			Note note = barData[i];
			ChannelMessageBuilder builder = new ChannelMessageBuilder();
			builder.MidiChannel = channel;
			builder.Command = ChannelCommand.NoteOn;
			builder.Data1 = (int)note.MidiNote.NoteNumber;
			builder.Data2 = (int)(note.Velocity);
			builder.Build();
			// A note with BarOffset 480 in bar 2 (1920-tick bars) goes in at tick 4320.
			trackData.Insert(note.BarOffset + barStartUnits, builder.Result);
			
			ChannelMessageBuilder builder2 = new ChannelMessageBuilder();
			builder2.MidiChannel = channel;
			builder2.Command = ChannelCommand.NoteOff;
			builder2.Data1 = (int)note.MidiNote.NoteNumber;
			builder2.Data2 = 0;
			builder2.Build();
			// Duration 480 on that note puts the note-off at 4800 unless the bar limit clamps it.
			int noteOffUnits = note.BarOffset + barStartUnits+note.Duration;
			if (noteOffUnits > barEndUnits) // don't write too far out
			{
				noteOffUnits = barEndUnits;
			} 
			trackData.Insert(noteOffUnits,builder2.Result);
		}
	}
	
	public override int AddTrack(bool isGameplay)
	{
		// The returned number is the new track's sequence index minus one, matching get_track's
		// offset: the control track gets -1, and the first gameplay track after it gets 0.
		int result = m_sequence.Count-1;
		Track newTrack = new Track();
		m_sequence.Add(newTrack);
		if (isGameplay)
		{
			m_gameplayTracks.Add(result);
			// A fresh TrackInfo keeps the bar slots and overrides for this gameplay track at the
			// same index as its number in m_gameplayTracks.
			m_gameplayBars.Add(new TrackInfo(m_barCount));
		}
		return result;
	}

	//-------------------------------------------------------------------------
	//- SetTrackPatch()
	//-------------------------------------------------------------------------
	public override void SetTrackPatch(int trackNo, PresetID patch)
	{
		Track trackData = get_track(trackNo);
		int channel = get_channel(trackNo);
		// Only the first program change before the first note-on is replaced, so one patch setting
		// at the start of the track is kept.
		MidiEvent tmp = GetFirstChannelEvent(trackData, ChannelCommand.ProgramChange, true);
		if (tmp != null)
		{
			trackData.Remove(tmp); // there should only be one program change for track 0
		}
		tmp = GetFirstChannelControllerEvent(trackData, ControllerType.BankSelect, true);
		if (tmp != null)
		{
			trackData.Remove(tmp); // there should only be one bank change
		}
		ChannelMessageBuilder builder = new ChannelMessageBuilder();
		builder.MidiChannel = channel; // which we converted to get_channel
		builder.Command = ChannelCommand.Controller;
		builder.Data1 = (int)ControllerType.BankSelect;
		// Masking keeps the low seven bits of the bank, the range of a MIDI data byte, so a bank
		// of 130 is sent as 2.
		builder.Data2 = patch.Bank & 0x7f; // make sure it's in range
		builder.Build();
		// Both messages go in at tick 0 so the patch applies before any note in the track.
		trackData.Insert(0,builder.Result);

		ChannelMessageBuilder builder2 = new ChannelMessageBuilder();
		builder2.MidiChannel = channel; // which we converted to get_channel
		builder2.Command = ChannelCommand.ProgramChange;
		builder2.Data1 = patch.Program;
		builder2.Data2 = 0; // not used
		builder2.Build();
		trackData.Insert(0,builder2.Result);
		int idx = m_gameplayTracks.IndexOf(trackNo);
		if (idx >= 0)
		{
			// Recorded so ResetTrack can put the patch back after clearing the track.
			m_gameplayBars[idx].preset = patch;
		}
	}
	
	/// <summary>
	/// Tracks are muted while playing, and only a DirectComposition plays.
	/// </summary>
	public override void MuteTrack(int trackIdx, bool mute)
	{
		// Any call throws, so callers cannot mute tracks through this type.
		throw new NotSupportedException("MuteTrack");
	}

	//-------------------------------------------------------------------------
	//- SetTrackVolume()
	//-------------------------------------------------------------------------
	public override void SetTrackVolume(int trackNo, int midiVolume)
	{
		Track trackData = get_track(trackNo);
		int channel = get_channel(trackNo);
		// Like SetTrackPatch, only the first volume controller before the first note is replaced,
		// and the new one goes at tick 0.
		MidiEvent tmp = GetFirstChannelControllerEvent(trackData, ControllerType.Volume, true);
		if (tmp != null)
		{
			trackData.Remove(tmp); // there should only be one volume control, this is global
		}
		ChannelMessageBuilder builder = new ChannelMessageBuilder();
		builder.MidiChannel = channel; // which we converted to get_channel
		builder.Command = ChannelCommand.Controller;
		builder.Data1 = (int)ControllerType.Volume;
		// Seven-bit mask as for the bank: 200 would be sent as 72.
		builder.Data2 = midiVolume & 0x7f; // make sure it's in range
		builder.Build();
		trackData.Insert(0,builder.Result);
		int idx = m_gameplayTracks.IndexOf(trackNo);
		if (idx >= 0)
		{
			m_gameplayBars[idx].midiVolume = midiVolume;
		}
	}
	
	//-------------------------------------------------------------------------
	//- SetTrackPan()
	//-------------------------------------------------------------------------
	public override void SetTrackPan(int trackNo, int midiPan)
	{
		Track trackData = get_track(trackNo);
		int channel = get_channel(trackNo);
		// Same replace-then-insert-at-zero pattern as volume, with the pan controller.
		MidiEvent tmp = GetFirstChannelControllerEvent(trackData, ControllerType.Pan, true);
		if (tmp != null)
		{
			trackData.Remove(tmp); // there should only be one pan control, this is global
		}
		ChannelMessageBuilder builder = new ChannelMessageBuilder();
		builder.MidiChannel = channel; // which we converted to get_channel
		builder.Command = ChannelCommand.Controller;
		builder.Data1 = (int)ControllerType.Pan;
		builder.Data2 = midiPan & 0x7f; // make sure it's in range
		builder.Build();
		trackData.Insert(0,builder.Result);
		
		int idx = m_gameplayTracks.IndexOf(trackNo);
		if (idx >= 0)
		{
			m_gameplayBars[idx].midiPan = midiPan;
		}
	}
	
	//-------------------------------------------------------------------------
	//- SetTempo()
	//-------------------------------------------------------------------------
	public override void SetTempo(int tempo)
	{
		// Tempo lives in sequence index 0, the control track for built compositions, or the first
		// track of a loaded file.
		Track trackData = m_sequence[0];
		MidiEvent tmp = GetFirstMetaEvent(trackData, MetaType.Tempo, true);
		if (tmp != null)
		{
			trackData.Remove(tmp);
		}

		TempoChangeBuilder builder = new TempoChangeBuilder();
		// The value is passed straight to TempoChangeBuilder, which in MIDI terms is microseconds
		// per quarter note.
		builder.Tempo = tempo;
		builder.Build();
		trackData.Insert(0,builder.Result);
	}
	
	//-------------------------------------------------------------------------
	//- SetTimeSignature()
	//-------------------------------------------------------------------------
	public override void SetTimeSignature(TimeSig timeSig)
	{
		Track trackData = m_sequence[0];
		MidiEvent tmp = GetFirstMetaEvent(trackData, MetaType.TimeSignature, true);
		if (tmp != null)
		{
			trackData.Remove(tmp);
		}

		TimeSignatureBuilder builder = new TimeSignatureBuilder();
		builder.Denominator = timeSig.Denominator;
		builder.Numerator = timeSig.Numerator;
		builder.ClocksPerMetronomeClick = timeSig.Metronome;
		builder.ThirtySecondNotesPerQuarterNote = timeSig.ThirtySeconds;
		builder.Build();
		trackData.Insert(0,builder.Result);
		// Updating m_timeSig changes every later GetBarStartTicks result, so bars written before a
		// signature change are not moved.
		m_timeSig = timeSig;
		
		// Ticks per bar: division 480 in 3/4 gives 480 * 4 * 3 / 4 = 1440.
		m_barLength = m_sequence.Division * 4  * timeSig.Numerator / timeSig.Denominator;
	}

	//-------------------------------------------------------------------------
	// CheckRepeat()
	//-------------------------------------------------------------------------
	public void CheckRepeat()
	{
		if (m_needLoop)
		{
			// Silences the previous pass before restarting; Start begins the sequence again for
			// the next play.
			m_outputDevice.Reset();
			TheAudioManager.instance.AllNotesOff(); // change into mute
			m_sequencer.Start();
			m_needLoop = false;
			m_isPlaying = true;
		}
	}
	
	//-------------------------------------------------------------------------
	// HasNotes()
	//-------------------------------------------------------------------------
	public bool HasNotes(int trackNumber, int bar, int numBars, int channel)
	{
		bool result = false;
		// Out-of-range track numbers give false rather than throwing.
		if (m_sequence != null && m_sequence.Count > trackNumber)
		{
			Track track = m_sequence[trackNumber];
			result = (BarsWithNotes(track, bar, numBars, channel) > 0);
		}
		return result;
	}

	//-------------------------------------------------------------------------
	// BarsWithNotes()
	//-------------------------------------------------------------------------
	public int BarsWithNotes(int trackNumber, int bar, int numBars, int channel)
	{
		int result = 0;
		// Out-of-range track numbers give 0 rather than throwing.
		if (m_sequence != null && m_sequence.Count > trackNumber)
		{
			Track track = m_sequence[trackNumber];
			result = BarsWithNotes(track, bar, numBars, channel);
		}
		return result;
	}
	
	/// <summary>
	/// Counts how many of numBars bars, starting at bar, contain at least one note-on with nonzero
	/// velocity on the channel. The scan start carries over between bars: when an event passes a
	/// bar's end, the start moves back one event, so the next bar begins scanning near where the
	/// last one stopped. A note-on with velocity 0 counts as a note-off under MIDI convention, so
	/// it is not counted.
	/// </summary>
	int BarsWithNotes(Track track, int bar, int numBars, int channel)
	{
		int result = 0;
		int firstTicks = GetBarStartTicks(bar);
		// Binary search for the first event at or after the window start; null when the track has
		// nothing there, which leaves every bar false.
		MidiEvent startEvent = GetFirstEventAfter(track, firstTicks);
		bool[] foundNotes = new bool[numBars];
		for (int i = 0; i < numBars; i++)
		{
			foundNotes[i] = false;
			firstTicks = GetBarStartTicks(bar + i);
			int lastTicks = GetBarStartTicks(bar + i + 1);
			for (MidiEvent evt = startEvent; evt != null; evt = evt.Next)
			{
				if (evt.AbsoluteTicks >= firstTicks)
				{
					if (evt.AbsoluteTicks >= lastTicks)
					{
						/* went past end of this bar, go back to before this bar */
						startEvent = evt.Previous;
						break;
					}
					ChannelMessage message = evt.MidiMessage as ChannelMessage;
					if (message != null
						&& message.MidiChannel == channel
						&& message.Command == ChannelCommand.NoteOn
						&& message.Data2 != 0)
					{
						foundNotes[i] = true;
						// Stops at the first note; the start event is not advanced, so the next
						// bar rescans from the earlier point.
						break; // don't need to search whole track for this bar
					}
				}
			}
		}
		result = 0;
		for (int i = 0; i < numBars; i++)
		{
			if (foundNotes[i])
			{
				result++;
			}
		}
		return result;
	}
	
	public Bar GetBar(Part part, int bar)
	{
		// One bar's notes for the part's track and channel, with offsets relative to the bar
		// start.
		Note[] notes = GetNotes(part, bar, 1);
		return new Bar(notes);	
	}

	//-------------------------------------------------------------------------
	// GetNotes
	//-------------------------------------------------------------------------
	public Note[] GetNotes(int trackNumber, int bar, int numBars, int channel)
	{
		Note[] result = null;
		// Out-of-range track numbers return null instead of an empty array.
		if (m_sequence != null && m_sequence.Count > trackNumber)
		{
			Track track = m_sequence[trackNumber];
			result = GetNotes(track, bar, numBars, channel);
		}
		return result;
	}
	
	public Note[] GetNotes(Part part, int bar, int numBars)
	{
		// Unlike the track-number overload, this one indexes the sequence directly without a
		// bounds check.
		Track track = m_sequence[part.Track];
		int channel = part.Channel;
		return GetNotes(track, bar, numBars, channel);
	}
	
	/// <summary>
	/// Collects note-ons with nonzero velocity on the channel from the start of bar to just before
	/// bar + numBars. Each Note gets its offset from the first bar's start, the length of one bar,
	/// its duration from GetNoteOffTicks and its velocity. With 1920-tick bars, bar 1 and numBars
	/// 2, ticks 1920 to 5759 are scanned, and a note at 4000 gets offset 2080.
	/// </summary>
	public Note[] GetNotes(Track track, int bar, int numBars, int channel)
	{
		Note[] result = null;
		int firstTicks = GetBarStartTicks(bar);
		int lastTicks = GetBarStartTicks(bar + numBars);
		int barend = GetBarStartTicks(bar+1);
		int barlength = barend - firstTicks;
		MidiEvent evt = GetFirstEventAfter(track, firstTicks);
		ArrayList noteArray = new ArrayList();
		if (evt != null)
		{
			for (MidiEvent evt2 = evt; evt2 != null; evt2 = evt2.Next)
			{
				if (evt2.AbsoluteTicks >= lastTicks)
				{
					break;
				} else
				{
					ChannelMessage message = evt2.MidiMessage as ChannelMessage;
					if (message != null
						&& message.MidiChannel == channel
						&& message.Command == ChannelCommand.NoteOn
						&& message.Data2 != 0)
					{
						Note note = new Note(evt2.AbsoluteTicks-firstTicks, barlength, new MidiNote(message.Data1), evt2, GetNoteOffTicks(evt2), message.Data2);
						noteArray.Add(note);
					}
				}
			}
		}
		// An empty array, not null, when no notes are found.
		result = (Note[])noteArray.ToArray(typeof(Note));
		return result;
	}
	
	public string GetInstrumentName(int trackNumber, int channel)
	{
		string result = null;
		if (m_sequence.Count > trackNumber)
		{
			Track track = m_sequence[trackNumber];
			// Only the message and meta types of this search message are read by GetFirstMessage.
			MetaMessage metaMessage = new MetaMessage(MetaType.InstrumentName, new byte[1]);
			metaMessage = GetFirstMessage(metaMessage, track, channel, true);
			if (metaMessage != null)
			{
				byte[] metaBuf = metaMessage.GetBytes();
				char[] metaChars = new char[metaBuf.Length];
				System.Text.Encoding enc = System.Text.Encoding.ASCII;
				// Decodes the meta payload as ASCII, with one character per byte.
				enc.GetChars(metaBuf, 0, metaBuf.Length, metaChars, 0);
				result = new String(metaChars);
			}
		}
		return result;
	}
	
	public string GetTrackName(int trackNumber, int channel)
	{
		string result = null;
		if (m_sequence.Count > trackNumber)
		{
			Track track = m_sequence[trackNumber];
			MetaMessage metaMessage = new MetaMessage(MetaType.TrackName, new byte[1]);
			metaMessage = GetFirstMessage(metaMessage, track, channel, true);
			if (metaMessage != null)
			{
				byte[] metaBuf = metaMessage.GetBytes();
				char[] metaChars = new char[metaBuf.Length];
				System.Text.Encoding enc = System.Text.Encoding.ASCII;
				enc.GetChars(metaBuf, 0, metaBuf.Length, metaChars, 0);
				result = new String(metaChars);
			}
		}
		return result;
	}
	

	/// <summary>
	/// Returns the first meta message of srchMessage's meta type that is scoped to the channel.
	/// ChannelPrefix meta events set the channel that following meta events belong to, and any
	/// non-meta event ends that scope, so meta events with no prefix in effect match any channel.
	/// With stopOnNote, the search ends at the first note-on.
	/// </summary>
	public MetaMessage GetFirstMessage(MetaMessage srchMessage, Track track, int channel, bool stopOnNote)
	{
		MetaMessage result = null;
		int currentChannel = -1;
		for(MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			if(currentChannel < 0 || (currentChannel == channel) || evt.MidiMessage.MessageType != MessageType.Meta) // are we looking
			{
				if(evt.MidiMessage.MessageType == srchMessage.MessageType)
				{
					MetaMessage metaMessage = evt.MidiMessage as MetaMessage;
					if(metaMessage.MetaType == srchMessage.MetaType)
					{
						result = metaMessage;
						break;
					}
				}
				else if(currentChannel >= 0 && evt.MidiMessage.MessageType != MessageType.Meta)
				{
					// if we're searching for a particular channel and this isn't a meta event, set the 
					// channel back to something we can't find so that (if we find the right channel again)
					// we'll take any meta messages intersperced with a whole bunch of other messages.
					currentChannel = -1;
				}
				if(evt.MidiMessage.MessageType == MessageType.Meta)
				{
					MetaMessage metaMessage = evt.MidiMessage as MetaMessage;
					if(metaMessage.MetaType == MetaType.ChannelPrefix)
					{
						// The first data byte of a ChannelPrefix event is the channel number.
						currentChannel = metaMessage[0];
					}
				}
				if(stopOnNote)
				{
					ChannelMessage message = evt.MidiMessage as ChannelMessage;
					if(message != null && message.Command == ChannelCommand.NoteOn)
					{
						break;
					}
				}
			}
		}
		return result;
	}
	
	public Track GetTrack(int trackNo)
	{
		Track result = null;
		// Returns null for too-high track numbers; negative numbers are not checked.
		if (trackNo < m_sequence.Count)
		{
			result = m_sequence[trackNo];
		}
		return result;
	}
	
	/// <summary>
	/// Finds the first meta event of the type, or stops at the first note-on when stopOnNote is
	/// set; the setter methods use this to limit replacement to a track's opening setup.
	/// </summary>
	public MidiEvent GetFirstMetaEvent(Track track, MetaType type, bool stopOnNote)
	{
		MidiEvent result = null;
		for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			if (evt.MidiMessage.MessageType == MessageType.Meta)
			{
				MetaMessage metaMessage = evt.MidiMessage as MetaMessage;
				if (metaMessage.MetaType != type)
				{
					continue;
				}
				result = evt;
				break;
			} else if (stopOnNote
					&& evt.MidiMessage.MessageType == MessageType.Channel)
			{
				ChannelMessage message = evt.MidiMessage as ChannelMessage;
				if (message != null
					&& message.Command == ChannelCommand.NoteOn)
				{
					break;
				}
			}
		}
		return result;
	}
	
	/// <summary>
	/// Non-channel events are skipped; with stopOnNote a note-on ends the search unless the command
	/// searched for is NoteOn itself.
	/// </summary>
	public MidiEvent GetFirstChannelEvent(Track track, ChannelCommand command, bool stopOnNote)
	{
		MidiEvent result = null;
		for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			if (evt.MidiMessage.MessageType == MessageType.Channel)
			{
				ChannelMessage message = evt.MidiMessage as ChannelMessage;
				if (message.Command == command)
				{
					result = evt;
					break;
				} else if (stopOnNote
					   && message.Command == ChannelCommand.NoteOn)
				{
					break;
				}
			}
		}
		return result;
	}
	
	/// <summary>
	/// Matches controller events by their controller number in Data1; any other controller is
	/// skipped and the scan keeps going.
	/// </summary>
	public MidiEvent GetFirstChannelControllerEvent(Track track, ControllerType controller, bool stopOnNote)
	{
		MidiEvent result = null;
		for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			if (evt.MidiMessage.MessageType == MessageType.Channel)
			{
				ChannelMessage message = evt.MidiMessage as ChannelMessage;
				if (message.Command == ChannelCommand.Controller)
				{
					if (message.Data1 != (int)controller)
					{
						continue;
					} else
					{
						result = evt;
						break;
					}
				} else if (stopOnNote
					   && message.Command == ChannelCommand.NoteOn)
				{
					break;
				}
			}
		}
		return result;
	}
	/// <summary>
	/// Chooses up to numGameplayRows (track, channel) pairs, in track then channel order. A pair
	/// qualifies when every one of barCount bars from startBarOffset has notes and it is not the
	/// percussion channel. Each part carries the preset, volume and pan in effect at the start bar.
	/// With createMissing, the list is padded to the requested count with track 0, channel 0 parts
	/// that have no preset, volume 0 and centre pan 64.
	/// </summary>
	public Part[] PickGameplayParts(int numGameplayRows, int barCount, int startBarOffset, bool createMissing)
	{
		ArrayList foundParts = new ArrayList();
		int foundItems = 0;
		for (int trackidx = 0; trackidx < NumTracks; trackidx++)
		{
			for (int channelidx = 0; channelidx < MidiNote.MIDI_MAX_CHANNELS; channelidx++)
			{
				if (foundItems < numGameplayRows)
				{
					int barsWithNotes = BarsWithNotes(trackidx, startBarOffset, barCount, channelidx);
					if ((channelidx != MidiNote.PERCUSSION_CHANNEL) // can't play percussion on guitar
						&& (barsWithNotes == barCount))
					{
						foundParts.Add(new Part(trackidx, channelidx,
	 						GetPresetAtBar(trackidx, channelidx, startBarOffset),
							GetVolumeAtBar(trackidx,channelidx,startBarOffset),
							GetPanAtBar(trackidx,channelidx,startBarOffset)));
						UnityShim.Debug.Log("Music: Using track="+trackidx+" and channel="+channelidx+" for gameplay");
						foundItems++;
					} else if (barsWithNotes > 0) 
					{
						// Pairs with some notes but not every bar filled are logged and left out.
						UnityShim.Debug.LogWarning("Music: Unable to use track="+trackidx+" and channel="+channelidx+" for gameplay, it had "+barsWithNotes+" bars with notes");
					}
				} else
				{
					// Only leaves the channel loop; later tracks still run their loops but break
					// at once because the count has been reached.
					break;
				}
			}
		}
		if (foundItems < numGameplayRows)
		{
			UnityShim.Debug.LogWarning(String.Format("Did not find enough channels with music on them.  Found {0} wanted {1}",foundItems,numGameplayRows));
		}
		if (createMissing)
		{
			for (; foundItems < numGameplayRows; foundItems++)
			{
				foundParts.Add(new Part(0, 0, null, 0, 64));
			}
		}
		return (Part[])foundParts.ToArray(typeof(Part));
	}

	/// <summary>
	/// Returns every (track, channel) pair with notes in any bar of the window, except pairs equal
	/// under Part.Equals to one of the gameplay parts.
	/// </summary>
	public Part[] PickBackgroundParts(int numGameplayRows, int barCount, int startBarOffset, Part[] gameplayParts)
	{
		ArrayList foundParts = new ArrayList();
		for (int trackidx = 0; trackidx < NumTracks; trackidx++)
		{
			for (int channelidx = 0; channelidx < MidiNote.MIDI_MAX_CHANNELS; channelidx++)
			{
				if (HasNotes(trackidx, startBarOffset, barCount, channelidx))
				{
					Part testPart = new Part(trackidx, channelidx,
												GetPresetAtBar(trackidx, channelidx, startBarOffset),
												GetVolumeAtBar(trackidx,channelidx,startBarOffset),
												GetPanAtBar(trackidx,channelidx,startBarOffset));
					if (!System.Array.Exists(gameplayParts, 
											delegate(Part gamePart)
											{
													return gamePart.Equals(testPart);
											}))
					{
						foundParts.Add(testPart);
						UnityShim.Debug.Log("Music: Using track="+trackidx+" and channel="+channelidx+" as a backing track");
					}
				}
			}
		}
		return (Part[])foundParts.ToArray(typeof(Part));
	}


	//-------------------------------------------------------------------------
	// PRIVATE METHODS
	//-------------------------------------------------------------------------
	
	private MidiEvent GetFirstEventAfter(Track track, int startTick)
	{
		int low = 0;
		int high = track.Count-1;
		int mid;
		MidiEvent evt;
		do 
		{
			mid = (low + high)>>1;
			evt = track.GetMidiEvent(mid);
			if (evt.AbsoluteTicks < startTick)
			{
				low = mid+1;
			} else
			{
				high = mid;
			}
		} while (low < high);
		
		int idx = low;
		MidiEvent midiEvent = null;
		if (idx< track.Count)
		{
			midiEvent = track.GetMidiEvent(idx);
			if (midiEvent.AbsoluteTicks < startTick)
			{
				// The search stops at the last index even when its event is earlier than
				// startTick, so that case moves to the next event.
				midiEvent = midiEvent.Next;
			}
	
			// Some checks
			if (midiEvent != null)
			{
				// These checks only log and write a dump through search_error; the event found is
				// still returned.
				if (midiEvent.AbsoluteTicks < startTick)
				{
					search_error(track, "Found an event earlier than we expected", midiEvent.AbsoluteTicks, startTick);
				}
				if (midiEvent.Previous != null && midiEvent.Previous.AbsoluteTicks >= startTick)
				{
					search_error(track, "The event before we started was valid as well as our firstTick", midiEvent.Previous.AbsoluteTicks, startTick);
				}
			}
		}
		return midiEvent;
	}
	
	// needed for debugging binary search
	private void search_error(Track track, string errString, int erroneousVal, int expectedVal)
	{
		UnityShim.Debug.LogError(errString+"'"+erroneousVal+"' instead of '"+expectedVal+"'");
		StreamWriter sw = new StreamWriter("search_error"+erroneousVal+"_"+expectedVal+".txt");
		sw.WriteLine("Data Set");
		sw.WriteLine("========");
		int i = 0;
		for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			sw.WriteLine(i + ": tick=" + evt.AbsoluteTicks + " " + evt.MidiMessage.ToString());
			i++;
		}
		sw.WriteLine();
		sw.WriteLine("Search");
		sw.WriteLine("======");
		int low = 0;
		int high = track.Count-1;
		int mid;
		MidiEvent evt2;
		do 
		{
			mid = (low + high)>>1;
			evt2 = track.GetMidiEvent(mid);
			sw.WriteLine("left: "+low+" mid: "+mid+" right: "+high+" value:"+evt2.AbsoluteTicks);
			if (evt2.AbsoluteTicks < expectedVal)
			{
				low = mid+1;
			} else
			{
				high = mid;
			}
		} while (low < high);
		sw.WriteLine("CONCLUSION left: "+low+" mid: "+mid+" right: "+high+" value:"+track.GetMidiEvent(low).AbsoluteTicks);

		sw.Close();
	}

	/// <summary>
	/// Get Note off ticks for the given note on event.
	/// </summary>
	private int GetNoteOffTicks(MidiEvent noteOnEvent)
	{
		// Returns how long the note lasts in ticks: the distance to the next note-on or note-off
		// on the same channel and note number, or to an end-of-track event. For a note-on at 960
		// followed by its note-off at 1200, the result is 240. With neither found, the tick of the
		// track's last event is used.
		ChannelMessage message = noteOnEvent.MidiMessage as ChannelMessage;
		int trackEndTicks = noteOnEvent.AbsoluteTicks;
		// searching for end of note, which is another note off for the given note,
		// or the end of the track
		for (MidiEvent nextEvent = noteOnEvent.Next; nextEvent != null; nextEvent = nextEvent.Next)
		{
			trackEndTicks = nextEvent.AbsoluteTicks;
			ChannelMessage midiChannelMessage = nextEvent.MidiMessage as ChannelMessage;
			if (midiChannelMessage != null)
			{
				if (midiChannelMessage.MidiChannel != message.MidiChannel
					|| (midiChannelMessage.Command != ChannelCommand.NoteOff
						&& midiChannelMessage.Command != ChannelCommand.NoteOn)
					|| midiChannelMessage.Data1 != message.Data1)
				{
					continue;
				}
				break;
			}
			MetaMessage endOfTrackMessage = nextEvent.MidiMessage as MetaMessage;
			if (endOfTrackMessage != null
				&& endOfTrackMessage.MetaType == MetaType.EndOfTrack)
			{
				break;
			}
		}
		return trackEndTicks - noteOnEvent.AbsoluteTicks;
		}
		
	//-------------------------------------------------------------------------
	// CreateLoadSequence()
	//-------------------------------------------------------------------------
	private void CreateLoadSequence(byte[] textAsset)
	{
		// A default Sequence whose Load reads the division and tracks from the file bytes.
		m_sequence = new Sequence();

		// Still another way to do this is to copy the data from textAsset
		// into a MemoryStream, and then call m_sequence.Load() passing in
		//  the MemoryStream reference as the parameter
		using (Stream s = new MemoryStream(textAsset))
		{
			// The using block disposes the memory stream once loading ends.
			m_sequence.Load(s);
		}

		CreatePatchList();
	}
	
	private void CreateNewSequence(int numTracks)
	{
		m_sequence = new Sequence();
		CreatePatchList();
	}

	//-------------------------------------------------------------------------
	// CreateSequencer()
	//-------------------------------------------------------------------------
	private void CreateSequencer()
	{
		UnityShim.Debug.Log("Creating Sequencer");
		m_sequencer = new Sequencer();
		UnityShim.Debug.Log("Seting values");
		m_sequencer.Position = 0;
		// Position is set before the sequence is attached, so playback starts from tick 0.
		m_sequencer.Sequence = m_sequence;

		UnityShim.Debug.Log("Hooking events");
		m_sequencer.PlayingCompleted += HandlePlayingCompleted;
		m_sequencer.ChannelMessagePlayed += HandleChannelMessagePlayed;
		m_sequencer.Stopped += HandleStopped;
		m_sequencer.SysExMessagePlayed += HandleSysExMessagePlayed;
		m_sequencer.Chased += HandleChased;
		m_sequencer.MetaMessagePlayed += HandleMetaMessagePlayed;
	}	

	//-------------------------------------------------------------------------
	// HandleChannelMessagePlayed()
	//-------------------------------------------------------------------------
	void HandleChannelMessagePlayed(object sender, ChannelMessageEventArgs e)
	{
		// Each channel message the sequencer plays is forwarded to the soundfont output.
		m_outputDevice.Send(e.Message);
	}
	
	//-------------------------------------------------------------------------
	// HandleChased()
	//-------------------------------------------------------------------------
	void HandleChased(object sender, ChasedEventArgs e)
	{
		// Forwards the channel messages the sequencer chases when its position changes, so the
		// output's state matches the new position.
		foreach(ChannelMessage message in e.Messages)
		{
			m_outputDevice.Send(message);
		}
	}

	//-------------------------------------------------------------------------
	// HandleSysExMessagePlayed()
	//-------------------------------------------------------------------------
	void HandleSysExMessagePlayed(object sender, SysExMessageEventArgs e)
	{
	}
	
	//-------------------------------------------------------------------------
	// HandleMetaMessagePlayed()
	//-------------------------------------------------------------------------
	void HandleMetaMessagePlayed(object sender, MetaMessageEventArgs e)
	{
		if (e.Message.MetaType == MetaType.TimeSignature)
		{
			if (e.Message.Length == 4)
			{
				byte[] tsData = e.Message.GetBytes();
				// The second byte of a MIDI time signature is a power-of-two exponent: 3 becomes a
				// denominator of 1 << 3 = 8.
				m_timeSig = new TimeSig(tsData[0], (byte)(1<<tsData[1]), tsData[2], tsData[3]);
			}
		}
	}

	//-------------------------------------------------------------------------
	// HandleStopped()
	//-------------------------------------------------------------------------
	void HandleStopped(object sender, StoppedEventArgs e)
	{
		// Forwards the messages carried by the Stopped event to the output device.
		foreach(ChannelMessage message in e.Messages)
		{
			m_outputDevice.Send(message);
		}
	}

	//-------------------------------------------------------------------------
	// HandlePlayingCompleted()
	//-------------------------------------------------------------------------
	void HandlePlayingCompleted(object sender, EventArgs e)
	{
		m_isPlaying = false;
		// Positive counts go down by one per completed pass; negative counts are never
		// decremented, so they keep requesting loops.
		if (PlayCount > 0)
		{
			PlayCount--;
		}

		if(PlayCount != 0)
		{
			// The restart is deferred to CheckRepeat on the next Update instead of happening
			// inside this handler.
			m_needLoop = true;
		}
		else
		{
			m_outputDevice.Reset();
			TheAudioManager.instance.AllNotesOff(); // change into mute
		}
	}

	/// <summary>
	/// Bar numbers are converted using the current time signature only, ignoring any changes
	/// earlier in the song: division 480 in 6/8 gives 240 * 6 = 1440 ticks per bar, so bar 3 starts
	/// at tick 4320.
	/// </summary>
	public int GetBarStartTicks(int barNumber)
	{
		int div = m_sequence.Division;
		int ticksInQuarter = div * 4 / m_timeSig.Denominator;
		int barLength = ticksInQuarter * m_timeSig.Numerator ;
		return barLength * barNumber;
	}

	//-------------------------------------------------------------------------
	// CreatePatchList()
	//-------------------------------------------------------------------------
	private void CreatePatchList()
	{
		// The loader's pushing presets when it doesn't find them.
		// We really need to find them or start in a known state.
		m_presets = new List<PresetID>();
		
		// an instrument that is set here doesn't have false in the bool array
		// an instrument that is set here has true in the channel array
		
		bool[] instrumentSet = new bool[MidiNote.MIDI_MAX_CHANNELS];
		bool[] instrumentUsed = new bool[MidiNote.MIDI_MAX_CHANNELS];
		for(int channel = 0; channel < MidiNote.MIDI_MAX_CHANNELS; channel++)
		{
			instrumentSet[channel] = false;
			instrumentUsed[channel] = false;
		}

		// Builds m_presets from every track: each program change adds a preset using the bank last
		// selected on its channel within the same track. Channels that play messages but never get
		// a program change get defaults afterwards.
		foreach (Track track in m_sequence)
		{
			int[] banknums = new int[MidiNote.MIDI_MAX_CHANNELS];
			
			// Set All channels back to bank 0, except for the drum channel, it is special, hence bank 128
			for (int channel = 0; channel < MidiNote.MIDI_MAX_CHANNELS; channel++)
			{
				banknums[channel] = 0;
			}
			// Bank numbers start fresh for each track, with the percussion channel on bank 128.
			banknums[MidiNote.PERCUSSION_CHANNEL] = 128;


			for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
			{
				MetaMessage endofMessage = evt.MidiMessage as MetaMessage;
				if(endofMessage != null)
				{
					if(endofMessage.MetaType == MetaType.EndOfTrack)
					{
						break;
					}
				}

				ChannelMessage message = evt.MidiMessage as ChannelMessage;
				if(message != null)
				{
					instrumentUsed[message.MidiChannel] = true;
					switch (message.Command)
					{
					case ChannelCommand.Controller:
						// Controller 0 is bank select; other controllers continue to the next
						// event.
						if(message.Data1 != 0)
							continue;
						
						if(message.MidiChannel == MidiNote.PERCUSSION_CHANNEL)
						{
							// converting drum banks to serato's version, for us all drums are in bank 128
							banknums[message.MidiChannel] = 128 - message.Data2;
						}
						else	
						{
							banknums[message.MidiChannel] = message.Data2;
						}
						continue;
						
					case ChannelCommand.ProgramChange:
						m_presets.Add(new PresetID(banknums[message.MidiChannel], message.Data1));
						instrumentSet[message.MidiChannel] = true;
						break;
					}
				}
			}
		}
		
		// Makes sure at most one default bank 0, program 0 preset is added, however many melodic
		// channels lack a program change.
		bool noZeroToAdd = false;
		// Handle instruments that are used but don't get a program change message
		for (int channelidx = 0; channelidx < MidiNote.MIDI_MAX_CHANNELS; channelidx++)
		{
			if (instrumentUsed[channelidx] && !instrumentSet[channelidx])
			{
				if (channelidx == MidiNote.PERCUSSION_CHANNEL)
				{
					// must be a drum track
					m_presets.Add(new PresetID(128, 0));
				} else 
				{
					// ensuring that we only add 1 track
					if (!noZeroToAdd)
					{
						m_presets.Add(new PresetID(0, 0));
						noZeroToAdd = true;
					}
				}
			}
		}
	}

	// Search Timeline from last played bar to get patch from track/channel
	public PresetID GetPresetAtBar(int trackNo, int channelNo, int barNo)
	{
		int tickTime = GetBarStartTicks(barNo);
		return GetPreset(trackNo, channelNo, tickTime );
	}

	// Search Timeline from last played bar to get patch from track/channel
	public PresetID GetPreset(int trackNo, int channelNo, int tickTime)
	{
		// Returns null when no program change on this channel happens at or before tickTime.
		PresetID result = null;
		Track track = m_sequence[trackNo];
		// We got to this bar because of a loop of some kind so we need to make sure that
		// we search through the whole sequence so that we get this patch right
		int bank = 0;
		if (channelNo == MidiNote.PERCUSSION_CHANNEL)
		{
			bank = 128;
		}
		for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			// Events exactly at tickTime are still included, so a patch set at a bar's first tick
			// counts for that bar.
			if (evt.AbsoluteTicks > tickTime)
			{
				break;
			}
			ChannelMessage message = evt.MidiMessage as ChannelMessage;
			if (message != null)
			{
				if (message.MidiChannel == channelNo)
				{
					switch (message.Command)
					{
					case ChannelCommand.Controller:
						if (message.Data1 != 0)
							continue;
						
						if (message.MidiChannel == MidiNote.PERCUSSION_CHANNEL)
						{
							// converting drum banks to serato's version, for us all drums are in bank 128
							bank = 128 - message.Data2;
						}
						else	
						{
							bank = message.Data2;
						}
						continue;
						
					case ChannelCommand.ProgramChange:
						result = new PresetID(bank, message.Data1);
						// This break only leaves the switch, so scanning goes on and the last
						// program change up to tickTime wins.
						break;
					}
				}
			}
		}
		return result;
	}
	
	// Search Timeline from last played bar to get volume from track/channel
	public int GetVolumeAtBar(int trackNo, int channelNo, int barNo)
	{
		int tickTime = GetBarStartTicks(barNo);
		return GetVolume(trackNo, channelNo, tickTime );
	}

	// Search Timeline from last played bar to get volume from track/channel
	public int GetVolume(int trackNo, int channelNo, int tickTime)
	{
		// Returned unchanged when the channel has no volume controller at or before tickTime.
		int result = 127; // Default volume maximum
		Track track = m_sequence[trackNo];
		for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			if (evt.AbsoluteTicks > tickTime)
			{
				break;
			}
			ChannelMessage message = evt.MidiMessage as ChannelMessage;
			if (message != null)
			{
				if (message.MidiChannel == channelNo)
				{
					switch (message.Command)
					{
					case ChannelCommand.Controller:
						if (message.Data1 != (int)ControllerType.Volume)
						{
							continue;
						} else
						{
							result = message.Data2;
						}
						// Leaves only the switch; a later volume controller before tickTime
						// replaces this value.
						break;
					}
				}
			}
		}
		return result;
	}

	// Search Timeline from last played bar to get pan from track/channel
	public int GetPanAtBar(int trackNo, int channelNo, int barNo)
	{
		int tickTime = GetBarStartTicks(barNo);
		return GetPan(trackNo, channelNo, tickTime );
	}

	// Search Timeline from last played bar to get pan from track/channel
	public int GetPan(int trackNo, int channelNo, int tickTime)
	{
		// 64 is the middle of the 0 to 127 pan range and is returned when no pan controller comes
		// first.
		int result = 64; // Default pan middle
		Track track = m_sequence[trackNo];
		for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
		{
			if (evt.AbsoluteTicks > tickTime)
			{
				break;
			}
			ChannelMessage message = evt.MidiMessage as ChannelMessage;
			if (message != null)
			{
				if (message.MidiChannel == channelNo)
				{
					switch (message.Command)
					{
					case ChannelCommand.Controller:
						if (message.Data1 != (int)ControllerType.Pan)
						{
							continue;
						} else
						{
							result = message.Data2;
						}
						break;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Writes one text file per track for meta events and one per track and channel for channel
	/// events, with each event on its own line as its tick and message text. Files are named after
	/// the given path with the track and channel added before the extension: "out/song.txt" for
	/// track 2, channel 3 becomes "out/song_2_3.txt".
	/// </summary>
	public void DumpData(string filename, int barCount)
	{
		string truncname = Path.Combine(Path.GetDirectoryName(filename),
										Path.GetFileNameWithoutExtension(filename));
        string extname = Path.GetExtension(filename);
		for (int trackIdx = 0; trackIdx < m_sequence.Count; trackIdx++)
		{
			StreamWriter sw = null;
			Track track = m_sequence[trackIdx];
			// Pass -1 collects only meta events; passes 0 and up collect channel messages for that
			// channel.
			for (int channelIdx = -1; channelIdx < MidiNote.MIDI_MAX_CHANNELS; channelIdx++)
			{
				for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
				{
					ChannelMessage message = evt.MidiMessage as ChannelMessage;
					if (message != null)
					{
						if (message.MidiChannel == channelIdx)
						{
							if (sw == null)
							{
								sw = new StreamWriter(truncname + "_" + trackIdx + "_" + channelIdx + extname);
							}
							sw.WriteLine(evt.AbsoluteTicks.ToString() + " " + message.ToString());
						}
					}
					else if (channelIdx == -1)
					{
						MetaMessage metamess = evt.MidiMessage as MetaMessage;
						if(metamess != null)
						{
								if (sw == null)
								{
									sw = new StreamWriter(truncname + "_" + trackIdx + "_" + "meta" + extname);
								}

								sw.WriteLine(evt.AbsoluteTicks.ToString() + " " + metamess.ToString());
						}
					}
				}
				// Each pass closes its own file, so a file is only created when that pass finds at
				// least one event.
				if (sw != null)
				{
					sw.Close();
					sw = null;
				}
			}

		}
	}

	/// <summary>
	/// Across all tracks, returns the latest meta message of the type at or before the bar's start
	/// tick. Because the comparison is strict, ties at the same tick keep the one found first. The
	/// starting tick of -1 lets an event at tick 0 win.
	/// </summary>
	public MetaMessage GetMetaMessageAtBar(int barNo, MetaType msgType)
	{
		MetaMessage result = null;
		int tickTime = GetBarStartTicks(barNo);
		int tickForResult = -1;
	 	foreach (Track track in m_sequence)
		{
			for (MidiEvent evt = track.GetMidiEvent(0); evt != null; evt = evt.Next)
			{
				if (evt.AbsoluteTicks > tickTime)
				{
					break;
				}
				MetaMessage metaMessage = evt.MidiMessage as MetaMessage;
				if(metaMessage != null)
				{
					if(metaMessage.MetaType == msgType)
					{
						if(evt.AbsoluteTicks > tickForResult)
						{
							result = metaMessage;
							tickForResult = evt.AbsoluteTicks;
						}
					}
				}
			}
		}
		return result;
	}
	
	public TimeSig GetTimeSignatureAtBar(int barNo) 
	{
		// The fallback is 4/4 with 24 clocks per click and 8 thirty-second notes per quarter.
		TimeSig result = new TimeSig(4, 4, 24, 8); // default time signature
		MetaMessage foundMessage = GetMetaMessageAtBar(barNo, MetaType.TimeSignature);
		if(foundMessage != null)
		{
			byte[] tsData = foundMessage.GetBytes();
			UnityShim.Debug.Log(string.Format("Found Time Signature {0},{1},{2},{3}",tsData[0],tsData[1],tsData[2],tsData[3]));
			result = new TimeSig(tsData[0], (byte)(1<<tsData[1]), tsData[2], tsData[3]);
		}
		return result;
	}
	
	public int GetTempoAtBar(int barNo)
	{
		// 500000 microseconds per quarter note is the MIDI default tempo, 120 beats per minute,
		// used when no tempo event is found.
		int result = 500000;
		MetaMessage foundMessage = GetMetaMessageAtBar(barNo, MetaType.Tempo);
		if (foundMessage != null)
		{
			TempoChangeBuilder builder = new TempoChangeBuilder(foundMessage);
			result = builder.Tempo;
		}
		return result;
	}

	// DYNAMIC EDITING HELPER FUNCTIONS

	private void add_control_track()
	{
		// Added before any gameplay track, so it gets sequence index 0 and the returned number -1.
		AddTrack(false);
	}
	
	// these functions work on an offset of 1 to allow for the control track
	private Track get_track(int trackNo)
	{
		return m_sequence[trackNo+1];
	}

	private int get_channel(int trackNo)
	{
		// Track numbers below the percussion channel map to the same channel; any at or above it
		// move up one, so the percussion channel is never used for an added track.
		int result = trackNo;
		if (result >= MidiNote.PERCUSSION_CHANNEL)
		{
			result++;
		}
		return result;
	}
	
	
	/// <summary>
	/// For each gameplay index, the first m_barCount recorded bars are written again
	/// m_gameplayLoopCount - 1 times. Empty bar slots are skipped. With 4 gameplay bars and a loop
	/// count of 3, bar 1 is also written as bars 5 and 9.
	/// </summary>
	private void duplicate_gameplay_tracks()
	{
		for (int trackNo = 0; trackNo < m_gameplayTracks.Count; trackNo++)
		{
			int newBarNumber = m_barCount;
			for (int i = 0; i < m_gameplayLoopCount-1; i++)
			{
				for (int bar = 0; bar < m_barCount; bar++)
				{
					if (m_gameplayBars[trackNo].bars[bar] != null)
					{
						int barToWrite = newBarNumber + bar;
						AddBar(barToWrite, trackNo, m_gameplayBars[trackNo].bars[bar]);
					}
				}
				newBarNumber += m_barCount;
			}
		}
	}
    
    private TimeSig get_default_timesig()
    {
        TimeSig result = TimeSig.DEFAULT;
        // Each track is checked for a time signature before its first note, and a later track's
        // signature replaces an earlier one.
        foreach (Track track in m_sequence)
        {
            MidiEvent sigEvent = GetFirstMetaEvent(track, MetaType.TimeSignature, true);
            if(sigEvent != null)
            {
                MetaMessage metaMessage = sigEvent.MidiMessage as MetaMessage;
                if(metaMessage != null)
                {
                    if(metaMessage.MetaType == MetaType.TimeSignature)
                    {
                        // A standard time signature payload has four bytes; other lengths are
                        // ignored.
                        if (metaMessage.Length == 4)
                        {
                            byte[] tsData = metaMessage.GetBytes();
                            result = new TimeSig(tsData[0], (byte)(1<<tsData[1]), tsData[2], tsData[3]);
                        }
                    }
                }
            }
        }
        return result;

    }

	/// <summary>
	/// Per gameplay track, the bars written in its first pass plus its volume, pan and preset
	/// overrides. -1 and INVALID_PRESET mark values that were never set.
	/// </summary>
	private class TrackInfo
	{
		public Bar[] bars; // will contain bars when the track is gameplay
		public int midiVolume; // will contain -1 unless it's overridden for a particular trackinfo
		public int midiPan;  // will contain -1 unless it's overridden for a particular trackinfo
		public PresetID preset;
		
		public TrackInfo(int barCount)
		{
			bars = new Bar[barCount];
			midiVolume = -1;
			midiPan = -1;
			preset = PresetID.INVALID_PRESET;
		}
	}
}
