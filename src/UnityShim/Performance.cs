/*
 * Collects per-frame CPU, render and profile timings in fixed arrays of NUM_UPDATES slots, indexed
 * by the current frame. BeginFrame closes the previous frame's slot; once 60 frames are stored or
 * a second has passed since the window started, it averages the window into milliseconds, logs it,
 * raises TickHandler and clears everything. Render and profile spans add into the slot of the
 * frame in progress, so they must run between BeginFrame calls. Draw-call and texture-state
 * counters are averaged per frame over the same window.
 */
using System;
using System.Diagnostics;

namespace UnityShim
{
	public class Performance
	{
		public class PerformanceTickArgs : EventArgs
		{
			public int numFrames;
			
			public PerformanceTickArgs(int numFrames)
			{
				this.numFrames = numFrames;
			}
		}
		public event EventHandler<PerformanceTickArgs> TickHandler;
		
		public static readonly Performance instance = new Performance();
		private const int NUM_UPDATES = 60;
		
		private Stopwatch m_stopWatch;
		private int m_curIndex;
		private long[] m_frameTimes;
		private long[] m_renderTimes;
		private long[] m_profileTimes;
		private long m_startFrame, m_startRender, m_startProfile, m_displayStart;
		private long m_dispayResetTicks;	// display resets every so many Mics.
		private float m_frameTime, m_renderTime, m_profileTime, m_frameRate;
		private int m_drawCalls, m_textureStates;
		private float m_drawCallAvg, m_texStateAvg;
		
		private Vector2 m_renderPos;
		
		public float frameTime { get { return m_frameTime; } }
		public float renderTime { get { return m_renderTime; } }
		
		private string displayString
		{
			get
			{
				return string.Format("Frame-rate - {0,4:F1}, CPU ({1,6:F2}ms), Render ({2,6:F2}ms), Profile ({3,6:F2}ms), draws ({4,5:F1}), tex ({5,5:F1}), ram {6}",
				                     m_frameRate, m_frameTime, m_renderTime, m_profileTime, m_drawCallAvg, m_texStateAvg, GC.GetTotalMemory(false));
			}
		}
			
		private Performance()
		{
			m_stopWatch = new Stopwatch();
			m_stopWatch.Start();
			m_startFrame = m_stopWatch.ElapsedTicks;
			m_startRender = m_startFrame;
			m_startProfile = m_startFrame;
			m_displayStart = m_startFrame;
			
			m_frameTime = m_renderTime = m_profileTime = m_frameRate = 0;
			m_frameTimes = new long[NUM_UPDATES];
			m_renderTimes = new long[NUM_UPDATES];
			m_profileTimes = new long[NUM_UPDATES];
			reset();
			
			m_renderPos = new Vector2(10f, 2f);
			float displayResetTimeUs = 1000000f;
			// Ticks per reset window: with displayResetTimeUs at one million this equals
			// Stopwatch.Frequency, that is, one second.
			m_dispayResetTicks = Stopwatch.Frequency * (long)displayResetTimeUs / 1000000;
		}
		
		internal void BeginFrame()
		{
			long endFrame = m_stopWatch.ElapsedTicks;
			// Time since the previous BeginFrame, stored at the current index before the index
			// advances.
			m_frameTimes[m_curIndex++] = (endFrame-m_startFrame);
			m_startFrame = endFrame;
			if(m_curIndex >= NUM_UPDATES || endFrame - m_displayStart > m_dispayResetTicks)
			{
				update_times();
				reset();
			}
		}
		
		internal void BeginRender()
		{
			m_startRender = m_stopWatch.ElapsedTicks;
		}
		
		internal void EndRender()
		{
			long endRender = m_stopWatch.ElapsedTicks;
			m_renderTimes[m_curIndex] += (endRender - m_startRender);	// we sum up so we can wait for some frames before going through our numbers.
			m_startRender = endRender;
		}
		
		public void BeginProfile()
		{
			m_startProfile = m_stopWatch.ElapsedTicks;
		}
		public void EndProfile()
		{
			long endProfile = m_stopWatch.ElapsedTicks;
			m_profileTimes[m_curIndex] += (endProfile - m_startProfile);	// we sum up so we can wait for some frames before going through our numbers.
			m_startProfile = endProfile;
		}
		
		public void AddDrawCall()
		{
			m_drawCalls++;
		}
		
		public void AddTextureState()
		{
			m_textureStates++;
		}
		
		/// <summary>
		/// Draws the latest averages as text at (10, 2) in white with alpha write turned off.
		/// </summary>
		public void Render()
		{
			// We don't want to do alpha-test or blend thresholding on the text.
			bool oldMode = FontRenderer.instance.alphaWrite;
			
			string dispStr = displayString;
			FontRenderer.instance.colour = Color.white;
			FontRenderer.instance.alphaWrite = false;
			
			FontRenderer.instance.RenderText(dispStr, Font.defaultFont, m_renderPos);
			
			FontRenderer.instance.alphaWrite = oldMode;	// restore the previous mode.
		}

		/// <summary>
		/// Starts a new window: clears the slots and counters and restarts the one-second timer.
		/// </summary>
		private void reset()
		{
			for(int i=0;i<NUM_UPDATES;++i)
			{
				m_profileTimes[i] = m_frameTimes[i] = m_renderTimes[i] = 0;
			}
			m_curIndex = 0;
			m_displayStart = m_stopWatch.ElapsedTicks;
			m_drawCalls = 0;
			m_textureStates = 0;
		}
		
		private void update_times()
		{
			m_frameTime = average_times(m_frameTimes);
			m_renderTime = average_times(m_renderTimes);
			m_profileTime = average_times(m_profileTimes);
			
			// m_curIndex should still hold the # of frames this was calculated with.
			m_drawCallAvg = (float)m_drawCalls/m_curIndex;
			m_texStateAvg = (float)m_textureStates/m_curIndex;
			
			// Frame time is in milliseconds, so 16.67 ms gives 60 fps.
			m_frameRate = 1000f/m_frameTime;
			Debug.Log(displayString);
			
			if(TickHandler != null)
			{
				TickHandler(this, new PerformanceTickArgs(m_curIndex));
			}
		}
		
		private float average_times(long[] times)
		{
			long sum = 0;
			for(int i=0;i<m_curIndex;++i)
			{
				sum+=times[i];
			}
			// Converts summed ticks to milliseconds per frame; for example, a frequency of
			// 1,000,000 and a sum of 1,000,000 ticks over 60 frames gives 1000*1e6/(1e6*60), about
			// 16.67 ms.
			return (1000f*sum)/(Stopwatch.Frequency*m_curIndex);
		}
	}
}
