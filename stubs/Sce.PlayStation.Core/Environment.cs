// Stand-in for the PlayStation Mobile host runtime: the system part, Sce.PlayStation.Core.Environment
// (SystemEvents, SystemParameters, TextInputDialog), written from the game's callers.
//
// The user and the system are the standard input, one command a line. A background thread reads
// the lines into a queue; each SystemEvents.CheckEvents() call is one frame and applies the next
// command (one a frame):
//   touch X Y        one finger down at, or moved to, pixel X,Y of the 960x544 screen (top left)
//   release          the finger is lifted
//   press NAME…      GamePadButtons held down from now, e.g. `press Cross Up`
//   unpress NAME…    GamePadButtons let go
//   wait N           the next N frames take no command
//   text WORDS…      the answer to the open (or else the next opened) TextInputDialog: OK, WORDS
//   cancel           the same, Canceled
//   quit             the system closes the app
// The end of the input, once every command is applied, is a quit too. The system closes the app as
// PSM does, by aborting the main thread in CheckEvents (AppMain catches ThreadAbortException,
// resets the abort and runs Term). Blank lines and '#' lines are skipped; unknown or malformed
// commands are reported on standard error and skipped.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using Sce.PlayStation.Core.Input;

namespace Sce.PlayStation.Core.Environment
{
	public static class SystemParameters
	{
		public static string Language { get { return CultureInfo.CurrentCulture.Name; } }
	}

	public static class SystemEvents
	{
		static readonly ConcurrentQueue<string> s_lines = new ConcurrentQueue<string>();
		static volatile bool s_inputEnded;
		static Thread s_reader;
		static int s_waitFrames;
		static bool s_quit;

		/// <summary>One frame of the system: applies the next standard-input command.</summary>
		public static void CheckEvents()
		{
			if (s_reader == null)
			{
				s_reader = new Thread(read_input) { IsBackground = true, Name = "stdin commands" };
				s_reader.Start();
			}
			GamePad.BeginFrame();
			TextInputDialog.Deliver();
			if (s_quit) quit();
			if (s_waitFrames > 0) { --s_waitFrames; return; }
			while (true)
			{
				bool ended = s_inputEnded;
				string line;
				if (!s_lines.TryDequeue(out line))
				{
					if (ended) quit();
					return;
				}
				if (apply(line)) return;
			}
		}

		static void read_input()
		{
			try
			{
				string line;
				while ((line = Console.In.ReadLine()) != null) s_lines.Enqueue(line);
			}
			catch (ThreadAbortException) { }    // the runtime ends background threads at exit
			catch (Exception e) { Console.Error.WriteLine("stdin: " + e.Message); }
			finally { s_inputEnded = true; }
		}

		static void quit()
		{
			s_quit = true;
			Thread.CurrentThread.Abort();
		}

		/// <summary>Applies one line; false if it was no command (skipped).</summary>
		static bool apply(string line)
		{
			line = line.Trim();
			if (line.Length == 0 || line[0] == '#') return false;
			string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			float x, y;
			int n;
			GamePadButtons buttons;
			switch (w[0])
			{
				case "touch":
					if (w.Length != 3 || !number(w[1], out x) || !number(w[2], out y)) break;
					Touch.Down(x, y);
					return true;
				case "release":
					if (w.Length != 1) break;
					Touch.Up();
					return true;
				case "press":
				case "unpress":
					if (!parse_buttons(w, out buttons)) break;
					if (w[0] == "press") GamePad.Press(buttons); else GamePad.Unpress(buttons);
					return true;
				case "wait":
					if (w.Length != 2 || !int.TryParse(w[1], NumberStyles.None, CultureInfo.InvariantCulture, out n)) break;
					s_waitFrames = n;
					return true;
				case "text":
					TextInputDialog.Answer(line.Substring(4).Trim());
					return true;
				case "cancel":
					if (w.Length != 1) break;
					TextInputDialog.Answer(null);
					return true;
				case "quit":
					if (w.Length != 1) break;
					quit();
					return true;
				default:
					Console.Error.WriteLine("stdin: unknown command: " + line);
					return false;
			}
			Console.Error.WriteLine("stdin: malformed command: " + line);
			return false;
		}

		static bool number(string s, out float value)
		{
			return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
		}

		static bool parse_buttons(string[] w, out GamePadButtons buttons)
		{
			buttons = 0;
			string[] names = Enum.GetNames(typeof(GamePadButtons));
			for (int i = 1; i < w.Length; ++i)
			{
				if (Array.IndexOf(names, w[i]) < 0) return false;
				buttons |= (GamePadButtons)Enum.Parse(typeof(GamePadButtons), w[i]);
			}
			return w.Length > 1;
		}
	}

	public enum TextInputMode { Normal, Name }
	public enum CommonDialogState { None, Running, Finished }
	public enum CommonDialogResult { OK, Canceled }

	/// <summary>The on-screen keyboard; answered by the `text` and `cancel` commands.</summary>
	public class TextInputDialog : IDisposable
	{
		static TextInputDialog s_open;
		static bool s_answered;
		static string s_answer;     // null: canceled

		public TextInputMode Mode { get; set; }
		public string Text { get; set; }
		public CommonDialogState State { get; private set; }
		public CommonDialogResult Result { get; private set; }

		public void Open()
		{
			State = CommonDialogState.Running;
			s_open = this;
		}

		public void Abort()
		{
			if (State != CommonDialogState.Running) return;
			State = CommonDialogState.Finished;
			Result = CommonDialogResult.Canceled;
		}

		public void Dispose()
		{
			if (s_open == this) s_open = null;
		}

		internal static void Answer(string text)
		{
			s_answered = true;
			s_answer = text;
			Deliver();
		}

		/// <summary>Gives a waiting answer to the open dialog, if one is running.</summary>
		internal static void Deliver()
		{
			if (!s_answered || s_open == null || s_open.State != CommonDialogState.Running) return;
			s_open.State = CommonDialogState.Finished;
			s_open.Result = s_answer == null ? CommonDialogResult.Canceled : CommonDialogResult.OK;
			if (s_answer != null) s_open.Text = s_answer;
			s_open = null;
			s_answered = false;
		}
	}
}
