// Stand-in for the PlayStation Mobile host runtime: the Sce.PlayStation.Core.Audio part (Sound,
// SoundPlayer), used by src/SoundEngine. Nothing is heard: a Sound knows its length from the WAV
// header, and a SoundPlayer reports Playing until that length, divided by PlaybackRate, has passed
// on the wall clock (never while Loop is set).
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Sce.PlayStation.Core.Audio
{
	public enum SoundStatus { Stopped, Playing }

	public class Sound : IDisposable
	{
		public Sound(string fileName)
		{
			if (!File.Exists(fileName)) throw new FileNotFoundException("sound not found", fileName);
			using (BinaryReader r = new BinaryReader(File.OpenRead(fileName)))
			{
				if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw bad(fileName);
				r.ReadInt32();
				if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw bad(fileName);
				int byteRate = 0;
				long dataSize = -1;
				while (r.BaseStream.Length - r.BaseStream.Position >= 8 && (byteRate == 0 || dataSize < 0))
				{
					string id = Encoding.ASCII.GetString(r.ReadBytes(4));
					long size = r.ReadUInt32();
					long next = r.BaseStream.Position + size + (size & 1);
					if (id == "fmt " && size >= 16)
					{
						r.ReadBytes(8);             // format tag, channels, sample rate
						byteRate = r.ReadInt32();
					}
					else if (id == "data")
						dataSize = size;
					r.BaseStream.Position = next;
				}
				if (byteRate <= 0 || dataSize < 0) throw bad(fileName);
				Length = (double)dataSize / byteRate;
			}
		}

		static Exception bad(string fileName) { return new InvalidDataException("not a WAV file: " + fileName); }

		/// <summary>Seconds.</summary>
		internal double Length { get; private set; }

		public SoundPlayer CreatePlayer() { return new SoundPlayer(this); }

		public void Dispose() { }
	}

	public class SoundPlayer : IDisposable
	{
		readonly Sound m_sound;
		readonly Stopwatch m_clock = new Stopwatch();

		internal SoundPlayer(Sound sound) { m_sound = sound; Volume = 1; PlaybackRate = 1; }

		public bool Loop { get; set; }
		public float Volume { get; set; }
		public float Pan { get; set; }
		public float PlaybackRate { get; set; }

		public SoundStatus Status
		{
			get
			{
				if (m_clock.IsRunning && !Loop && m_clock.Elapsed.TotalSeconds * PlaybackRate >= m_sound.Length)
					m_clock.Reset();
				return m_clock.IsRunning ? SoundStatus.Playing : SoundStatus.Stopped;
			}
		}

		public void Play() { m_clock.Restart(); }
		public void Stop() { m_clock.Reset(); }
		public void Dispose() { Stop(); }
	}
}
