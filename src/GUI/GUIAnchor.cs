/// <summary>
/// Nine anchor points on a three-by-three grid: top, middle, bottom rows; left, centre, right
/// columns.
/// </summary>
public enum GUIAnchor
{
	TOP_LEFT, TOP_CENTRE, TOP_RIGHT,
	MIDDLE_LEFT, MIDDLE_CENTRE, MIDDLE_RIGHT,
	BOTTOM_LEFT, BOTTOM_CENTRE, BOTTOM_RIGHT
}
