/// <summary>
/// A component alignment, left, centre, right.
/// </summary>
public enum GUIAlign
{
    /// <summary>
    /// Horizontal alignment, used for text lines in GUITextBox.
    /// </summary>
    LEFT, CENTRE, RIGHT
}
