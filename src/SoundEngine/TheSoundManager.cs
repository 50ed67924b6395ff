/*
 * Lazily creates one shared manager whose ok flag is set by its constructor. It exposes a static
 * ErrorEvent that DisplayALError raises with the manager as sender. The test methods build a
 * looping source from a fixed WAV path on first use and alternate the pan between hard left and
 * hard right on each PlayTest call.
 */
namespace SoundEngine
{
	using System;	

	public class TheSoundManager
	{
		bool m_openOK = false;

		public bool ok
		{
			get {return m_openOK;}
		}

		public class AudioErrorEventArgs : EventArgs
		{
			public string errString;
			public int errNumber;

			public AudioErrorEventArgs(string errString, int errNumber)
			{
				this.errNumber = errNumber;
				this.errString = errString;
			}
		}

		public static event EventHandler<AudioErrorEventArgs> ErrorEvent;

		// instance implementation

		public static TheSoundManager instance
		{
			get
			{
				if(ms_instance == null)
				{
					ms_instance = new TheSoundManager();
				}

				return ms_instance;
			}
		}

		//--

		private IntPtr	m_Context		= IntPtr.Zero;

		private TheSoundManager()
		{
			m_openOK = true;
		}

		// static members
		private static TheSoundManager ms_instance = null;

		/// <summary>
		/// Needed for first use of the instance.
		/// </summary>
		public static void Init()
		{
			// Reading instance creates the manager if needed, so Init's main effect is to force
			// that creation.
			if(null == instance)
			{
				throw new Exception("Unable to instantiate the sound manager");
			}
		}

		SoundClip  m_testClip = null;
		SoundSource m_testSource = null;

		private void create_test_assets()
		{
			// Looped source test
			m_testClip 	= new SoundClip(@"c:\onetwothree.wav");
			m_testSource= new SoundSource();
			m_testSource.clip= m_testClip;
			m_loop		= true;
		}


		bool m_loop = true;
		int m_testID = 0;


		public void PlayTest()
		{
			if(null == m_testClip)
				create_test_assets();
			
			if(null != m_testSource)
			{
				var lr = 1.0f;
				// The low bit of the counter picks the side: calls with m_testID 0, 2 or 4 pan to
				// -1, and calls with 1, 3 or 5 pan to +1.
				switch(m_testID & 1)
				{
				case 0:
					lr = -1.0f;
					break;
				case 1:
					lr = 1.0f;
					break;
				}

				m_testSource.pan = lr;
				m_testID++;
				m_testSource.loop = m_loop;


				m_testSource.Play();
			}
		}

		public void TestLoop(bool val)
		{
			if(null == m_testClip)
				create_test_assets();

			// The flag is kept so that later PlayTest calls reapply it.
			m_loop = val;
			m_testSource.loop = val;
		}

		// utilities

		internal static void DisplayALError(string errString, int errNo)
		{
			// With no subscribers the error is dropped silently.
			if(null != ErrorEvent)
			{
				ErrorEvent.Invoke(instance, new AudioErrorEventArgs(errString, errNo));
			}
		}

		private string pick_device()
		{
			return null;
		}

		private void setup_listener()
		{	
		}


		private bool handle_error(string errString)
		{
			return false;
		}

	}
}
