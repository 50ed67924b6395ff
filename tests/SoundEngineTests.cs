/*
 * Checks the SoundEnginePSM facade: loading a clip, playing it until it runs out, clearing the
 * clip, keeping pan, volume and pitch, and parsing a padded WAV chunk. WriteWav builds its test
 * files in the temp folder with a standard RIFF header.
 */
using System.IO;
using System.Threading;
using Xunit;

public class SoundEngineTests
{
	/// <summary>Writes a mono 16-bit 8 kHz WAV of silence lasting the given seconds.</summary>
	public static string WriteWav(string name, double seconds)
	{
		string path = Path.Combine(Path.GetTempPath(), name);
		// Two bytes per 16-bit mono sample, so 0.2 seconds gives 1600 samples, or 3200 bytes.
		int dataSize = (int)(8000 * seconds) * 2;
		using (var w = new BinaryWriter(File.Create(path)))
		{
			// The RIFF size counts everything after itself: the WAVE tag, the 24-byte fmt chunk
			// and the 8-byte data header make 36, plus the samples.
			w.Write("RIFF".ToCharArray()); w.Write(36 + dataSize); w.Write("WAVE".ToCharArray());
			w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
			// Byte rate 16000 is 8000 samples times 2 bytes, and block align 2 is one 16-bit mono
			// frame.
			w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
			w.Write("data".ToCharArray()); w.Write(dataSize); w.Write(new byte[dataSize]);
		}
		return path;
	}

	[Fact]
	public void TheFacadePlaysAClipThroughTheSimulatorsEngineUntilItHasPlayedOut()
	{
		var clip = new SoundEnginePSM.SoundClip(WriteWav("facade.wav", 0.2));
		Assert.Equal(1, clip.channels);
		var source = new SoundEnginePSM.SoundSource();
		source.clip = clip;
		Assert.False(source.isPlaying);
		source.Play();
		Assert.True(source.isPlaying);
		Thread.Sleep(400);
		Assert.False(source.isPlaying);
	}

	[Fact]
	public void SettingTheClipToNullStopsAndClearsIt()
	{
		var source = new SoundEnginePSM.SoundSource();
		source.clip = new SoundEnginePSM.SoundClip(WriteWav("cleared.wav", 1));
		source.Play();
		source.clip = null;
		Assert.Null(source.clip);
		Assert.False(source.isPlaying);
	}

	[Fact]
	public void PanVolumeAndPitchReadBeforePlayAreTheStoredOnes()
	{
		var source = new SoundEnginePSM.SoundSource();
		Assert.Equal(0.0f, source.pan);
		source.pan = -0.5f;
		source.volume = 0.25f;
		source.pitch = 2.0f;
		Assert.Equal(-0.5f, source.pan);
		Assert.Equal(0.25f, source.volume);
		Assert.Equal(2.0f, source.pitch);
	}

	[Fact]
	public void AWavWhoseLastChunkIsOddAndPaddedLoads()
	{
		var memory = new MemoryStream();
		using (var w = new BinaryWriter(memory))
		{
			w.Write("RIFF".ToCharArray()); w.Write(40); w.Write("WAVE".ToCharArray());
			w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
			w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
			// The data chunk declares 3 bytes but 4 are written, the pad byte keeping chunks
			// word-aligned; the RIFF size 40 counts it, and the parser must still report 3.
			w.Write("data".ToCharArray()); w.Write(3); w.Write(new byte[4]);
		}
		var wav = new SoundEnginePSM.WAVFile(memory.ToArray());
		Assert.Equal(3, wav.DataSizeBytes);
	}
}
