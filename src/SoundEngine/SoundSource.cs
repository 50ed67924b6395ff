/*
 * Plays a SoundClip through a SoundPlayer created from the clip's Sound. Pitch, volume, pan and
 * loop are kept in fields as well as on the player. Each Play discards the player, creates a fresh
 * one and copies those fields onto it before starting. Every player access locks on
 * typeof(SoundSource), which is one lock shared by all sources.
 */
namespace SoundEngine
{
	using System;
	using Sce.PlayStation.Core.Audio;

	//----
	public class SoundSource : IDisposable
	{
        private const int	REMOVE_INTRO_PERIOD_MS = 33;
		private float m_pitch		= 1;
		private float m_volume		= 1;
		private bool m_looping		= false;
		private SoundClip m_audioClip = null;
		private float m_pan			= 0;

		private SoundPlayer m_player	= null;
		private bool	m_disposed	= false;


		//---- public properties

		public bool loop
		{
			get {return m_looping;}
			// The loop setting is stored first so that a player created later by Play picks it up;
			// set_looping only reaches a live player.
			set	{m_looping = value; set_looping(value);}
		}


		public bool isPlaying
		{
			get
			{
				lock(typeof(SoundSource))
				{
					if(this.is_valid())
						return m_player.Status == SoundStatus.Playing;

					return false;
				}
			}
		}

		public float pitch
		{
			get
			{
				lock(typeof(SoundSource))
				{
					if(this.is_valid())
					{
						return m_player.PlaybackRate;
					}
					// With no player the stored value is reported; the next Play applies it.
					return m_pitch;
				}
			}
			set
			{
				lock(typeof(SoundSource))
				{
					if(this.is_valid())
						m_player.PlaybackRate = value;

					m_pitch = value;
				}
			}
		}

		public float volume
		{
			get
			{
				lock(typeof(SoundSource))
				{
					if(this.is_valid())
						return m_player.Volume;

					return m_volume;
				}
			}
			set
			{
				lock(typeof(SoundSource))
				{
					if(this.is_valid())
						m_player.Volume = value;

					m_volume = value;
				}
			}
		}

		public SoundClip clip
		{
			get {return m_audioClip;}
			set 
			{
				lock(typeof(SoundSource))
				{
					// Changing the clip stops any current playback but keeps the old player until
					// the next Play replaces it.
					detach_all_clips();
					m_audioClip = value;
				}
			}
		}


		public float pan
		{
			get
			{
				lock(typeof(SoundSource))
				{
					if(this.is_valid())
					{
						return m_player.Pan;
					}
					// With no player the stored pan is returned; it defaults to 0, the centre.
					return m_pan;
				}
			}
			set
			{
				lock(typeof(SoundSource))
				{
					if(this.is_valid())
						m_player.Pan = value;

					m_pan = value;
				}
			}
		}


		//---- construction and so on

		public 	SoundSource()
		{
			// A new source has no clip, so this creates no player; the first player appears in
			// Play.
			this.create_player();
		}

		~SoundSource()
		{
			Dispose(false);
		}

		//---- Dispose() and variant

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool dispose)
		{
			if(!m_disposed)
			{
				if(dispose)
			{
					destroy_player();
			}
			else
			{
				// The finalizer path disposes the player directly rather than through
				// destroy_player, so it takes no lock.
				if( null != m_player)
				{
					m_player.Dispose();
					m_player = null;
				}
			}
			m_disposed = true;
		}
	}

		//---- other

		public void Stop()
		{
			if(this.is_valid())
				m_player.Stop();
		}


		public void Play()
		{
			// Without a clip Play does nothing, and the stored settings wait for a later call.
			if(null == m_audioClip)
				return;

			// attach_clip and the helpers it calls each take the same type lock again. Because
			// lock is reentrant on one thread, the nested acquire in detach_all_clips and
			// isPlaying does not deadlock.
			this.attach_clip();

			lock(typeof(SoundSource))
			{
				if(this.is_valid())
				{
					m_player.Loop = m_looping;
					m_player.Volume = m_volume;
					m_player.PlaybackRate = m_pitch;
					m_player.Pan = m_pan;
					m_player.Play();
				}
			}

		}



		//---- privates

		private void create_player()
		{
			this.destroy_player();

			lock(typeof(SoundSource)) 
			{
				if(m_audioClip != null)
				{
					m_player = m_audioClip.sound.CreatePlayer();
				}
			}
		}

		private void destroy_player()
		{
			lock(typeof(SoundSource))
			{
				if(this.is_valid())
				{
					m_player.Dispose();
					m_player = null;
				}
			}
		}

		private bool is_valid()
		{
			return m_player != null;
		}

		private void attach_clip()
		{
			lock(typeof(SoundSource))
			{
				this.detach_all_clips();

				// If the clip has no Sound, the existing player is kept rather than replaced.
				if(	m_audioClip  != null && 
					m_audioClip.sound != null)
				{
					this.destroy_player();
					m_player = m_audioClip.sound.CreatePlayer();
				}
			}
		}

		private void detach_all_clips()
		{
			lock(typeof(SoundSource))
			{
				if(is_valid() && isPlaying)
					this.Stop();
			}
		}

		private void create_remove_intro()
		{
		}

        private void handle_remove_intro(object callingObj)
		{
		}


		private void set_looping(bool enabled)
		{
			lock(typeof(SoundSource))
			{
				if(this.is_valid())
				{
					m_player.Loop = enabled;
				}
			}
		}
	}
}
