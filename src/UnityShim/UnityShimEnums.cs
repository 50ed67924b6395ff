using System;

namespace UnityShim
{
	public enum CameraClearFlags
	{
		Nothing = 0,
	}

	public enum CharacterSet
	{
		UNICODE = 0,
		ASCII_UPPER = 1,
		ASCII_lower = 2,
		ASCII_all = 3,
		DIGITS = 4,
	}

	/// <summary>
	/// Single channel bits combine; RGB is 1|2|4 = 7 and RGBA adds 8 for 15.
	/// </summary>
	[Flags]
	public enum ColourMask
	{
		NONE = 0,
		RED = 1,
		GREEN = 2,
		BLUE = 4,
		ALPHA = 8,
		RGB = 7,
		RGBA = 15,
		ALL = RGBA,
		All = RGBA,
	}

	public enum EventType
	{
		None = 0,
		Layout = 1,
		Repaint = 2,
	}

	public enum HideFlags
	{
		HideAndDontSave = 0,
		DontSave = 1,
	}

	/// <summary>
	/// Each key is a separate bit so several pressed keys can be held in one value.
	/// </summary>
	[Flags]
	public enum KeyCode
	{
		/// <summary>
		/// NOT_ACTIVE takes bit 1, so only None is zero.
		/// </summary>
		None = 0,
		NOT_ACTIVE = 1,
		Accept = 2,
		Cross = 4,
		Back = 8,
		Circle = 16,
		Square = 32,
		Triangle = 64,
		LEFT = 128,
		RIGHT = 256,
		UP = 512,
		DOWN = 1024,
		L1 = 2048,
		R1 = 4096,
		START = 8192,
		SELECT = 16384,
		// Keyboard keys, which the pad never sets.
		Alt = 32768,
		Shift = 65536,
		SmallS = 131072,
		CapitalS = 262144,
		// Unity's names used by the game's parts, joined to the pad's keys.
		Return = Accept,
		Escape = Back,
		Backspace = Back,
		UpArrow = UP,
		Up = UP,
		DownArrow = DOWN,
		Down = DOWN,
		LeftArrow = LEFT,
		Left = LEFT,
		RightArrow = RIGHT,
		Right = RIGHT,
		Start = START,
		Select = SELECT,
		JoystickButton0 = Cross,
		R = R1,
	}

	public enum RenderTextureFormat
	{
		ARGB32 = 0,
		Depth = 1,
		ARGBHalf = 2,
	}

	public enum RuntimePlatform
	{
		OSXPlayer = 0,
		OSXEditor = 1,
		WindowsPlayer = 2,
		WindowsEditor = 3,
		ToolChain = 4,
		ZEmulator = 5,
		ZDevice = 6,
		PSS = 7,
		Blank = 8,
		// Unity's names used by the game's parts: the simulator both plays through the "zim"
		// sound engine (PS3) and loads resources as the PSM target (PSP2).
		PS3 = ZEmulator,
		PSP2 = ZEmulator,
		WindowsWebPlayer = 9,
		OSXWebPlayer = 10,
	}

	public enum TextAnchor
	{
		TopLeft = 0,
		TopCenter = 1,
		TopRight = 2,
		MiddleLeft = 3,
		MiddleCenter = 4,
		MiddleRight = 5,
		BottomLeft = 6,
		BottomCenter = 7,
		BottomRight = 8,
	}
}
