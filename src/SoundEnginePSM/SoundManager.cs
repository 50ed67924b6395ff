/*
 * Wraps audio clips and playback sources over two back ends: on PS3 each call is forwarded to the
 * SoundEngine clip and source objects, and on other platforms WAV files are read into memory,
 * parsed by WAVFile for channel, frame-size and loop data, and handed to a native audio library
 * through P/Invoke. A SoundClip holds a native source handle, and a SoundSource creates a native
 * player from its clip's handle; both kinds of handle are released through AudShimRelease in the
 * Reset methods, and 0 means no handle. The usual order is to create a SoundClip, assign it to
 * SoundSource.clip, set loop and volume, then call Play; Play and isPlaying may recreate or
 * release the player. TheSoundManager.Init starts the PS3 engine.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityShim;

namespace SoundEnginePSM
{
	/// <summary>
	/// Off PS3, a nonzero m_sourceId means a native source is held. Reset releases it and drops the
	/// parsed and raw data, and Dispose runs Reset once, guarded by m_isDisposed.
	/// </summary>
	public class SoundClip : IDisposable
	{
		public SoundEngine.SoundClip m_zimClip = null;
		string m_name;

		private WAVFile m_wavFile;
		/// <summary>
		/// Whole file bytes as read from disk, header included; the same array is given to the
		/// native loader and to WAVFile.
		/// </summary>
		private byte[] m_rawFile;
		private int m_sourceId = 0;
		private bool m_isDisposed = false;


		/// <summary>
		/// The constructor takes a return of 0 as success and then keeps the handle written to
		/// sourceHandle.
		/// </summary>
		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimLoadMemorySource(
		[In] byte[] sourceData,
		uint sourceSize,
		uint flags,
		out int sourceHandle);


		/// <summary>
		/// Used to release both clip source handles and SoundSource player handles.
		/// </summary>
		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimRelease(int sourceHandle);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimClearResources();

		/// <summary>
		/// Off PS3 this is the file name without directory or extension, so sfx/jump.wav gives
		/// jump.
		/// </summary>
		public string name
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return m_zimClip.name;
				}
				else
				{
					return m_name;
				}
			}
		}

		/// <summary>
		/// Falls back to 1 when no WAV data is held, such as after a failed load or a Reset.
		/// </summary>
		public int channels
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return m_zimClip.channels;
				}
				else
				{
					if (m_wavFile != null)
					{
						return m_wavFile.NumChannels;
					}
				}
				return 1;
			}
		}

		/// <summary>
		/// Frame index of the first loop in the file's smpl chunk, or 0 when the file has no loop
		/// or on PS3.
		/// </summary>
		public ulong LoopStart
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return 0;
				}
				else
				{
					if (m_wavFile.HasLoop)
					{
						return (ulong)(m_wavFile.LoopStart);
					}
				}
				return 0;
			}
		}

		public ulong LoopEnd
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return 0;
				}
				else
				{
					if (m_wavFile.HasLoop)
					{
						return (ulong)(m_wavFile.LoopEnd);
					}
				}
				// Without a loop, the end is the frame count of the data chunk: 400000 bytes of
				// 16-bit stereo with BytesPerSample 4 gives 100000.
				return (ulong)(m_wavFile.DataSizeBytes) / (ulong)(m_wavFile.BytesPerSample);
			}
		}


		/// <summary>
		/// Only the PS3 clip reports a size; elsewhere this is 0.
		/// </summary>
		public int resourceSize
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3 && m_zimClip != null)
				{
					return m_zimClip.resourceSize;
				}
				return 0;
			}
		}

		/// <summary>
		/// Handle that SoundSource passes to AudShimCreateSourcePlayer.
		/// </summary>
		public int sourceID
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return 0;
				}
				return m_sourceId;
			}
		}


		/// <summary>
		/// On PS3 only the engine clip is built. Elsewhere the file is read whole and parsed by
		/// WAVFile, whose exceptions for a bad header or non-PCM data leave this constructor, and
		/// is then loaded natively; a failed load logs and clears the clip, leaving sourceID 0.
		/// </summary>
		public SoundClip(string fileName)
		{
			if (Application.platform == RuntimePlatform.PS3)
			{
				m_zimClip = new SoundEngine.SoundClip(fileName);
				return;
			}
			// m_sourceId is still 0 here, so this only clears fields and releases nothing.
			Reset(true);
			using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read))
			{
				// Load all the data into memory
				m_rawFile = new byte[fileStream.Length];
				fileStream.Read(m_rawFile, 0, (int)(fileStream.Length));
				// Load info from the file itself
				m_wavFile = new WAVFile(m_rawFile);
				// Save the name
				m_name = Path.GetFileNameWithoutExtension(fileName);
				uint result = SoundClip.AudShimLoadMemorySource(m_rawFile, (uint)m_rawFile.Length, 0, out m_sourceId);
				if (0 != result)
				{
					Debug.Log("Failed to open WAV file: " + fileName);
					// Zeroing the handle before Reset keeps Reset from releasing whatever the
					// failed load wrote into it.
					m_sourceId = 0;
					Reset(true);
				}
			}
		}


		/// <summary>
		/// isDisposing matters only on PS3, where the engine clip is disposed when it is true and
		/// merely dropped when it is false, as from the finalizer.
		/// </summary>
		public void Reset(bool isDisposing)
		{
			if (Application.platform == RuntimePlatform.PS3)
			{
				if (isDisposing && m_zimClip != null)
				{
					m_zimClip.Dispose();
				}
				m_zimClip = null;
				return;
			}
			// m_sourceId is cleared after release, so a second Reset, or Dispose after Reset, does
			// not release the same handle again.
			if (m_sourceId != 0)
			{
				AudShimRelease(m_sourceId);
			}
			m_sourceId = 0;
			m_wavFile = null;
			m_rawFile = null;
		}


		/// <summary>
		/// Runs with disposing false, which off PS3 still releases the native source handle.
		/// </summary>
		~SoundClip()
		{
			Dispose(false);
		}


		protected bool isDisposed
		{
			get { return m_isDisposed; }
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// m_isDisposed makes a second Dispose, or the finalizer after an explicit Dispose, do
		/// nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_isDisposed)
			{
				Reset(disposing);
				m_isDisposed = true;
			}
		}
	}



	/// <summary>
	/// Off PS3, a native player exists in m_playerId only while a clip is set. Loop and volume are
	/// kept in fields and reapplied whenever a player is created, while pitch and pan go straight
	/// to the player and are not stored, so a new player does not get them.
	/// </summary>
	public class SoundSource : IDisposable
	{
		private SoundEngine.SoundSource m_zimSource = null;

		private bool m_looping = false;
		/// <summary>
		/// Set by Play and cleared whenever a player is created or released; isPlaying uses it to
		/// tell a finished player from one not yet started.
		/// </summary>
		private bool m_hasPlayed = false;
		private float m_volume = 1;
		private SoundClip m_clip = null;
		private bool m_isDisposed = false;

		private int m_playerId = 0;

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimSetPlayRate(
			int hPlayerId,
			float fRateFactor);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimGetPlayRate(
				   int hPlayerId,
			out    float fRateFactor);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimSetVolume(
		int	 hPlayerId,
		float fVolume);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimSetPan(
		int	 hPlayerId,
		float fPan);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimGetPan(
		int	 hPlayerId,
		out float fPan);

		/// <summary>
		/// Creates a player for a clip's source handle and writes the player handle to playerID.
		/// </summary>
		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimCreateSourcePlayer(
		int sourceId,
		uint flags,
		out int playerID);


		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimStop(int playerID);


		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimPlay(int playerID);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimSetLoopMode(
		   int playerID,
		   uint loop);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimGetLoopMode(
		   int playerID,
		   out uint loop);

		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimSetLoopFramePos(
		int playerID,
		ulong startPos,
		ulong endPos);



		[DllImport("/data/data/com.branenia.gfxbumpmapexample/lib/libaudshim.so")]
		public static extern uint AudShimIsPlaying(
			int playerID,
			out uint playing);


		public bool loop
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return m_zimSource.loop;
				}
				return m_looping;
			}
			set
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					m_zimSource.loop = value;
				}
				else
				{
					m_looping = value;
				}

				// This is a little funky, because if you're looping, the clip doesn't know
				// that, so we have to check for that.
				if (m_playerId != 0)
				{
					// Loop points are sent before loop mode is switched on. They come from the
					// clip's smpl loop, or span the whole data chunk when the clip has none.
					if (value && m_clip != null)
					{
						AudShimSetLoopFramePos(m_playerId, m_clip.LoopStart, m_clip.LoopEnd);
					}
					AudShimSetLoopMode(m_playerId, value ? 1U : 0U);
				}
			}

		}

		/// <summary>
		/// Off PS3 this returns false when there is no player or when the native query fails.
		/// </summary>
		public bool isPlaying
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return m_zimSource.isPlaying;
				}
				else
				{
					if (m_playerId != 0)
					{
						uint result;
						uint err = AudShimIsPlaying(m_playerId, out result);
						if (0 == err)
						{
							bool playing = (result != 0);
							// A player that has already played and now reports not playing is
							// taken as finished, and its native player is released. The clip is
							// kept, so Play creates a new player from it.
							if (!playing && m_hasPlayed)
							{
								SoundClip finished = m_clip;
								// Reset clears m_clip along with the player, so the clip is saved
								// and restored around it.
								Reset();
								m_clip = finished;
							}
							return playing;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Play rate factor. With no player or on a native error the getter returns 1.0, and with
		/// no player the setter drops the value.
		/// </summary>
		public float pitch
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return m_zimSource.pitch;
				}
				if (m_playerId != 0)
				{
					float pitch;
					uint result = AudShimGetPlayRate(m_playerId, out pitch);
					if (0 == result)
					{
						return pitch;
					}
				}
				return 1.0f;
			}
			set
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					m_zimSource.pitch = value;
					return;
				}
				if (m_playerId != 0)
				{
					AudShimSetPlayRate(m_playerId, value);
				}
			}
		}

		public float volume
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return m_zimSource.volume;
				}
				return m_volume;
			}
			set
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					m_zimSource.volume = value;
				}
				else
				{
					m_volume = value;
					// The volume is kept even with no player, so the getter returns it; a player
					// created later by the clip setter is given it.
					if (m_playerId != 0)
					{
						AudShimSetVolume(m_playerId, value);
					}
				}
			}
		}

		public float pan
		{
			get
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					return m_zimSource.pan;
				}
				if (m_playerId != 0)
				{
					float pan;
					uint result = AudShimGetPan(m_playerId, out pan);
					if (0 == result)
					{
						// Remap from 0.0-1.0 to -1.0-1.0
						return ((pan - 0.5f) * 2.0f);
					}
				}
				// With no player, or on a native error, this returns 0.0, the centre.
				return 0.0f;
			}
			set
			{
				if (Application.platform == RuntimePlatform.PS3)
				{
					m_zimSource.pan = value;
				}
				else
				{
					if (m_playerId != 0)
					{
						// Remap from -1.0-1.0 to 0.0-1.0
						float pan = (value / 2.0f) + 0.5f;
						// Maps -1.0 to 0.0, 0.0 to 0.5 and 1.0 to 1.0; the getter reverses this,
						// so a native 0.25 reads as -0.5.
						AudShimSetPan(m_playerId, pan);
					}
				}
			}
		}

		public SoundClip clip
		{
			get
			{
				return m_clip;
			}
			set
			{
				// Releases any old player and clears m_clip before the new clip is stored, so
				// assigning the same clip again recreates its player; Play relies on this.
				// Assigning null leaves no player.
				Reset();
				m_clip = value;
				if (Application.platform == RuntimePlatform.PS3)
				{
					m_zimSource.clip = (value != null) ? value.m_zimClip : null;
				}
				else if (m_clip != null)
				{
					// The create call's result is not checked; if it fails, m_playerId may stay 0,
					// the other setters then do nothing and Play tries to create it again.
					AudShimCreateSourcePlayer(m_clip.sourceID, 0, out m_playerId);
					m_hasPlayed = false;
					// Going through the property setters sends the stored loop points, loop mode
					// and volume to the new player.
					loop = m_looping;
					volume = m_volume;
				}
			}
		}

		/// <summary>
		/// Off PS3 nothing native is created until a clip is assigned.
		/// </summary>
		public SoundSource()
		{
			if (Application.platform == RuntimePlatform.PS3)
			{
				m_zimSource = new SoundEngine.SoundSource();
			}
		}


		~SoundSource()
		{
			Dispose(false);
		}


		protected bool isDisposed
		{
			get { return m_isDisposed; }
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// On PS3 the engine source is disposed even when this is called from the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!m_isDisposed)
			{
				Reset();
				if (Application.platform == RuntimePlatform.PS3 && m_zimSource != null)
				{
					m_zimSource.Dispose();
				}
				m_isDisposed = true;
			}
		}

		/// <summary>
		/// Leaves the clip's source handle alone, since only SoundClip.Reset releases it. On PS3
		/// only m_clip is cleared, and the engine source keeps its clip.
		/// </summary>
		public void Reset()
		{
			m_clip = null;
			if (Application.platform == RuntimePlatform.PS3)
			{
				return;
			}
			if (m_playerId != 0)
			{
				SoundEnginePSM.SoundClip.AudShimRelease(m_playerId);
			}
			m_playerId = 0;
			m_hasPlayed = false;
		}

		/// <summary>
		/// Off PS3 the player is kept, so Play can start it again. A later isPlaying read may find
		/// it stopped after having played, and then release it.
		/// </summary>
		public void Stop()
		{
			if (Application.platform == RuntimePlatform.PS3)
			{
				m_zimSource.Stop();
				return;
			}
			if (m_playerId != 0)
			{
				AudShimStop(m_playerId);
			}
		}

		/// <summary>
		/// If isPlaying has released a finished player, the kept clip is assigned again to create a
		/// fresh one, with loop and volume reapplied. If creation fails, nothing plays.
		/// </summary>
		public void Play()
		{
			if (Application.platform == RuntimePlatform.PS3)
			{
				m_zimSource.Play();
				return;
			}
			if (m_playerId == 0 && m_clip != null)
			{
				clip = m_clip;
			}
			if (m_playerId != 0)
			{
				AudShimPlay(m_playerId);
				m_hasPlayed = true;
			}
		}
	}

	public class TheSoundManager
	{
		public class AudioErrorEventArgs : EventArgs
		{
			public string	errString	= null;
			public string	errNumber	= null;
		} 

		static public event EventHandler<AudioErrorEventArgs> ErrorEvent;

		static public void Init()
		{
			if (Application.platform == RuntimePlatform.PS3)
			{
				SoundEngine.TheSoundManager.Init();
			}
			GC.KeepAlive(ErrorEvent);
		}
	}


	/// <summary>
	/// Parses a RIFF WAVE stream into format fields, the data chunk and the loop from the smpl
	/// chunk. Only PCM is accepted, and reset sets the loop points to -1 first, so HasLoop stays
	/// false unless a usable loop is found.
	/// </summary>
	[Serializable]
	public class WAVFile
	{
		/// <summary>
		/// While this is true, read_sample_chunk stops after the first loop record; when false,
		/// every record is read and the last one wins.
		/// </summary>
		private bool IsBeatSlider = true;

		private int m_numChannels;
		/// <summary>
		/// Bytes per frame across all channels, not per single channel sample.
		/// </summary>
		private int m_bytesPerSample;
		private int m_dataSize;
		private uint m_sampleRate;
		private uint m_averageBytesPerSecond;
		private byte[] m_data;
		private int m_loopStart;
		private int m_loopEnd;
		private string m_fileName = null;


		public int NumChannels
		{
			get
			{
				return m_numChannels;
			}
		}

		public int BytesPerSample
		{
			get
			{
				return m_bytesPerSample;
			}
		}

		public int DataSizeBytes
		{
			get
			{
				return m_dataSize;
			}
		}

		public uint SampleRate
		{
			get
			{
				return m_sampleRate;
			}
		}

		public uint AverageBytesPerSecond
		{
			get
			{
				return m_averageBytesPerSecond;
			}
		}

		public byte[] Data
		{
			get
			{
				return m_data;
			}
		}

		public int LoopStart
		{
			get
			{
				return m_loopStart;
			}
		}

		public int LoopEnd
		{
			get
			{
				return m_loopEnd;
			}
		}

		public bool HasLoop
		{
			get
			{
				return (m_loopStart != -1);
			}
		}
		/// <summary>
		/// Format codes from the fmt chunk; read_format_chunk accepts only PCM.
		/// </summary>
		public enum eCompression
		{
			UNKNOWN = 0,
			PCM = 1,
			MS_ADPCM = 2,
			ALAW = 6,
			ULAW = 7,
			IMA_ADPCM = 17,
			ITU_G723_ADPCM = 20,
			GSM = 49,
			ITU_G721_ADPCM = 64,
			MPEG = 80,
			EXPERIMENTAL = 0xFFFF

		};

		/// <summary>
		/// m_fileName is set only on this path, so exceptions thrown when parsing from bytes name
		/// no file.
		/// </summary>
		public WAVFile(string fileName)
		{
			reset();
			read(fileName);
		}

		public WAVFile(byte[] memory)
		{
			reset();
			read(memory);
		}

		private void read(byte[] memory)
		{
			using (var memStream = new MemoryStream(memory))
			{
				do_read(memStream);
			}
		}

		private void read(string fileName)
		{
			// Save the name
			m_fileName = fileName;

			using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read))
			{
				do_read(fileStream);
			}
		}

		/// <summary>
		/// Walks chunks until the stream ends, reading each chunk's body whole. Unknown chunk types
		/// are skipped, and a later fmt or data chunk overwrites an earlier one.
		/// </summary>
		private void do_read(Stream stream)
		{
			using (BinaryReader reader = new BinaryReader(stream))
			{
				// This is the next buffer we'll read in
				Encoding encoding = Encoding.ASCII;
				byte[] buffer = new byte[4];

				// Header is simply "RIFF&S&sWAVE"
				reader.Read(buffer, 0, 4);
				verify_header(buffer, "RIFF");
				// Read the size of the file, but we don't care about it. This is the file
				// size minus 8 bytes.
				reader.ReadInt32();

				// Next the WAVE header
				reader.Read(buffer, 0, 4);
				verify_header(buffer, "WAVE");
				while (reader.BaseStream.Position < reader.BaseStream.Length)
				{
					// RIFF pads odd-sized chunks to an even length: a 5-byte chunk whose header
					// starts at offset 12 ends at 25, so one pad byte is skipped.
					word_align(reader);
					// Stops when the pad byte was the last byte in the stream.
					if (reader.BaseStream.Position >= reader.BaseStream.Length)
					{
						break;
					}
					// Read in the chunk type
					reader.Read(buffer, 0, 4);
					string chunkType = encoding.GetString(buffer, 0, 4);
					// Read in the size of the chunk
					int chunkSize = reader.ReadInt32();
					byte[] data = reader.ReadBytes(chunkSize);
					switch (chunkType)
					{
						case "fmt ":
							read_format_chunk(data);
							break;
						case "data":
							m_data = data;
							m_dataSize = chunkSize;
							break;
						case "smpl":
							read_sample_chunk(data);
							break;
					}
				}
			}
		}

		private void word_align(BinaryReader reader)
		{
			if ((reader.BaseStream.Position & 0x1) == 1)
			{
				reader.Read();
			}
		}

		/// <summary>
		/// Compares each raw byte with the character code, so only ASCII tags can match.
		/// </summary>
		private void verify_header(byte[] header, string testString)
		{
			for (int iChar = 0; iChar < testString.Length; ++iChar)
			{
				if (header[iChar] != testString[iChar])
				{
					throw new Exception("Bad header found in WAV file " + m_fileName);
				}
			}
		}

		private void read_format_chunk(byte[] data)
		{
			// First two bytes are the compression type
			eCompression compression = (eCompression)BitConverter.ToUInt16(data, 0);
			if (compression != eCompression.PCM)
			{
				throw new Exception("Invalid WAV format in file:" + m_fileName);
			}
			// Next two bytes are number of channels
			m_numChannels = BitConverter.ToUInt16(data, 2);

			// Next four bytes are sample rate
			m_sampleRate = BitConverter.ToUInt32(data, 4);

			// Next is average bytes/sec
			m_averageBytesPerSecond = BitConverter.ToUInt32(data, 8);

			// Final important field of the chunk is the bits/sample
			ushort bitsPerSample = BitConverter.ToUInt16(data, 14);
			// Rounds the bits up to whole bytes, then multiplies by the channel count: 16-bit
			// stereo gives 2*2=4, and 12-bit mono gives 2.
			m_bytesPerSample = ((bitsPerSample + 7) / 8) * m_numChannels;
		}

		/// <summary>
		/// Reads the loop count at byte 28 and loop records of 24 bytes starting at byte 36; each
		/// record holds its start and end frames at offsets 8 and 12.
		/// </summary>
		private void read_sample_chunk(byte[] data)
		{
			uint numLoops = BitConverter.ToUInt32(data, 28);

			uint offset = 4 * 9;
			// we only care about the first one for now...
			for (uint iloop = 0; iloop < numLoops; ++iloop)
			{

				if (offset + 24 > data.Length)
				{
					throw new Exception("Sample chunk not big enough for all the info in file:" + m_fileName);
				}
				// cuePointID is 4 bytes
				// type is 4 bytes

				// Start of loop
				uint startLoop = BitConverter.ToUInt32(data, (int)(offset + 8));
				m_loopStart = (int)(startLoop);
				// End of loop
				uint endLoop = BitConverter.ToUInt32(data, (int)(offset + 12));
				m_loopEnd = (int)(endLoop);
				
				// A value of 2^31 or more turns negative in the int cast and marks the file as
				// having no loop. Both points then equal -1 and pass the order check below.
				if (m_loopEnd < 0 || m_loopStart < 0)
				{
					m_loopEnd = m_loopStart = -1;
				}
				if(m_loopEnd < m_loopStart)
				{
					throw new Exception("Loop point ends before it begins: " + m_fileName);
				}
				// Fraction is 4 bytes
				// Playcount is 4 bytes

				// We don't care about the other info at the moment.
				if (IsBeatSlider)
				{
					break;
				}
				offset += 24;
			}
		}

		/// <summary>
		/// Sets the loop points to -1, the sentinel HasLoop tests; m_fileName is not cleared.
		/// </summary>
		void reset()
		{
			m_numChannels = 0;
			m_bytesPerSample = 0;
			m_dataSize = 0;
			m_sampleRate = 0;
			m_data = null;
			m_loopStart = -1;
			m_loopEnd = -1;
		}
	}
}
