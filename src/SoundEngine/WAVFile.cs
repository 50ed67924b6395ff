/*
 * Parses a RIFF WAVE file in one pass. It keeps the PCM format fields from the "fmt " chunk, the
 * raw sample bytes from "data" and the first loop from "smpl", and reads and discards all other
 * chunks. The constructor resets fields first, so anything the file leaves unset stays at 0 or -1.
 * Bad RIFF or WAVE tags, non-PCM formats and short sample chunks raise exceptions.
 */
namespace SoundEngine
{
	using System;
	using System.IO;

	public class WAVFile
	{
		//---- ctor

		public WAVFile(string fileName)
		{
			reset();
			read(fileName);
		}

		//---- public defines

		public enum eCompression
		{
			UNKNOWN			= 0x0000,	/* compression type unknown */
			PCM				= 0x0001,	/* pulse-code modulation (PCM) format */
			MS_ADPCM		= 0x0002,	/* MS Adaptive Delta-Pulse Coded Modulation (MS-ADPCM) format */
			ALAW			= 0x0006,
			ULAW			= 0x0007,
			IMA_ADPCM		= 0x0011,
			ITU_G723_ADPCM	= 0x0014,	/* ITU G.723 ADPCM (Yamaha) adaptive pulse-code modulation format */
			GSM				= 0x0031,	/* GSM system compression */
			ITU_G721_ADPCM	= 0x0040,	/* ITU G.721 ADPCM adaptive pulse-code modulation format */
			MPEG			= 0x0050,	/* MPEG-1 Layer 3 audio compression */
			EXPERIMENTAL	= 0xFFFF,	/* experimental */
		};

		//---- public props


		public int NumChannels
		{
			get {return m_numChannels;}
		}

		public int BytesPerSample
		{
			get {return m_bytesPerSample;}
		}

		public int DataSizeBytes
		{
			get {return m_dataSize;}
		}

		public uint SampleRate
		{
			get {return m_sampleRate;}
		}

		public uint AverageBytesPerSecond
		{
			get {return m_averageBytesPerSecond;}
		}

		public byte[] Data
		{
			get {return m_data;}
		}

		// simpler to store in bytes since bytes is how we use it

		public int LoopStart
		{
			// Loop points are held in sample frames and converted here. For 16-bit stereo
			// BytesPerSample is 4, so a loop start of 1000 frames gives byte 4000. With no loop
			// the -1 marker yields a negative value, so check HasLoop first.
			get {return m_loopStart * BytesPerSample;}
		}

		public int LoopEnd
		{
			get {return m_loopEnd * BytesPerSample;}
		}
		
		public bool HasLoop
		{
			// Only the start is checked, because read_sample_chunk sets both ends to -1 together.
			get {return !(m_loopStart == -1);}
		}

		private bool IsBeatSlider = true;

		//---- data members


		private int m_numChannels;
		private int m_bytesPerSample;
		private int m_dataSize;
		private uint m_sampleRate;
		private uint m_averageBytesPerSecond;
		private byte[] m_data;

		private int m_loopStart;
		private int m_loopEnd;

		private string m_fileName;
		
		//---- off we go

		private void read(string fileName)
		{
			m_fileName = fileName;

			System.Text.Encoding enc = System.Text.Encoding.ASCII;

			using(BinaryReader reader = new BinaryReader(
				File.Open(fileName, FileMode.Open, FileAccess.Read)))
			{
				byte[] symbol = new byte[4];

				reader.Read(symbol, 0, 4);
				verify_header(symbol, "RIFF");

				reader.ReadInt32();

				reader.Read(symbol, 0, 4);
				verify_header(symbol, "WAVE");

				while(reader.BaseStream.Position < reader.BaseStream.Length)
				{
					word_align(reader);

					// Once padding is skipped the stream may be exhausted, for example when the
					// last chunk had an odd length.
					if(reader.BaseStream.Position >= reader.BaseStream.Length)
						break;

					reader.Read(symbol, 0, 4);

					int readSize = reader.ReadInt32();

					byte[] data = reader.ReadBytes(readSize);

					string symbolName = enc.GetString(symbol, 0, 4);

					switch(symbolName)
					{
					case "fmt ":
						read_format_chunk(data);
						break;

					case "wavl":
						break;

					case "slnt":
						break;

					case "cur ":
						break;

					case "plst":
						break;

					case "list":
						break;

					case "labl":
						break;

					case "note":
						break;

					case "ltxt":
						break;

					case "data":
						m_data = data;
						// The declared size is kept even if ReadBytes returned fewer bytes for a
						// truncated body, and a second data chunk would replace the first.
						m_dataSize = readSize;
						break;

					case "smpl":
						read_sample_chunk(data);
						break;

					case "fact":
						break;

					case "inst":
						break;

					default:
						break;
					}

				}
			}
		}

		private void word_align(BinaryReader reader)
		{
			// Chunk bodies are padded to an even length, so an odd position here means one pad
			// byte sits before the next chunk ID.
			if((reader.BaseStream.Position & 1) == 1)
			{
				// read one more byte to remove alignment
				reader.Read();
			}
		}

		// Makes sure the header is good
		private void verify_header(byte[] header, string testString)
		{
			for(int i=0;i<testString.Length; i++)
			{
				if( header[i] != testString[i])
				{
					throw new Exception("Bad header found in WAV file " + m_fileName);
				}
			}
		}

		private void read_format_chunk(byte[] data)
		{
			// only supporting PCM
			eCompression comp 	= (eCompression) BitConverter.ToUInt16(data, 0);

			if(comp != eCompression.PCM)
			{
				throw new Exception("Invalid WAV format in file:" + m_fileName);
			}


			m_numChannels		= BitConverter.ToUInt16		(data, 2);
			m_sampleRate		= BitConverter.ToUInt32		(data, 4);
			m_averageBytesPerSecond = BitConverter.ToUInt32	(data, 8);

			ushort bitPerSample = BitConverter.ToUInt16(data, 14);
			
			// Bits are rounded up to whole bytes and then multiplied by the channel count, giving
			// bytes per frame: 12-bit stereo gives (12+7)/8 = 2, times 2 = 4.
			m_bytesPerSample = ((bitPerSample + 7)/8)*m_numChannels;
		}

		private void read_sample_chunk(byte[] data)
		{
			// number of samples data to read
			uint nSampleData 	= BitConverter.ToUInt32(data, 28);
			// first sample data
			int startOfSampleData	= 36;

			// Each loop record is 24 bytes, with start and end at offsets 8 and 12 within it; the
			// check below refuses a record that would run past the chunk.
			for(int i=0; i< nSampleData; ++i)
			{
				if((startOfSampleData + 24) > data.Length)
				{
					throw new Exception("Sample chunk not big enough for all the info in file:" + m_fileName);
				}

				uint loopStart = BitConverter.ToUInt32(data, startOfSampleData + 8);
				// Casting to int turns values of 2^31 or more negative, so 0xFFFFFFFF becomes -1
				// and the loop is treated as disabled below.
				m_loopStart = (int)loopStart;

				uint loopEnd = BitConverter.ToUInt32(data, startOfSampleData + 12);
				m_loopEnd = (int)loopEnd;

				// Loop prop has been disabled
				if(m_loopEnd < 0 || m_loopStart < 0)
				{
					m_loopEnd = m_loopStart = -1;
				}

				// sanity check
				if(m_loopEnd < m_loopStart)
				{
					throw new Exception("Loop point ends before it begins: " + m_fileName);
				}

				if(IsBeatSlider)
						break;
				startOfSampleData += 24;
			}
		}

		private void reset()
		{
			m_numChannels 	= 0;
			m_bytesPerSample= 0;
			m_dataSize		= 0;
			m_sampleRate	= 0;

			m_data 			= null;
			// -1 marks "no loop" for HasLoop, and it stays when the file has no smpl chunk or no
			// loop records.
			m_loopStart = -1;
			m_loopEnd = -1;
		}
	}
}
