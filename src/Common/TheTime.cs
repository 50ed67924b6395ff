/*
 * Keeps the game's clocks: a clamped per-frame delta, world time, pausable game time and a
 * tick-based audio time from a Stopwatch. OnUpdate must be called every frame to advance them.
 * Objects implementing IInvokedClock register to be ticked by an invoke that repeats every 0.01 s,
 * starting with the first registration and stopping when the list empties. Each invoke also
 * refreshes the stamp behind isAudioSane and counts toward InvokesPerSecond.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using UnityShim;
using Debug = UnityShim.Debug;

public interface IInvokedClock
{
	bool IsRunning { get; }
	bool IsDisposed { get; }
	void HandleTick();
	
}

public class TheTime : Component
{
	private const float MAX_DELTA_TIME = 0.1f;
	// World time: Wall clock. It never stops, no matter what.
	float m_worldTime; // worldTime
	// Time varies with in-game action.
	float m_gameTime;
	Stopwatch m_audioTime = null;
	long m_audioTimeReportedTime = 0;
	long m_audioLastRead = 0;
	/// <summary>
	/// Reports trouble only while clocks are registered and the updater has not run for more than
	/// three seconds.
	/// </summary>
	public bool isAudioSane
	{
		get
		{
			bool ok = true;
			if (m_clocks.Count > 0 && Time.time - m_audioSanityTime > 3.000f) // arbitrary time!
			{
				ok = false;
			}
			return ok;
		}
	}

	float m_bootTime;

	float m_invokeTime;
	float m_deltaTime;
	float m_lastTime;
	int m_invokes;
	float m_invokesPS;
	public float InvokesPerSecond
	{
		get { return m_invokesPS; }
	}

	float m_audioSanityTime;

	bool m_paused;
	/// <summary>
	/// Creates the instance on first access, taking the type lock on every read.
	/// </summary>
	public static TheTime instance
	{
		get
		{
			lock (typeof(TheTime))
			{
				if( s_instance == null ) 
					s_instance = new TheTime();
			}
			return s_instance;
		}		
	}
		
	private List<IInvokedClock> m_clocks;
	private static TheTime s_instance = null;
	public TheTime()
	{
		m_gameTime = 0;
		m_audioTime = new Stopwatch();
		m_audioTime.Start();
		m_audioLastRead = m_audioTime.ElapsedTicks;
		
		m_worldTime = 0;
		
		m_bootTime = m_lastTime = Time.time;
		
		m_paused = false;
		
		m_clocks = new List<IInvokedClock>();
		
		Debug.Log( String.Format("Construct The time.  Stopwatch frequency is {0}", Stopwatch.Frequency));
	}
	
	~TheTime()
	{
	}

	public static void Init()
	{
		GC.KeepAlive(instance);
	}

	void OnApplicationQuit()
	{
		s_instance = null;
	}
	
	public void OnUpdate()
	{
		float newTime;
		
		newTime = Time.time;
		
		float timeDelta = newTime - m_lastTime;
		
		// Example: a 0.5 s hitch adds only 0.1 s to world and game time.
		timeDelta = Mathf.Min( MAX_DELTA_TIME, timeDelta );
		
		m_deltaTime = timeDelta;
		m_lastTime = newTime;
		
		m_worldTime += timeDelta;
		if( !m_paused )
		{
			m_gameTime += timeDelta;
		}
		
		// Runs once at least a whole second has passed since m_invokeTime; for example, 140
		// invokes over 1.4 s gives 100 per second.
		if( (int)(newTime - m_invokeTime) > 0 )
		{
			m_invokesPS = m_invokes / (newTime - m_invokeTime);
			m_invokes = 0;
			m_invokeTime = newTime;
		}
	}

	/// <summary>
	/// The next OnUpdate measures from this moment, so the time the slow operation took reaches
	/// neither world nor game time, and delta_time reads 0 until then.
	/// </summary>
	public void CompleteSlowOperation()
	{
		float newTime = Time.time;
		
		// Reset lastTime to add all the delta in to gameTime, but not worldTime.
		m_lastTime = newTime;
		
		// In this case, delta time is zero.  All the time is accounted for.
		m_deltaTime = 0;
	}

	public bool paused
	{
		get { return m_paused; }
		set { m_paused = value; }
	}
	
	public float game_time
	{
		get { return m_gameTime; }
		set { m_gameTime = value; }
	}
	
	/// <summary>
	/// Adds only forward steps of the Stopwatch, so the value never decreases. It is in raw ticks,
	/// and dividing by audio_frequency gives seconds.
	/// </summary>
	public long audio_time
	{
		get 
		{ 
			long currentRead = m_audioTime.ElapsedTicks;   
			// In rare cases, may be off slightly because we can add 
			// the same time twice!
			if ( currentRead > m_audioLastRead )
			    m_audioTimeReportedTime += currentRead - m_audioLastRead;
			m_audioLastRead = currentRead;
			return m_audioTimeReportedTime; 
		}
	}

	public static long audio_frequency
	{
		get { return Stopwatch.Frequency; }
	}
	
	// This is the survivor.  Wall-clock time.  Will not stop no matter what.
	public float world_time
	{
		get { return m_worldTime; }
	}
	
	public float boot_time
	{
		get { return m_bootTime; }
	}
	
	public float delta_time
	{
		get { return m_deltaTime; }
	}
	
	public IInvokedClock RegisterInvokedClock( IInvokedClock clock )
	{
		Debug.Log("Registering invoked clock");
		int count = m_clocks.Count;
		m_clocks.Add( clock );
		if( count == 0 )
		{
			Debug.Log("Beginning invoke");
			// First call after 1 s, then every 0.01 s; the invoke count and sanity stamp start
			// fresh from now.
			InvokeRepeating("InvokedClockUpdater", 1.0f, 0.01f );
			m_invokeTime = Time.time;
			m_invokes = 0;
			m_audioSanityTime = Time.time;
		}
		
		Debug.Log("Clock registered");
		
		return clock;
	}
	
	public void DestroyInvokedClock( IInvokedClock clock )
	{
		m_clocks.Remove( clock );
		if( m_clocks.Count == 0 )
		{
			CancelInvoke("InvokedClockUpdater");
		}
	}
	
	public void StopLevel()
	{
	}
	
	public void StartLevel()
	{
		m_gameTime = 0;
		m_worldTime = 0;
		
		paused = false;
	}
	
	private void InvokedClockUpdater()
	{
		lock (typeof(TheTime))
		{
			m_audioSanityTime = Time.time;
			m_invokes += 1;
			
			// Iterates a copy because removing disposed clocks changes m_clocks during the loop.
			IInvokedClock[] clocks = m_clocks.ToArray();
			foreach( IInvokedClock clock in clocks )
			{
				if( clock.IsDisposed )
				{
					DestroyInvokedClock( clock );
				}
				else if( clock.IsRunning )
				{
					clock.HandleTick();
				}
			}
		}
	}
	
	/// <summary>
	/// Example: 125.7 gives "02:05", and inputs above 6039 s give "--:--". Near that limit minutes
	/// stop at 99 and seconds take the rest, so 6030 gives "99:90".
	/// </summary>
	public static string FormatTime( float input )
	{
		if( input > 100.65f * 60 )
		{
			return "--:--";
		}
		int minutes = (int)(input / 60);
		minutes = Math.Min( minutes, 99 );
		int seconds = (int)(input - minutes * 60);
		seconds = Math.Min( seconds, 99 );
		if (seconds > 99)
		{
			return "--:--";
		}
		else
		{
			return string.Format("{0:00}:{1:00}", minutes, seconds );
		}
	}

	/// <summary>
	/// Returns only the two-digit minutes part of the same split, capped at 99.
	/// </summary>
	public static string FormatMinutes( float input )
	{
		if( input > 100.65f * 60 )
		{
			return "--";
		}
		int minutes = (int)(input / 60);
		minutes = Math.Min( minutes, 99 );
		int seconds = (int)(input - minutes * 60);
		if (seconds > 99)
		{
			return "--";
		}
		else
		{
			return string.Format("{0:00}", minutes );
		}
	}

	/// <summary>
	/// Returns only the seconds left after whole minutes, so 125.7 gives "05".
	/// </summary>
	public static string FormatSeconds( float input )
	{
		if( input > 100.65f * 60 )
		{
			return "--";
		}
		int minutes = (int)(input / 60);
		minutes = Math.Min( minutes, 99 );
		int seconds = (int)(input - minutes * 60);
		if (seconds > 99)
		{
			return "--";
		}
		else
		{
			seconds = Math.Min( seconds, 99 );
			return string.Format("{0:00}", seconds );
		}
	}
}
