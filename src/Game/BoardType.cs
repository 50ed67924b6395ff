/*
 * Lists three board kinds, numbered 0 to 2 in declaration order.
 */
using UnityEngine;

public enum BoardType
{
	LEVEL_SELECT,
	GAMEPLAY,
	REMIX
}
