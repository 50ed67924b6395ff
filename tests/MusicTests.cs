using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// The front-end music as the game has it: BeatSliderResources registers the resource types and
/// reads /Application/build/ResourceDirectory.xml once, then MidiResource "merged_overture" and
/// SoundFontResource "overture" as TheGame fetches them.
/// </summary>
static class Overture
{
	static readonly object s_lock = new object();
	static bool s_loaded;

	public static MidiResource midi { get { Load(); return (MidiResource)TheResourceManager.instance.GetResource(typeof(MidiResource), "merged_overture"); } }
	public static SoundFontResource font { get { Load(); return (SoundFontResource)TheResourceManager.instance.GetResource(typeof(SoundFontResource), "overture"); } }

	/// <summary>Registers the resource types and XML formats, as the game does, once a process.</summary>
	public static void Load()
	{
		lock (s_lock)
		{
			if (s_loaded) return;
			BeatSliderResources.Register();
			s_loaded = true;
		}
	}

	/// <summary>Builds the music as TheGame does at start-up: loaded, not playing.</summary>
	public static Music LoadFrontEndMusic()
	{
		FrontEndMusic.instance.SetMusic(midi, font, -1);
		return FrontEndMusic.instance.music;
	}
}

/// <summary>A voice: one of TheAudioManager's sources from when it starts playing until it stops.</summary>
class Voice
{
	public string clip;
	public float pitch;
	public double on, off = double.PositiveInfinity;
	public override string ToString() { return string.Format("{0} x{1:0.###} {2:0.000}-{3:0.000}", clip, pitch, on, off); }

	/// <summary>Polls every source's player from this thread until the clock reaches the given second.</summary>
	public static List<Voice> Watch(Stopwatch clock, double until)
	{
		var voices = new List<Voice>();
		var open = new Voice[TheAudioManager.MAX_SOUNDS];
		while (clock.Elapsed.TotalSeconds < until)
		{
			double t = clock.Elapsed.TotalSeconds;
			SoundEnginePSM.SoundSource[] sources = TheAudioManager.instance.m_audioSources;
			for (int i = 0; i < sources.Length; i++)
			{
				bool playing = sources[i].isPlaying;
				if (open[i] != null && (!playing || sources[i].pitch != open[i].pitch))
				{
					open[i].off = t;
					open[i] = null;
				}
				if (playing && open[i] == null)
				{
					open[i] = new Voice { clip = sources[i].clip.name, pitch = sources[i].pitch, on = t };
					voices.Add(open[i]);
				}
			}
			Thread.Sleep(1);
		}
		return voices;
	}

	public static float Pitch(int note, int rootKey) { return (float)Math.Pow(2, (note - rootKey) / 12.0); }
}

[Collection("Music")]
public class MusicLoadingTests
{
	[Fact]
	public void TheOverturesFileGivesMusicItsGameplayRowsAndTheirBars()
	{
		Music music = Overture.LoadFrontEndMusic();

		Assert.False(music.Playing);
		// The rows are the first four parts with notes in every bar: channel 3 has notes in bars 0
		// and 2 only, so it plays in the background with the bass.
		Assert.Equal(new[] { "(1,0)", "(1,1)", "(1,2)", "(1,4)" }, music.GameplayParts.Select(p => p.ToString()));
		Assert.Equal(new[] { "(1,3)", "(2,5)" }, music.BackgroundParts.Select(p => p.ToString()));
		Assert.Equal(new PresetID(0, 1), music.BackgroundParts[1].Patch);

		int[][] notes = { new[] { 69, 71, 72, 74 }, new[] { 64, 66, 67, 69 }, new[] { 60, 62, 64, 65 }, new[] { 57, 59, 60, 62 } };
		int[] offsets = { 0, 480, 960, 0 };
		int[] durations = { 480, 480, 480, 1440 };
		for (int row = 0; row < 4; row++)
		{
			for (int col = 0; col < 4; col++)
			{
				Bar bar = music.GetBar(col, row, false);
				Assert.Equal(1, bar.Length);
				Assert.Equal(notes[row][col], bar[0].MidiNote.NoteNumber);
				Assert.Equal(offsets[row], bar[0].BarOffset);
				Assert.Equal(durations[row], bar[0].Duration);
				// One voice of the lead sample (root key 69), looped until the note-off.
				SoundTrigger trigger = ((DirectNote)bar[0]).triggers.Single();
				Assert.Equal("lead", trigger.clip.name);
				Assert.Equal(Voice.Pitch(notes[row][col], 69), trigger.relativePitch, 4);
				Assert.True(trigger.loop);
			}
		}
	}

	[Fact]
	public void BarsAreCountedFromTheTimeSignatureUpToTheEndOfTheTracks()
	{
		Music music = Overture.LoadFrontEndMusic();

		// 3/4 at 480 ticks a quarter note gives 1440-tick bars. The tracks end at tick 5760, on the
		// line closing bar 4: 4 bars (4/4 would give 3), one loop of the front end's 4 columns.
		Assert.Equal(4, ((MidiComposition)music.Composition).barCount);
		Assert.Equal(1, music.gameplayLoopCount);
		Assert.Equal(5760, music.CurrentComposition.Length);
		Assert.Equal(5760, music.CurrentComposition.MeasureLength);
	}
}

[Collection("Music")]
public class MusicPlaybackTests
{
	[Fact]
	public void PlayingStartsTheFirstBarsNotesOnThePlayersAtTheirTimesAndStopsThemAtTheirNoteOffs()
	{
		Overture.LoadFrontEndMusic();
		var clock = Stopwatch.StartNew();
		List<Voice> voices;
		// As a screen asks for the overture with one level completed: the rows stay muted and the
		// second background track, the bass, plays; at 120 bpm its first bar holds A2 from 0 to
		// 0.75 s, E3 from 0.5 to 1 s and A3 from 1 to 1.5 s.
		FrontEndMusic.instance.SetMusic(Overture.midi, Overture.font, 1);
		try { voices = Voice.Watch(clock, 1.7); }
		finally { FrontEndMusic.instance.Stop(); }

		string heard = string.Join("; ", voices);
		List<Voice> firstBar = voices.Where(v => v.on < 1.35).ToList();
		Assert.True(firstBar.Count == 3, heard);
		double[,] expected = { { 45, 0, 0.75 }, { 52, 0.5, 1.0 }, { 57, 1.0, 1.5 } };
		for (int i = 0; i < 3; i++)
		{
			Voice v = firstBar[i];
			Assert.Equal("bass", v.clip);
			Assert.True(Math.Abs(v.pitch - Voice.Pitch((int)expected[i, 0], 45)) < 1e-3, heard);
			Assert.True(Math.Abs(v.on - expected[i, 1]) < 0.15, heard);
			Assert.True(Math.Abs(v.off - expected[i, 2]) < 0.15, heard);
		}
		// Stopping the music stops the voice still sounding (the second bar's).
		Assert.Equal(0, TheAudioManager.instance.Active);
	}

	[Fact]
	public void TheCompletedLevelPicksTheOneBackgroundTrackThatPlays()
	{
		Overture.LoadFrontEndMusic();
		// The background parts lie on MIDI tracks 1 (channel 3's fill, E5 on the lead sample) and
		// 2 (the bass, A2); the level counts round them.
		var heard = new List<string>();
		foreach (int level in new[] { 0, 1, 2 })
		{
			var clock = Stopwatch.StartNew();
			FrontEndMusic.instance.SetMusic(Overture.midi, Overture.font, level);
			try { heard.Add(string.Join(",", Voice.Watch(clock, 0.3).Select(v => v.clip + "@" + Math.Round(v.pitch, 3)))); }
			finally { FrontEndMusic.instance.Stop(); }
		}
		Assert.Equal(new[] { "lead@1.498", "bass@1", "lead@1.498" }, heard);
	}
}

[Collection("Music")]
public class SoundFontTests
{
	[Fact]
	public void ALineTheParserDoesNotAcceptStopsTheParseKeepingWhatCameBefore()
	{
		string text = File.ReadAllText(Overture.font.buildFullFileName);
		string prefix = Overture.font.intermediatePrefix;

		// An unknown generator in the layer of the lead preset: that preset is still completed with
		// its layer, the bass preset after it is never read.
		SoundFont broken = new SoundFont(Encoding.ASCII.GetBytes(text.Replace("Instrument=lead", "Instrument=lead\nL_Loudness=3")), prefix);
		Assert.Equal("lead", broken.LookupPreset(new PresetID(0, 0)).GetInstruments().Single().Name);
		Assert.Null(broken.LookupPreset(new PresetID(0, 1)));
		Assert.NotNull(new SoundFont(Encoding.ASCII.GetBytes(text), prefix).LookupPreset(new PresetID(0, 1)));

		// A line before the first section header: nothing is read.
		SoundFont headless = new SoundFont(Encoding.ASCII.GetBytes("Version=1\n" + text), prefix);
		Assert.Null(headless.LookupPreset(new PresetID(0, 0)));

		// A second preset on the lead's bank and program: the parse stops at the preset after it.
		SoundFont twice = new SoundFont(Encoding.ASCII.GetBytes(text.Replace("PresetName=bass", "PresetName=again\nBank=0\nProgram=0\nPresetName=bass")), prefix);
		Assert.Equal("lead", twice.LookupPreset(new PresetID(0, 0)).Name);
		Assert.Null(twice.LookupPreset(new PresetID(0, 1)));
	}

	[Fact]
	public void EachSampleLinkedToAnotherStaysInItsRing()
	{
		var left = new SampleReference("pianoL", 8000, 60, 0, 1);
		var right = new SampleReference("pianoR", 8000, 60, 0, 1);
		var soft = new SampleReference("pianoS", 8000, 60, 0, 1);
		left.Link(right);
		left.Link(soft);

		Assert.True(left.PerformValidityCheck(r => r == right));
		Assert.True(left.PerformValidityCheck(r => r == soft));
		Assert.True(right.PerformValidityCheck(r => r == soft));
	}
}

public class MidiNoteTests
{
	[Fact]
	public void ANoteNameGivesTheNumberThatToStringNamesAgain()
	{
		// C-2 is note 0, so octave 3 runs from C3 (60) to B3 (71).
		Assert.Equal(60, new MidiNote("C3").NoteNumber);
		Assert.Equal(69, new MidiNote("A3").NoteNumber);
		Assert.Equal(70, new MidiNote("Bb3").NoteNumber);
		Assert.Equal("A3(69)", new MidiNote("A3").ToString());
	}
}

[Collection("Music")]
public class CompositionTests
{
	/// <summary>The overture's sound font, loaded as the front end loads it.</summary>
	static SoundFont Font()
	{
		Overture.LoadFrontEndMusic();
		return Overture.font.soundFont;
	}

	static Bar OneNoteBar(int note, int offset, int barLength)
	{
		return new Bar(new[] { new Note(offset, barLength, new MidiNote(note), null, 480, 100) });
	}

	[Fact]
	public void ACompositionReadFromAFilePlaysStopsAndTakesBars()
	{
		var composition = new MidiComposition(File.ReadAllBytes(Overture.midi.buildFullFileName), Font());

		composition.Play(1);
		Assert.True(composition.Playing);
		composition.Stop();
		Assert.False(composition.Playing);
		// Track 0 is the file's track 1, whose channel 0 plays the first gameplay row.
		composition.AddBar(0, 0, OneNoteBar(60, 240, 1440));
		Assert.Contains(composition.GetNotes(1, 0, 1, 0), n => n.MidiNote.NoteNumber == 60 && n.BarOffset == 240);
	}

	[Fact]
	public void ABuiltCompositionIn3_4PlacesItsBarsAndItsEndAt1440TickBars()
	{
		var composition = new MidiComposition(480, Font(), 4, 4, 1);
		composition.SetTimeSignature(new TimeSig(3, 4, 24, 8));
		int track = composition.AddTrack(true);
		composition.EditingBegin();
		composition.AddBar(1, track, OneNoteBar(69, 0, 1440));
		composition.EditingEnd();

		Assert.Equal(5760, composition.MeasureLength);
		Assert.Equal(5760, composition.Length);
		Assert.Equal(1440, composition.GetTrack(track + 1).GetMidiEvent(0).AbsoluteTicks);
	}

	[Fact]
	public void ABarWhoseRegularChannelIsPastItsRemixesDumpsItsNotesFromSlotZero()
	{
		DirectNote note = (DirectNote)Overture.LoadFrontEndMusic().GetBar(0, 0, false)[0];
		new DirectBar(new[] { note }, 3, 2).DumpNotes();
	}

	[Fact]
	public void EditingOneCompositionWhileAnotherIsCreatedAndDisposedDoesNotFreezeTheAudioWorker()
	{
		SoundFont font = Font();
		var editing = new DirectComposition(font, 480, 4, 4, 1, false);
		var worker = new Thread(() =>
		{
			editing.EditingBegin();
			// Long enough for the audio worker to come round to the locked composition.
			Thread.Sleep(50);
			new DirectComposition(font, 480, 4, 4, 1, false).Dispose();
			editing.EditingEnd();
		});
		worker.IsBackground = true;
		worker.Start();
		Assert.True(worker.Join(5000));
		editing.Dispose();
	}
}
