/*
 * Runs one HTTP GET per transaction and tracks it through issue, conclusion, retry and final
 * state. Subclasses supply the service path and query text and read the reply in OnConcluded.
 * process passes the transaction to TheOnline's worker, which calls issue; issue runs the request
 * on a thread-pool thread and waits for it. HandleConcluded then turns the CONCLUDED states into
 * COMPLETE, ERROR or RETRY, and HandleComplete raises the events. handleError decides between
 * retrying and failing. A callback-driven path shares one static AsyncState and read buffer under
 * AsyncState's lock, and tick copies its result back.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Online
{
	public abstract class Transaction
	{
		const int MAX_READ_SIZE = 1024;
		const int TRANSACTION_TIMEOUT_MS = 20000;
		
		#region Public Events
		public event EventHandler OnCompleteEvent;
		public event EventHandler OnErrorEvent;
		public event EventHandler OnSuccessEvent;
		#endregion

		/// <summary>
		/// Declaration order matters: issued, concluded and completed compare with &gt;=. RETRY
		/// sorts below ISSUED, so a retried transaction counts as not issued, and issue accepts it
		/// again.
		/// </summary>
		public enum State 
		{
			// Externally visible states
			INITIALISED,		// just Initialised
			RETRY,				// waiting to become issued
			ISSUED,				// issued by the worker but no response or async I/O is pending
			READING,			// reading response
			
			// Internal states
			CONCLUDED,			// concluded normally
			CONCLUDED_ERROR,	// concluded with an error
			CONCLUDED_RETRY,	// concluded but needing retry
			
			// transaction is concluded
			COMPLETE,			// concluded successfully
			ERROR,				// concluded with an error
		}

		
		public Transaction() {}
		/// <summary>
		/// Only COMPLETE and ERROR count as completed. The CONCLUDED states do not count until
		/// HandleConcluded has moved them on.
		/// </summary>
		public bool completed											{ get {return m_state >= State.COMPLETE;} }
		/// <summary>
		/// A transaction in plain CONCLUDED is concluded but not yet COMPLETE, so this returns
		/// false until HandleConcluded has run.
		/// </summary>
		public bool succeeded											{ get {if (!concluded) throw new Exception("Succeeded tested before transaction concluded"); return m_state ==State.COMPLETE;} }
		public string responseString									{ get {if (!concluded) throw new Exception("Attempt to read reponse before it's concluded"); return m_responseString;} }
		public Errors errorCode											{ get {return m_error;} }
		
		public virtual void process()
		{
			TheOnline.instance.processTransaction(this);
		}

		protected abstract string service								{ get; }
		protected abstract string postVars								{ get; }
		protected abstract void OnConcluded();

		/// <summary>
		/// Removing first stops an in-flight request, and processTransaction then queues or delays
		/// it. Setting RETRY last makes needRetry true and issued false.
		/// </summary>
		internal void retry(float seconds)
		{
			TheOnline.instance.removeTransaction(this);
			TheOnline.instance.processTransaction(this, seconds);
			m_state = State.RETRY;
		}

		/// <summary>
		/// Only removes it from the worker. An in-flight request is stopped there through do_abort.
		/// </summary>
		public void abort()
		{
			TheOnline.instance.removeTransaction(this);
		}
		

		
		internal bool concluded											{ get {return m_state >= State.CONCLUDED;} }
		/// <summary>
		/// Also true for RETRY, which is the state HandleConcluded leaves a CONCLUDED_RETRY
		/// transaction in.
		/// </summary>
		internal bool needRetry											{ get {return m_state == State.CONCLUDED_RETRY || m_state == State.RETRY;} }
		
		string m_responseString = string.Empty;
		
		/// <summary>
		/// OnCompleteEvent always fires first. Then the success or error event fires, chosen by
		/// errorCode.
		/// </summary>
		internal void HandleComplete()
		{
			if (OnCompleteEvent != null) OnCompleteEvent(this, EventArgs.Empty);
			if (errorCode == Errors.OK && OnSuccessEvent != null) OnSuccessEvent(this, EventArgs.Empty);
			if (errorCode != Errors.OK && OnErrorEvent != null) OnErrorEvent(this, EventArgs.Empty);			
		}
		
		/// <summary>
		/// OnConcluded runs while the state is still CONCLUDED. If it calls handleError, the state
		/// becomes CONCLUDED_ERROR or CONCLUDED_RETRY, and the switch below maps that instead of
		/// COMPLETE. Other states are left as they are.
		/// </summary>
		internal void HandleConcluded()
		{
			// transaction is concluded .... do the processing
			if (m_state == State.CONCLUDED)
			{
				OnConcluded();
			}
			
			// and set the final state
			switch (m_state)
			{
			case State.CONCLUDED:			m_state = State.COMPLETE;		break;
			case State.CONCLUDED_ERROR:		m_state = State.ERROR;			break;
			case State.CONCLUDED_RETRY:		m_state = State.RETRY;			break;
			}
		}

		/// <summary>
		/// The state and error are copied under the AsyncState lock. The response is taken, and the
		/// shared state released, only once concluded.
		/// </summary>
		internal void tick()
		{

			// if there's an async state then handle the result
			if (ms_asyncState != null)
			{
				ms_asyncState.Lock();
				
				// if there's an error replace ours
				if (ms_asyncState.errors != Errors.OK) 
					handleError(ms_asyncState.errors, ms_asyncState.errString);
				// else update our state
				else
					m_state = ms_asyncState.state;
					
				ms_asyncState.Unlock();
				
				// if we're concluded at this point then we're done
				if (concluded)
				{
					// set the response
					m_responseString = ms_asyncState.result;
					ms_asyncState = null;
				}
			}
		}
		
		internal bool issued											{ get {return m_state >= State.ISSUED;} }
	
		internal void issue()
		{
			// Cleared on each issue, so a retry that succeeds after an earlier failure reports OK.
			m_error = Errors.OK;
			if (TheOnline.DISABLED)
			{
				// DISABLED is not retryable, so the transaction goes straight to CONCLUDED_ERROR.
				handleError(Errors.DISABLED, "Online Disabled");
				return;
			}

			if (string.IsNullOrEmpty(TheOnline.instance.serverPrefix))
				throw new InvalidOperationException("Attempt to issue a transaction, before the server's open");

			// Stops a second issue of a transaction that is in flight or has concluded.
			if (issued) throw new InvalidOperationException("Attempt to issue a transaction that is alrady issued");
			if (ms_asyncState != null) throw new InvalidOperationException("Transaction already in flight");

			// work out url
			string url = TheOnline.instance.serverPrefix + service + "?" + postVars;
			
			// create a request
			HttpWebRequest outRequest = (HttpWebRequest)WebRequest.Create(url);
			// Carries the request to the pool thread and brings back the response text and the
			// success flag.
			SimpleStateInfo stateInfo = new SimpleStateInfo(outRequest, asyncEvent);
			
			// Clears any earlier Set, so WaitOne waits for this request only.
			asyncEvent.Reset();
			
			ThreadPool.QueueUserWorkItem(IssueProc, stateInfo);
			
			// Blocks the calling thread until IssueProc signals, which can take as long as the
			// request timeout. Worker calls issue after releasing its lock.
			asyncEvent.WaitOne();
			
			// got here once the thread pool request has finished,
			// successfully or with an error
			if (stateInfo.succeeded)
			{
				m_responseString = stateInfo.response;
				m_state = State.CONCLUDED;
			}
			else
			{
				// This is retryable. With maxRetries 3, the third such failure ends in ERROR.
				handleError(Errors.UNKNOWN, "Thread Pool thread was unable to complete successfully: " + stateInfo.response);
			}
		}
		
		class SimpleStateInfo
		{
			public HttpWebRequest	request;
			public ManualResetEvent evnt;
			public string			response = null;
			public bool				succeeded = false;
			public SimpleStateInfo(HttpWebRequest request, ManualResetEvent evnt)
			{
				this.request = request;
				this.evnt = evnt;
			}
		}
		
		/// <summary>
		/// Runs on a pool thread. Any exception's message becomes the response, with succeeded left
		/// false. The event is set on every path, so issue never waits forever.
		/// </summary>
		static void IssueProc(object stateInfo)
		{
			SimpleStateInfo stateInf = (SimpleStateInfo)stateInfo;
			HttpWebRequest	outRequest = stateInf.request;
			try
			{
				// don't keep the connection open - we're just sending this once
				outRequest.KeepAlive = false;

				// set the credentials
				outRequest.Credentials = new NetworkCredential("CREDENTIAL_USER_PLACEHOLDER", "CREDENTIAL_PASSWORD_PLACEHOLDER");
				// Lie about the user agent - apache is now blocking the default
				outRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
				// Set a timeout
				outRequest.Timeout = TRANSACTION_TIMEOUT_MS;
				
				// The response is closed even when the read fails, so its connection is let go.
				using (WebResponse	response = outRequest.GetResponse())
				{
					StreamReader	streamReader = new StreamReader(response.GetResponseStream());
					string s = streamReader.ReadToEnd();
					streamReader.Close();
					stateInf.response = s;
					stateInf.succeeded = true; 
				}
			}
			catch (Exception err)
			{
				stateInf.response = err.Message;
			}
			
			stateInf.evnt.Set();
		}

		
		/// <summary>
		/// Acts only when the shared async state belongs to this transaction. Another transaction's
		/// request is left running.
		/// </summary>
		internal void do_abort()
		{
			if (ms_asyncState != null && ms_asyncState.transaction == this)
			{
				ms_asyncState.Kill();
				ms_asyncState = null;
			}
		} 
				
		/// <summary>
		/// Callback for an asynchronous GetResponse. A status other than OK records HTTP_ERROR and
		/// returns, with the finally still unlocking. Otherwise the first read starts and the state
		/// moves to READING.
		/// </summary>
		static void transaction_completed(IAsyncResult ar)
		{
			AsyncState state = (AsyncState)ar.AsyncState;
			try
			{
				// decode response
				state.Lock();
				state.response = (HttpWebResponse)state.request.EndGetResponse(ar);
				state.request = null;
				
				// check the response code
				if (state.response.StatusCode != HttpStatusCode.OK)
				{
					state.errors = Errors.HTTP_ERROR;
					state.errString = string.Format("Server returned: {0}", state.response.StatusCode.ToString());
					return;
				}
	
				// start reading
				state.responseStream = state.response.GetResponseStream();
				state.responseStream.BeginRead(ms_readBuffer, 0, MAX_READ_SIZE, new AsyncCallback(read_complete), state);
				state.state = State.READING;
			}
			catch (WebException err)
			{
				// RequestCanceled is what Kill's Abort causes, so a deliberate abort records no
				// error.
				if (err.Status != WebExceptionStatus.RequestCanceled)
				{
					state.Kill();
					state.errors = Errors.UNKNOWN;
					state.errString = string.Format("WebException Occurred in on_transaction_completed.  Message {0}, Status {1}", err.Message, err.Status);
				}
			}
			catch (Exception err)
			{
				state.Kill();
				state.errors = Errors.UNKNOWN;
				state.errString = string.Format("Exception {1} Occurred in on_transaction_completed.  Message {0}", err.Message, err.ToString());
			}
			finally
			{
				state.Unlock();
			}
		}
		
		/// <summary>
		/// Each chunk of n bytes is decoded as ASCII and added to result before the next read
		/// starts. For example, a 2500-byte reply might come as 1024, 1024 and 452 bytes. A read of
		/// 0 ends it: the stream is closed and the state becomes CONCLUDED.
		/// </summary>
		static void read_complete(IAsyncResult ar)
		{
			AsyncState state = (AsyncState)ar.AsyncState;
			try
			{
				state.Lock();
				int n = state.responseStream.EndRead(ar);
				if (n > 0)
				{
					 state.result += Encoding.ASCII.GetString(ms_readBuffer, 0, n);
					state.responseStream.BeginRead(ms_readBuffer, 0, MAX_READ_SIZE, new AsyncCallback(read_complete), state);
				}
				else
				{
					state.Kill();
					state.state = State.CONCLUDED;
				}
			}
			catch (WebException err)
			{
				if (err.Status != WebExceptionStatus.RequestCanceled)
				{
					state.Kill();
					state.errors = Errors.UNKNOWN;
					state.errString = string.Format("WebException Occurred in on_read_complete.  Message {0}, Status {1}", err.Message, err.Status);
				}
			}
			catch (Exception err)
			{
				state.Kill();
				state.errors = Errors.UNKNOWN;
				state.errString = string.Format("Exception {1} Occurred in on_read_complete.  Message {0}", err.Message, err.ToString());
			}
			finally
			{
				state.Unlock();
			}
		}

		/// <summary>
		/// Has the WaitOrTimerCallback shape. It acts only on a real timeout, recording TIMEOUT and
		/// tearing the request down.
		/// </summary>
		static void request_timeout_callback(object state, bool timedOut)
		{
			if (timedOut)
			{
				AsyncState s = (AsyncState)state;
				try
				{
					s.Lock();
					s.errors = Errors.TIMEOUT;
					s.errString = "Timed out waiting for response";
					s.Kill();
				}
				finally
				{
					s.Unlock();
				}
			}
		}
		
		static void stream_timeout_callback(object state, bool timedOut)
		{
			if (timedOut)
			{
				AsyncState s = (AsyncState)state;
				try
				{
					s.Lock();
					s.errors = Errors.TIMEOUT;
					s.errString = "Timed out waiting for stream";
					s.Kill();
				}
				finally
				{
					s.Unlock();
				}
			}
		}

		
		/// <summary>
		/// Holds the shared state between the callbacks and tick. Each property takes the lock
		/// again. Monitor is reentrant, so callers that already hold Lock can use them.
		/// </summary>
		class AsyncState
		{
			public State		state
			{
				get
				{
					Lock();
					State ret = m_state;
					Unlock();
					return ret;
				}
				
				set
				{
					Lock();
					m_state = value;
					Unlock();
				}
			}
			
			public string		errString
			{
				get
				{
					Lock();
					string ret = m_errString;
					Unlock();
					return ret;
				}				
				set
				{
					Lock();
					m_errString = value;
					Unlock();
				}
			}
			
			public string	result
			{
				get
				{
					Lock();
					string ret = m_result;
					Unlock();
					return ret;					
				}
				set
				{
					Lock();
					m_result = value;
					Unlock();					
				}
			}
			
			public HttpWebRequest request
			{
				get
				{
					Lock();
					HttpWebRequest ret = m_request;
					Unlock();
					return ret;
				}
				set
				{
					Lock();
					m_request = value;
					Unlock();
				}
			}
			
			public HttpWebResponse response
			{
				get
				{
					Lock();
					HttpWebResponse ret = m_response;
					Unlock();
					return ret;
				}
				set
				{
					Lock();
					m_response = value;
					Unlock();
				}
			}
			
			public Stream responseStream
			{
				get
				{
					Lock();
					Stream ret = m_responseStream;
					Unlock();
					return ret;
				}
				set
				{
					Lock();
					m_responseStream = value;
					Unlock();
				}
			}
			
			public Errors errors
			{
				get
				{
					Lock();
					Errors ret = m_errors;
					Unlock();
					return ret;
				}
				set
				{
					Lock();
					m_errors = value;
					Unlock();
				}
			}
			
			public Transaction transaction									{ get {return m_transaction;} }
			
			Transaction m_transaction;
			object	m_lock = new object();
							
			State			m_state = State.INITIALISED;
			string			m_errString = "";
			string			m_result = "";
			HttpWebRequest 	m_request = null;
			HttpWebResponse	m_response = null;
			Stream			m_responseStream = null;
			Errors			m_errors = Errors.OK;
			
			public AsyncState(HttpWebRequest request, Transaction transaction)
			{
				m_request = request;
				m_transaction = transaction;
			}
			
			/// <summary>
			/// Aborts the request, closes the stream and drops the response, nulling each one so a
			/// second Kill does nothing more.
			/// </summary>
			public void Kill()
			{
				Lock();
				if (m_request != null)
				{
					m_request.Abort();
					m_request = null;
				}
				if (m_responseStream != null)
				{
					m_responseStream.Close();
					m_responseStream = null;
				}
					
				if (m_response != null)
				{
					m_response = null;
				}
				Unlock();
			}
			
			public void Lock()
			{
				Monitor.Enter(m_lock);
			}
			
			public void Unlock()
			{
				Monitor.Exit(m_lock);
			}
		};
		
		/// <summary>
		/// One buffer for all transactions. Only one request can be in flight on this path, because
		/// issue throws while ms_asyncState is set.
		/// </summary>
		static byte[] ms_readBuffer = new byte[MAX_READ_SIZE];
		static AsyncState ms_asyncState = null;
		

		/// <summary>
		/// The first error in a round wins; later ones are ignored while the state is
		/// CONCLUDED_ERROR or CONCLUDED_RETRY. With maxRetries 3, retryable errors count 1 and 2
		/// and retry, and the third reaches 3 and fails. BANNED and the other listed codes fail at
		/// once without counting.
		/// </summary>
		protected void handleError(Errors errCode, string message)
		{
			// not interested in intermediate errors
			if (m_state != State.CONCLUDED_ERROR && m_state != State.CONCLUDED_RETRY)
			{
				// make note of the latest error
				m_error = errCode;

				bool retry = true;
				switch (errCode)
				{
				// these errors always cause a fail
				case Errors.BANNED:
				case Errors.NOT_FOUND:
				case Errors.INVALID_DEVICEID:
				case Errors.PROFANITY_DETECTED:
				case Errors.DISABLED:
					retry = false;
					break;
				}
				
				if (retry)
				{
					// increment retries
					++m_retries;
					// On failure the count resets to 0, so a later process starts with the full
					// number of retries.
					if (m_retries >= TheOnline.instance.maxRetries) retry = false;
				}				
				
				// if we're getting a retryable error retry...
				if (retry) m_state = State.CONCLUDED_RETRY;
				else
				{
					// global level	knows about the error
					TheOnline.instance.setLastError(errCode, message);
					
					// transaction has failed
					m_state = State.CONCLUDED_ERROR;
					
					// reset the retry count
					m_retries = 0;
				}

			}
		}		
		
		State 		m_state = State.INITIALISED;
		/// <summary>
		/// One per transaction, set by IssueProc when its request finishes.
		/// </summary>
		ManualResetEvent asyncEvent = new ManualResetEvent(false);
		int			m_retries = 0;
		Errors		m_error = Errors.OK;
	}
}
