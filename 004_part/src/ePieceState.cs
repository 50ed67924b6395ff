using System;
using UnityEngine;

/// <summary>
/// Flags can be combined, for example SELECTED | MUTED = 6; NORMAL means no flag is set.
/// </summary>
[Flags]
public enum ePieceState
{
	NORMAL = 0,
	INCORRECT = 1,
	SELECTED = 2,
	MUTED = 4
}
