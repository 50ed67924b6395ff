/*
 * Times nested, labelled sections against one stopwatch that the static constructor starts. Begin
 * creates an entry, links it under the entry on top of the stack and pushes it; End pops and
 * stamps that entry. When the stack empties, the tree is logged with total and self times, then
 * per-label self-time totals, largest first. Both lists are cleared afterwards, so the next
 * outermost Begin starts a new report. Calls to Begin and End are removed at compile time unless
 * PROFILEBOOT_ENABLED is defined where they are called.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace UnityShim {

	public static class ProfileBoot
	{
		internal static Stopwatch m_stopWatch = new Stopwatch();

		private class Entry
		{
			private long m_time;
			private bool m_complete;
			private string m_label;
			private Entry m_parent;

			internal List<Entry> m_children = new List<Entry>();

			public string label { get { return m_label; } }
			public Entry parent { get { return m_parent; } }
			public float duration {
				get{
					if ( !m_complete ) Debug.LogError("Entry not complete");
					// m_time holds raw ticks. Dividing by Stopwatch.Frequency gives seconds, e.g.
					// 25,000,000 ticks at a frequency of 10,000,000 give 2.5.
					return ((float)m_time) / (float)Stopwatch.Frequency;
				}
			}
			public float childTime {
				get{
					float total = 0.0f;
					foreach ( Entry child in m_children )
					{
						total += child.duration;
					}
					return total;
				}
			}

			public Entry(string label )
			{
				if ( m_complete ) Debug.LogError("Begnining Entry Twice");
				
				// m_time first holds the start tick, and End replaces it with the elapsed ticks,
				// so duration has meaning only after End.
				m_time = ProfileBoot.m_stopWatch.ElapsedTicks;
				m_label = label;
				m_complete = false;
			}
			public void End()
			{
				if ( m_complete ) Debug.LogError("Entry ended twice");
	
				long now = ProfileBoot.m_stopWatch.ElapsedTicks;
				m_time = now-m_time;
				m_complete = true;
			}
			public void AddChild(Entry child)
			{
				child.m_parent = this;
				m_children.Add(child);
			}
		}

		private static List<Entry> m_entries = new List<Entry>();
		private static List<Entry> m_stack = new List<Entry>();

		static ProfileBoot()
		{
			m_stopWatch.Start();
		}

		[System.Diagnostics.Conditional("PROFILEBOOT_ENABLED")]
		public static void Begin(string label )
		{
			// The banner appears only for the first entry of a session, because Report empties
			// m_entries.
			if ( m_entries.Count == 0 )
			{
				Debug.LogAlways("=============================================");
				Debug.LogAlways(string.Format("== BEGIN Boot Profile {0}",label));
				Debug.LogAlways("=============================================");
			}
			Entry entry = new Entry(label);
			
			if ( m_stack.Count > 0 ) {
				// add to parent
				m_stack[m_stack.Count-1].AddChild(entry);				
			}
			
			m_stack.Add(entry);
			m_entries.Add(entry);
		}
		
		[System.Diagnostics.Conditional("PROFILEBOOT_ENABLED")]
		public static void End()
		{
			if ( m_stack.Count == 0 )
			{
				Debug.LogError("Popped too many");
				return;
			}
			
			Entry entry = m_stack[m_stack.Count-1];
			m_stack.RemoveAt(m_stack.Count-1);
			entry.End();			
			
			if (m_stack.Count == 0)
				Report();
		}
		
		private static void Report()
		{
			if ( m_stack.Count > 0 )
			{
				Debug.LogError("Not enough pops");	
			}


			int indent = 0; 
			
			Debug.LogAlways("=============================================");
			Debug.LogAlways("======== BOOT TIMES =========================");
			Debug.LogAlways("=============================================");
			if ( m_entries.Count > 0 )
			{
				// m_entries[0] is the outermost entry, because it was added first, and the tree
				// printed from it covers the whole session.
				print_tree(m_entries[0],indent);
			}
			
			Debug.LogAlways("=============================================");
			Debug.LogAlways("=============   SUMMARY   ===================");
			Dictionary<string,float>  summary = new Dictionary<string, float>();
			add_dictionary(summary,m_entries[0]);

			List<Summary> list = new List<Summary>();
			foreach ( KeyValuePair<string,float> a in summary )
			{
				list.Add(new Summary(a.Key,a.Value));
			}

			list.Sort(sort_rank);
			
			foreach ( Summary a in list )
			{
				Debug.LogAlways(string.Format("{0:F3} - {1}", a.total, a.label));
			}

			m_stack.Clear();
			m_entries.Clear();
		}
		private class Summary
		{
			public float total;
			public string label;
			public Summary(string label, float total)
			{
				this.label = label;
				this.total = total;
			}

		}
		
		private static int sort_rank(Summary left, Summary right)
		{
			// Negating the comparison sorts the largest total first.
			return -left.total.CompareTo(right.total);
		}
		
		private static void print_tree(Entry node, int indent)
		{
			string tab = new string(' ',indent);

			float children = node.childTime;

			// The columns are total seconds, self seconds (total minus children), then the label
			// indented two spaces per level; e.g. 2.0 s with children summing to 1.5 prints "2.000
			// - 0.500 -" before the label.
			Debug.LogAlways( string.Format("{0:F3} - {3:F3} -{1}{2}",node.duration,tab,node.label,(node.duration-children)));

			foreach ( Entry child in node.m_children )
			{
				print_tree(child,indent+2);
			}
		}
		private static void add_dictionary(Dictionary<string,float> summary, Entry node)
		{
			if ( !summary.ContainsKey(node.label))
			{
				// Entries that share a label add their self times together, e.g. two "Load"
				// entries with 0.2 and 0.3 give 0.5.
				summary.Add(node.label,(node.duration - node.childTime));
			} else {
				summary[node.label] += (node.duration - node.childTime);
			}
			foreach ( Entry child in node.m_children )
			{
				add_dictionary(summary,child);
			}
		}
	}
}
