using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Online
{
	/// <summary>
	/// Owns a background thread that issues pending transactions, keeping at most
	/// MAX_TRANSACTIONS_IN_FLIGHT in flight. It moves concluded ones to the complete or delayed
	/// lists, all under one lock.
	/// </summary>
	internal class Worker
	{
		public Worker(int frequency)
		{
			// At a frequency of 30 this is 33 ms; a frequency of zero throws
			// DivideByZeroException.
			m_threadPeriodMS = 1000 / frequency;
			m_inUse = true;
			m_workerThread = new Thread(thread_main);
			m_workerThread.Priority = ThreadPriority.AboveNormal;
			m_workerThread.Start();
		}

		internal void Add(Transaction transaction)
		{
			lock (m_workerLOCK)
			{
				m_pending.Add(transaction);
			}
		}		
		
		/// <summary>
		/// A time that is not in the future is queued at once instead.
		/// </summary>
		internal void Delay(Transaction transaction, DateTime futureTime)
		{
			if (futureTime > DateTime.Now) 
			{
				lock (m_workerLOCK)
				{
					// Keys compare by time only, so a time already taken is moved on a tick; entries
					// due at the same time keep the order they were delayed in.
					while (m_delayed.ContainsKey(new Delayed(futureTime, transaction))) futureTime = futureTime.AddTicks(1);
					m_delayed.Add(new Delayed(futureTime, transaction), transaction);
				}
			}
			else
			{
				Add(transaction);
			}
		}

		/// <summary>
		/// Aborts an in-flight request, then drops the transaction from every list, so it can be
		/// requeued cleanly.
		/// </summary>
		internal void Remove(Transaction transaction)
		{
			lock (m_workerLOCK)
			{
				// if it's in flight, abort it
				if (transaction.issued && !transaction.completed) transaction.do_abort();

				// then remove it
				m_pending.Remove(transaction);
				m_complete.Remove(transaction);
				remove_delayed(transaction);
			}
		}
		
		void remove_delayed(Transaction transaction)
		{
			// the list cannot be changed while enumerating it, so
			// start the enumeration again after each removal
			bool removed;
			do
			{
				removed = false;
				
				foreach (KeyValuePair<Delayed, Transaction> kvp in m_delayed)
				{
					if (kvp.Value == transaction) 
					{
						removed = true;
						m_delayed.Remove(kvp.Key);
						break;
					}
				}
				
			} while (removed);
		}

		internal void Term()
		{
			// The thread sees this only between passes, so Join can wait up to one sleep period
			// plus a full pass.
			m_inUse = false;
			lock (m_workerLOCK)
			{
				foreach (Transaction transaction in m_pending)
				{
					transaction.do_abort();
				}
			}
			m_workerThread.Join();
		}
		
		/// <summary>
		/// Callbacks run while the lock is held. Monitor is reentrant, so a callback that calls Add
		/// or Remove on this thread does not deadlock.
		/// </summary>
		internal void fireCallbacks()
		{
			// enter the thread lock and 
			lock (m_workerLOCK)
			{
				// take a copy of the completed transactions
				Transaction[] temp = m_complete.ToArray();
				foreach (Transaction transaction in temp)
				{
					transaction.HandleComplete();
				}
				m_complete.Clear();
			}
		}
		
		void thread_main()
		{
			while (m_inUse)
			{
				List<Transaction> issuing = new List<Transaction>();
				lock (m_workerLOCK)
				{
					// tick and count in-flight transactions
					int count = 0;
					foreach (Transaction transaction in m_pending)
					{
						// Only issued, unfinished transactions count as in flight.
						if (transaction.issued && !transaction.completed) {transaction.tick(); ++count;}
					}
					
					// collect the concluded ones
					List<Transaction> concluded = new List<Transaction>();
					foreach (Transaction transaction in m_pending)
					{
						if (transaction.concluded) concluded.Add(transaction);
					}
					
					// spend the transaction
					foreach (Transaction transaction in concluded)
					{
						// Removed from pending before HandleConcluded so the retry path below
						// cannot leave it queued twice.
						m_pending.Remove(transaction);

						// tell them it's completed...
						// ...which may cause other transactions to become unconcluded
						transaction.HandleConcluded();
						
						// put it in the right list
						if (!transaction.needRetry)
							m_complete.Add(transaction);
						else
						{
							// wait a while
							DateTime futureTime = DateTime.Now;
							// With the default retryPause of 0.25 s, a retryable failure is
							// requeued a quarter second later.
							futureTime = futureTime.AddSeconds(TheOnline.instance.retryPause);
							Delay(transaction, futureTime);
						}
					}
					
					// delayed transaction must be brought back in at some point
					update_delayed();
					
					// now work out how many we need to have in flight as thread transaction
					int needed = MAX_TRANSACTIONS_IN_FLIGHT - count;
					
					// and issue that many
					for (int i=0; i<needed; ++i)
					{
						if (i >= m_pending.Count) break;
						// Only the first entries are checked. issue blocks until its request
						// finishes, so it is called below, once the lock is released.
						if (!m_pending[i].issued) issuing.Add(m_pending[i]);
					}
				}
				foreach (Transaction transaction in issuing) transaction.issue();
				Thread.Sleep(m_threadPeriodMS);
			}
		}
		
		void update_delayed()
		{
			DateTime timeNow = DateTime.Now;
			bool removed;
			do
			{
				removed = false;
				foreach (KeyValuePair<Delayed, Transaction> kvp in m_delayed)
				{
					// The list is sorted by time, so the first entry still in the future ends the
					// scan.
					if (kvp.Key.futureTime > timeNow) break;
					Add(kvp.Value);
					m_delayed.Remove(kvp.Key);
					removed = true;
					break;
				}
			} while (removed);
		}
		
		const int MAX_TRANSACTIONS_IN_FLIGHT = 1;
		
		int					m_threadPeriodMS;
		Thread				m_workerThread;
		bool				m_inUse;
		
		object				m_workerLOCK = new object();
		List<Transaction>	m_pending = new List<Transaction>();
		List<Transaction>	m_complete = new List<Transaction>();
		
		struct Delayed
		{
			public readonly DateTime futureTime;
			public readonly Transaction transaction;

			public Delayed(DateTime futureTime, Transaction transaction)
			{
				this.futureTime = futureTime;
				this.transaction = transaction;
			}
		};
		
		/// <summary>
		/// Orders delayed entries by due time so update_delayed can stop at the first one not yet
		/// due.
		/// </summary>
		class DelayedCompare : IComparer<Delayed> 
		{
			#region IComparer<Delayed> Members

			public int Compare(Delayed lhs, Delayed rhs)
			{
				if (lhs.futureTime < rhs.futureTime) return -1;
				if (lhs.futureTime > rhs.futureTime) return 1;
				return 0;
			}

			#endregion
		};
		
		SortedList<Delayed, Transaction>	m_delayed = new SortedList<Delayed, Transaction>(new DelayedCompare());

	}
	
}
