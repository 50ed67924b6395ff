/*
 * Wraps the platform TextInputDialog in a GUI component that draws nothing itself. Display opens a
 * new dialog seeded with the current text, and OnUpdate polls its state each frame. Once the
 * dialog reports Finished, OnUpdate stores the result, keeps the edited text only on OK, disposes
 * the dialog and sets finished. Callers read text, canceled and finished after calling Display,
 * and Retire aborts and disposes a dialog that is still open.
 */
using System;
using Sce.PlayStation.Core.Graphics;

using UnityShim;
using System.Xml.Serialization;

using Sce.PlayStation.Core.Environment;

[Serializable]
public class GUIKeyboard : GUIComponent, IGameXml
{
	private const float FONT_HEIGHT_TO_SPACING = 1f;

	public static readonly string[] m_rows = new [] {
		"1234567890_-+!$",
		"QWERTYUIOP[]{}#",
		"ASDFGHJKL;':@",
		"ZXCVBNM ,./<>"
	};

	public IntVector2 size
	{
		get { return m_size;  }
		set { m_size = value; }
	}

	public GenericResourceBinding<FontResource> labelFont
	{
		get { return m_labelFont; }
		set { m_labelFont = value; }
	}

	private GenericResourceBinding<FontResource> m_labelFont = new GenericResourceBinding<FontResource>();

	[XmlIgnore]
	public GenericResourceBinding<FontResource> buttonFont = new GenericResourceBinding<FontResource>();

    [XmlIgnore]
    public GenericResourceBinding<TextureResource> keyActive = new GenericResourceBinding<TextureResource>();

    [XmlIgnore]
    public GenericResourceBinding<TextureResource> keyHighlight = new GenericResourceBinding<TextureResource>();

    private IntVector2 m_size; // size of the keyboard
	private string m_text = String.Empty;
	/// <summary>
	/// Starts at OK, so canceled is false before any dialog has run.
	/// </summary>
	private CommonDialogResult m_result = CommonDialogResult.OK;
    private TextInputDialog m_dialog = null;
    private Boolean m_finished = false;

    //check for cancel status
    public String text { get { return m_text; } }
    public Boolean canceled { get { return m_result == CommonDialogResult.Canceled; } }
    public Boolean finished { get { return m_finished; } }

    protected override void Instantiate()
	{
		base.Instantiate ();
	}

    /// <summary>
    /// Clears a canceled result whenever OnTopMost is called; m_text and finished keep their
    /// values.
    /// </summary>
    public override void OnTopMost()
    {
        base.OnTopMost();

        m_result = CommonDialogResult.OK;
    }

    /// <summary>
    /// Seeding with the last accepted text lets the user edit it again. finished stays false until
    /// OnUpdate sees this dialog reach Finished.
    /// </summary>
    public void Display()
    {
        m_result = CommonDialogResult.OK;
        m_dialog = new TextInputDialog();
        m_dialog.Mode = TextInputMode.Name;
        m_dialog.Text = m_text;
        m_finished = false;
        m_dialog.Open();
    }

    protected override void Retire()
    {
        // The dialog is aborted only if it is still Running, then always disposed. Nulling it
        // makes OnUpdate stop polling.
        if (m_dialog != null)
        {
            if (m_dialog.State == CommonDialogState.Running)
            {
                m_dialog.Abort();
            }
            m_dialog.Dispose();
            m_dialog = null;
        }
        base.Retire();            
    }

	public override void ForEachResourceBinding(Resource.BindingAction action)
	{
		base.ForEachResourceBinding (action);

		action (m_labelFont);
		action (buttonFont);
        action(keyActive);
        action(keyHighlight);
	}

	public override Rect GetRect()
	{
        Vector2 drawPos = GetDrawPosition(size.x, size.y);
        return new Rect(drawPos.x, drawPos.y, size.x, size.y);
    }

    /// <summary>
    /// Nothing is drawn here; all entry happens in the dialog opened by Display.
    /// </summary>
    protected override void DoRender(ref float zValue)
    {
    }

    protected override void OnUpdate()
	{
		base.OnUpdate ();

        if (m_dialog != null)
        {
            if (m_dialog.State != CommonDialogState.None)
            {
                // For example, if the user types and then cancels, text keeps its old value while
                // canceled and finished both become true.
                if (m_dialog.State == CommonDialogState.Finished)
                {
                    m_result = m_dialog.Result;

                    if (m_dialog.Result == CommonDialogResult.OK)
                    {
                        m_text = m_dialog.Text;
                    }
                    m_dialog.Dispose();
                    m_dialog = null;
                    m_finished = true;
                }
            }
        }
	}

	/// <summary>
	/// Only size and labelFont come from XML; the other three bindings are XmlIgnore and not read
	/// here.
	/// </summary>
	public override void ReadXML(GameXmlReader reader)
	{
		base.ReadXML (reader);

		size = reader.ParseIGameXml<IntVector2> ("size");
		labelFont = reader.ParseCustom<GenericResourceBinding<FontResource>>("labelFont");
	}
}
