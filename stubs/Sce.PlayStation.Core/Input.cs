// Stand-in for the PlayStation Mobile host runtime: the Sce.PlayStation.Core.Input part (Touch,
// GamePad), written from the game's callers. The state is driven by the standard-input commands
// that SystemEvents.CheckEvents applies (see Environment.cs): `touch X Y`, `release`,
// `press NAME…`, `unpress NAME…`.
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core.Graphics;

namespace Sce.PlayStation.Core.Input
{
	[Flags]
	public enum GamePadButtons
	{
		Left = 1 << 0, Up = 1 << 1, Right = 1 << 2, Down = 1 << 3,
		Square = 1 << 4, Triangle = 1 << 5, Circle = 1 << 6, Cross = 1 << 7,
		Start = 1 << 8, Select = 1 << 9, L = 1 << 10, R = 1 << 11,
	}

	public struct GamePadData
	{
		public GamePadButtons Buttons, ButtonsDown, ButtonsUp;
	}

	public static class GamePad
	{
		static GamePadData s_data;

		public static GamePadData GetData(int deviceIndex) { return s_data; }

		/// <summary>A new frame: the edges of the last one are over.</summary>
		internal static void BeginFrame() { s_data.ButtonsDown = s_data.ButtonsUp = 0; }

		internal static void Press(GamePadButtons buttons)
		{
			s_data.ButtonsDown |= buttons & ~s_data.Buttons;
			s_data.Buttons |= buttons;
		}

		internal static void Unpress(GamePadButtons buttons)
		{
			s_data.ButtonsUp |= buttons & s_data.Buttons;
			s_data.Buttons &= ~buttons;
		}
	}

	/// <summary>One finger; X and Y run from -0.5 to 0.5 across the screen, origin top left.</summary>
	public struct TouchData
	{
		public float X, Y;
	}

	public static class Touch
	{
		static bool s_down;
		static TouchData s_finger;

		public static List<TouchData> GetData(int deviceIndex)
		{
			List<TouchData> list = new List<TouchData>(1);
			if (s_down) list.Add(s_finger);
			return list;
		}

		/// <summary>The finger goes down at, or moves to, pixel (x, y) of the screen, origin top left.</summary>
		internal static void Down(float x, float y)
		{
			s_finger.X = x / GraphicsContext.ScreenWidth - 0.5f;
			s_finger.Y = y / GraphicsContext.ScreenHeight - 0.5f;
			s_down = true;
		}

		internal static void Up() { s_down = false; }
	}
}
