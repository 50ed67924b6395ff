using System.Collections.Generic;

using Online;

namespace Online
{
    /// <summary>
    /// Runs at most one transaction at a time. Delayed retries whose time has passed take priority
    /// over the plain FIFO queue. All progress happens in Tick.
    /// </summary>
    public class SingleThreadWorker
    {
        #region members

        private Transaction m_issued = null;
        private List<Transaction> m_queue = new List<Transaction>();
        // The key describes the futureTime: can't use DateTime as a key for some reason
        private SortedList<Delayed,Transaction> m_delayed = new SortedList<Delayed, Transaction>(new DelayedCompare());

        #endregion // members

        public SingleThreadWorker ()
        {}

        internal void Add (Transaction transaction)
        {
	        m_queue.Add(transaction);
        }

        internal void Delay(Transaction transaction, System.DateTime futureTime)
        {
            // A time that has already passed skips the delay list and joins the back of the normal
            // queue.
            if (futureTime > System.DateTime.Now)
            {
                // Keys compare by time only, so a time already taken is moved on a tick.
                while (m_delayed.ContainsKey(new Delayed(futureTime,transaction))) futureTime = futureTime.AddTicks(1);
                m_delayed.Add(new Delayed(futureTime,transaction),transaction);
            }
            else // immediate
                Add(transaction);
        }

        internal void Remove (Transaction transaction)
        {
            // If the transaction is in flight, it is aborted and the next one is started straight
            // away so the worker does not idle for a tick. One already completed is in Tick's
            // completion handler (a retry, say); Tick clears it and starts the next itself.
            if(m_issued==transaction && !transaction.completed)
            {
                // cancel immediately
                m_issued.do_abort();
                m_issued = null;
                // issue the next one
                issue_next_transaction();
            }

            // The transaction is also purged from both waiting lists, in case it was queued more
            // than once.
            m_queue.Remove(transaction);
            remove_delayed(transaction);
        }

        internal void Term ()
        {
	        if(m_issued!=null)
		        m_issued.abort();
	        m_issued = null;
        }
	
        /// <summary>
        /// Does nothing while the service is not open. Queued work waits rather than failing.
        /// </summary>
        internal void Tick ()
        {
	        if(TheOnline.instance.opened)
            {
		        if(m_issued!=null)
		        {
			        m_issued.tick();
			        if(m_issued.concluded)
			        {
				        m_issued.HandleConcluded();
				        // A transaction needing a retry is re-queued after retryPause seconds, and
				        // HandleComplete is not called. For example, with retryPause=5 it becomes
				        // eligible 5 s from now.
				        if(m_issued.needRetry)
					        { // put back into delayed queue
						        System.DateTime futureTime = System.DateTime.Now;
						        futureTime = futureTime.AddSeconds(TheOnline.instance.retryPause);
						        Delay(m_issued,futureTime);
					        }
				        else
					        m_issued.HandleComplete();
				        // nothing issued
				        m_issued = null;
			        }
		        }
			
		        // Also runs right after a transaction concludes, so the next one starts on the
		        // same tick.
		        if(m_issued == null)
			        issue_next_transaction ();
	        }
        }

        // used to order our delayed events so they can be issued in time order
        private struct Delayed
        {
	        public readonly System.DateTime futureTime;
	        public readonly Transaction transaction;

	        public Delayed (System.DateTime futureTime, Transaction transaction)
	        {
		        this.futureTime = futureTime;
		        this.transaction = transaction;
	        }
        }

        // used by SortedList to order our delayed events based upon their futureTime
        private class DelayedCompare : IComparer<Delayed>
        {
            /// <summary>
            /// Orders only by futureTime. Equal times compare as 0, which SortedList treats as the
            /// same key.
            /// </summary>
            public int Compare (Delayed lhs, Delayed rhs)
            {
                if(lhs.futureTime < rhs.futureTime)
                    return -1;
                else if(lhs.futureTime > rhs.futureTime)
                    return 1;
                else
                    return 0;
            }
        }

        private void remove_delayed (Transaction transaction)
        {
            bool removed;
            // Rescans after each removal because the list cannot be changed while it is being
            // enumerated.
            do
            {
                removed = false;
                // search
                foreach(var kvp in m_delayed)
                {
                    if(kvp.Value == transaction)
                    {
                        // found it
                        removed = true;
                        // remove it
                        m_delayed.Remove(kvp.Key);
                        break;
                    }
                }
            }
            while(removed);
        }

        private void issue_next_transaction ()
        {
	        // Only the earliest delayed entry is examined, since the list is sorted by time.
	        if(m_delayed.Count!=0)
	        {
                System.DateTime currentTime = System.DateTime.Now;

                // issue the first delayed transaction
                foreach(var kvp in m_delayed)
                {
                    // An entry that is not yet due blocks nothing; the plain queue is tried next.
                    if (kvp.Key.futureTime <= currentTime)
                    { // issue immediately
                        m_issued = kvp.Value;
                        m_issued.issue();
                        // remove
                        m_delayed.Remove(kvp.Key);
                    }
                    // Stops after the first entry, so the enumeration never continues past the
                    // Remove above.
                    break;
                }
	        }

	        // The plain queue is used only when no due delayed transaction was issued.
	        if(m_issued==null)
	        {
		        if(m_queue.Count!=0)
		        {
			        m_issued = m_queue[0];
			        m_issued.issue ();
			        m_queue.RemoveAt(0);
		        }
	        }
        }
    }
}
