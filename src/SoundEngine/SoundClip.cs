/*
 * Loads a sound file into a platform Sound object and records the file's name, channel count and
 * byte size. The channel count comes from parsing the same file again with WAVFile, and the size
 * comes from the file length. The clip owns that Sound: Dispose or the finalizer releases it once,
 * and SoundSource creates its players from it.
 */
namespace SoundEngine
{
	using System;
	using System.IO;
	using Sce.PlayStation.Core.Audio;

	public class SoundClip : IDisposable
	{
		private string	m_name		= null;
		private int		m_channels	= 0;
		private int[]	m_clips		= null;
		private int 	m_loopBuffer;
		private bool	m_disposed	= false;

		private Sound	m_psmSound 	= null;
		private int		m_resourceSize;


		public string name
		{
			get {return m_name;}
			set {m_name = value;}
		}

		public int channels
		{
			get {return m_channels;}
			set {m_channels = value;}
		}

		internal int[] clips
		{
			get {return m_clips;}
		}

		internal int loopBuffer
		{
			get {return m_loopBuffer;}
		}
	

		/// <summary>
		/// This constructor loads nothing, so sound stays null and loopBuffer stays 0.
		/// </summary>
		public SoundClip() 
		{
		}

		public SoundClip(string fileName)
		{
		m_loopBuffer			= -1;

			load(fileName);
		}

		~SoundClip()
		{
			Dispose(false);
		}

		//---- Dispose() and variant

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}


		/// <summary>
		/// Both explicit disposal and finalization release the Sound, but only explicit disposal
		/// also clears the name and clips.
		/// </summary>
		private void Dispose(bool isDisposing)
		{
			if(!m_disposed)
			{
				if(isDisposing)
				{
					m_name	= null;
					m_clips = null;
				}

				destroy_buffers();

				m_disposed = true;
			}
		}

		//---- access

		public Sound sound
		{
			get{return m_psmSound;}
		}

		public int resourceSize
		{
			get{return m_resourceSize;}
		}

		//---- internals

		private void load(string fileName)
		{
			m_psmSound 	= new Sound(fileName);
			// WAVFile throws on a non-RIFF or non-PCM file, so such files fail here after the
			// Sound has already been created.
			m_channels	= new WAVFile(fileName).NumChannels;
			m_name		= Path.GetFileNameWithoutExtension(fileName);

			var info = new FileInfo(fileName);

			m_resourceSize = (int)info.Length;
		}

		private void create_buffers(int numBuffers)
		{
		}


		private void destroy_buffers()
		{
			if(null != m_psmSound)
			{
				m_psmSound.Dispose();
				m_psmSound = null;
			}
		}

		private bool handle_error(string errString)
		{
			return false;
		}
	}

}
