using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Online
{
	/// <summary>
	/// Process-wide singleton: created only by Open, reached through instance, and used by every
	/// transaction and completion callback.
	/// </summary>
	public class TheOnline
	{
		public static bool DISABLED									{ get {return ms_disabled;} }
		
		/// <summary>
		/// Throws rather than returning null, so any transaction processed before Open fails here.
		/// </summary>
		public static TheOnline instance							{ get { if (s_instance == null) throw new InvalidOperationException("Attempt to access TheOnline before it is open"); return s_instance; } }
		public static bool isOpen									{ get { return s_instance != null && !ms_disabled; } }
		
		public static void Open(string serverPrefix)
		{
			// A second Open would replace the instance that queued transactions and their
			// callbacks reach through instance.
			if (s_instance != null) throw new InvalidOperationException("Attempt to open the online server more than once");
			s_instance = new TheOnline(serverPrefix);
			
			// read the device id
			instance.load_deviceid();
			// the device id may be empty, or it may be invalid...... we cope with this
			// asynchronously, streaming changes back into TheOnline.instance.deviceID
			// so open the server but worry about the deviceID later
			instance.m_opened = true;
			// An empty id fetches a new one. A stored id is first checked by signing in, and
			// CheckSignIn falls back to fetching if the server reports it invalid.
			if (string.IsNullOrEmpty(instance.m_deviceID)) instance.fetch_deviceid(); else instance.test_deviceid(instance.m_deviceID);
		}
	
		public void Term()
		{
			m_worker.Term();
		}
			
		public string serverPrefix									{ get {return m_serverPrefix;} set {m_serverPrefix = value;} }
		public string deviceID										{ get {return m_deviceID;} }
		public int maxRetries										{ get {return m_maxRetries;} set {m_maxRetries = value;} }
		public float retryPause										{ get {return m_retryPause;} set {m_retryPause = value;} } 
		public bool banned											{ get {return m_banned;} }
		public bool opened											{ get {return m_opened;} }

		/// <summary>
		/// Worker completions are skipped after any gap of TICK_VALID_TIME_MS or more between
		/// calls. The gap starts a countdown of SANITY_PAUSE_RESET_FRAMES calls, and completions
		/// stay skipped until it reaches zero. For example, one 250 ms stall suppresses that call
		/// and the next 60.
		/// </summary>
		public void tick()
		{
			// if the time hasn't passed some threshold--- we just have a sanity check
			// however if the tickWatch has been pause more than a period, the m_sanityTicks
			// is reset, and this false so ticking will work as expected, ie tick once per frame
			long newTick = m_tickWatch.ElapsedMilliseconds;
			long tickDiff = newTick - m_lastTick;
			m_lastTick = newTick;
			
			// While the countdown is nonzero, further long gaps only decrement it; they do not
			// restart it.
			if (tickDiff >= TICK_VALID_TIME_MS || m_sanityTicks != 0)
			{
				if (m_sanityTicks > 0)
				{
					--m_sanityTicks;
				}
				else
				{
					m_sanityTicks = SANITY_PAUSE_RESET_FRAMES;
				}
			}
			else
			{
				m_worker.Tick();		// Tick any completed transactions
			}
		}
		
		public void ReplaceDeviceID()
		{
			// SaveDeviceID casts its caller to GetNewDeviceID, so this handler relies on
			// ReplaceDeviceID being usable as one.
			ReplaceDeviceID	rd = new ReplaceDeviceID();
			rd.OnCompleteEvent += new EventHandler(SaveDeviceID);
			rd.process();
		}
		
		internal void processTransaction(Transaction transaction)
		{
			processTransaction(transaction, 0.0f);
		}
		
		internal void processTransaction(Transaction transaction, float seconds)
		{
			// remove from the worker ---- 
			m_worker.Remove(transaction);
			// Exactly zero queues at once. Any other value, including a negative one, goes through
			// Delay.
			if (seconds == 0.0f) m_worker.Add(transaction); else
			{
				// work out the future time
				DateTime futureTime = DateTime.Now;
				futureTime = futureTime.AddSeconds(seconds);
				m_worker.Delay(transaction, futureTime);
			}
		}
		
		internal void removeTransaction(Transaction transaction)
		{
			// remove it from the worker
			m_worker.Remove(transaction);
		}
		
		public Errors lastError								{ get {return m_lastError;} }
		public string lastErrorString						{ get {return m_errMessage;} }
		public void resetError()							{ m_lastError = Errors.OK;	}
		/// <summary>
		/// Only the first error is kept until resetError; later errors are dropped and OK is never
		/// recorded.
		/// </summary>
		internal void setLastError(Errors errCode, string errMessage)
		{ 
			if (m_lastError == Errors.OK && errCode != Errors.OK) 
			{
				m_lastError = errCode;
				m_errMessage = errMessage;
			}
		}
		
		void load_deviceid()
		{
			Settings.SaveData data = Settings.ReadXml();
			if (data != null)
			{
				m_deviceID = data.deviceID;
			}
		}

		/// <summary>
		/// Non-null while a fetch is outstanding, so repeated calls never start a second fetch.
		/// </summary>
		GetNewDeviceID	m_getNewDeviceID = null;
		void fetch_deviceid()
		{
			if (m_getNewDeviceID == null)
			{
				m_getNewDeviceID = new GetNewDeviceID();
				m_getNewDeviceID.OnCompleteEvent += new EventHandler(SaveDeviceID);
				m_getNewDeviceID.process();
			}
		}
				
		/// <summary>
		/// On failure the stored id is left unchanged and the global error is cleared, so later
		/// transactions can report their own errors.
		/// </summary>
		static void SaveDeviceID(object caller, EventArgs args)
		{
			GetNewDeviceID getDeviceID = (GetNewDeviceID)caller;

			// if the transaction succeeded - save the result
			if (getDeviceID.succeeded)
			{
				string 	deviceID = getDeviceID.deviceID;
				Settings.WriteXml(deviceID);
				instance.m_deviceID = deviceID;
			}
			else
			{
				instance.resetError();
			}
			
			// the device is null either way
			instance.m_getNewDeviceID = null;
		}

		SignIn	m_signIn = null;
		/// <summary>
		/// Non-null while a sign-in is outstanding or waiting to retry, so only one sign-in exists
		/// at a time.
		/// </summary>
		void test_deviceid(string deviceID)
		{
			// otherwise add the transaction
			if (m_signIn == null)
			{
				m_signIn = new SignIn(deviceID);
				m_signIn.OnCompleteEvent += new EventHandler(CheckSignIn);
				m_signIn.process();
			}
		}
		
		// the Signin has completed.....
		static void CheckSignIn(object caller, EventArgs args)
		{
			SignIn signIn = (SignIn)caller;

			// if the sign in failed
			if (!signIn.succeeded)
			{
				// are we invalid ?
				if (signIn.invalidDevice)
				{
					// The stored id is wiped, and m_signIn is cleared before fetching, so a later
					// test_deviceid can start a fresh sign-in.
					instance.m_deviceID = "";
					instance.m_banned = false;
					Settings.WriteXml("");
					instance.m_signIn = null;
					instance.fetch_deviceid();
				}
				// retry
				else
				{
					// The same SignIn is requeued after 10 seconds, and m_signIn stays set
					// meanwhile.
					signIn.retry(10.0f);				
				}
				instance.resetError(); // so we can try again
			}
			else
			{
				instance.m_banned = signIn.banned;
				instance.m_signIn = null;
			}
		}
		
		const int THREAD_FREQUENCY = 30;
		static bool ms_disabled = true;
		static TheOnline s_instance = null;
		
		readonly SingleThreadWorker	m_worker = new SingleThreadWorker();
		Stopwatch					m_tickWatch = new Stopwatch();
		const int 					TICK_VALID_TIME_MS = 100;
		const int 					SANITY_PAUSE_RESET_FRAMES = 60;
		long 						m_lastTick = 0;
		int							m_sanityTicks = 0;
		string						m_serverPrefix = null;
		string						m_deviceID = string.Empty;
		int							m_maxRetries = 3;
		float						m_retryPause = 0.25f;
		bool						m_banned = false;
		bool						m_opened = false;
		Errors						m_lastError = Errors.OK;
		string						m_errMessage = string.Empty;
		private TheOnline(string serverPrefix)
		{
			m_serverPrefix = serverPrefix;
			// The first tick measures its gap from construction, not from zero.
			m_tickWatch.Start();
			m_lastTick = m_tickWatch.ElapsedMilliseconds;
		}
	};

}
