#region Using Statements
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using System.Diagnostics;
#endregion

namespace UnityShim {

/// <summary>
/// Debugging class
/// </summary>
public class Debug {
	#region Static Fields
	private const int MAX_DEBUG_VERTS_PER_FRAME = 100;
	private static Material m_defaultMaterial;
	private static Sce.PlayStation.Core.Graphics.VertexBuffer m_vBuffer;
	#endregion
	#region Public Interface
	/// <summary>
	/// Terminates this instance.
	/// </summary>
	public static void Term ()
	{
		// Fields are nulled afterwards, so a repeated Term skips both releases.
		if ( m_defaultMaterial != null )
		{
			m_defaultMaterial.Term ();
		}
		if ( m_vBuffer != null )
		{
			m_vBuffer.Dispose ();
		}

		m_defaultMaterial = null;
		m_vBuffer = null;
	}
	
	/// <summary>
	/// Logs an error message
	/// </summary>
	/// <param name='errString'>
	/// The given error
	/// </param>
	public static void LogError (string errString)
	{
		// errString goes nowhere; the only effect is a break when a debugger is attached,
		// otherwise the call returns.
		if (System.Diagnostics.Debugger.IsAttached) {
			System.Diagnostics.Debugger.Break ();
		}
	}
	
	/// <summary>
	/// Logs a warning message
	/// </summary>
	/// <param name='errString'>
	/// The given error
	/// </param>
	public static void LogWarning (string errString)
	{
	}
    
	/// <summary>
	/// Logs a general notification
	/// </summary>
	/// <param name='errString'>
	/// The given log.
	/// </param>
  	public static void Log (string errString)
    {
    }
    
    /// <summary>
    /// Logs a debug message
    /// </summary>
    /// <param name='errString'>
    /// The debug message.
    /// </param>
    public static void LogAlways (string errString)
    {
        // The only method here that outputs its text. Handlers receive a null sender, and the
        // check avoids raising the event with no subscribers.
        Console.WriteLine(errString);
        if (LogHandler != null)
          LogHandler(null, new DebugLogEventArgs(errString));
    }
 
	/// <summary>
	/// Draws a debug line
	/// </summary>
	/// <param name='x1'>
	/// Point 1.
	/// </param>
	/// <param name='y1'>
	/// Y1.
	/// </param>
	/// <param name='x2'>
	/// Point 2
	/// </param>
	/// <param name='y2'>
	/// Y2.
	/// </param>
	public static void DrawLine (float x1, float y1, float x2, float y2)
	{
	
	}

	/// <summary>
	/// Stops rendering debug lines
	/// </summary>
	public static void EndFrame ()
	{
        
	}

	/// <summary>
	/// Used to implement the DebugLogEvent
	/// </summary>
	public class DebugLogEventArgs : EventArgs
	{
		/// <summary>
		/// The message
		/// </summary>
		public string message;
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name='message'>
		/// A debug message <see cref="System.String"/>.
		/// </param>
		public DebugLogEventArgs(string message)
		{
			this.message = message;
		}
	}
  
	
	/// <summary>
	/// Fires when LogAlways is called
	/// </summary>
    public static event EventHandler<DebugLogEventArgs> LogHandler;
	#endregion

	/// <summary>
	/// Check the debug render members.
	/// </summary>
	private static void check_debug_render_members()
	{

	}
}

}
