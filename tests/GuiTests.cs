/*
 * Tests drive a GUILabel and a GUITextBox with the shipped main font, which Overture.Load makes
 * available. Private fields are read through reflection to check what reaches their font lines.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using UnityShim;
using Xunit;

public class GuiTests
{
	/// <summary>The shipped font, as a screen's label binds it.</summary>
	static GenericResourceBinding<FontResource> main_font()
	{
		Overture.Load();
		return new GenericResourceBinding<FontResource> { resource = new FontResource("main") { outputFolder = "fonts" } };
	}

	/// <summary>
	/// This reads a private instance field by name and casts it to T; a wrong name makes GetField
	/// return null, and the call then throws.
	/// </summary>
	static T field<T>(object component, string name)
	{
		return (T)component.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(component);
	}

	[Fact]
	public void ALabelsTextAndRotationSetOnScreenReachItsLine()
	{
		StringManager.instance.RegisterHandler("guiScore", () => "7");
		var label = new GUILabel { name = "score", labelText = "PLAY", font = main_font() };
		label.Activate();
		try
		{
			// Plain text becomes tagged text: the tag is replaced when the label is drawn.
			label.labelText = "Score <guiScore>";
			label.LabelRender(Color.white, 0);
			RenderRequest.Flush();    // draws what the label queued, as the frame does, while its font is still bound
			Assert.Equal("Score 7", field<FontLine>(label, "m_fontLine").text);
			// A rotation set after activation is passed on to the label's existing line.
			label.rotation = 90;
			Assert.Equal(90f, field<FontLine>(label, "m_fontLine").rotation);
		}
		finally
		{
			label.Deactivate();
			// StringManager is shared, so the handler is removed for the tests that follow.
			StringManager.instance.UnRegisterHandler("guiScore");
		}
	}

	[Fact]
	public void ATextBoxReadsItsVerticalAlignmentAndReleasesTheLinesOfTextItReplaces()
	{
		GenericResourceBinding<FontResource> font = main_font();
		// The XML leaves the font empty; a font binding is assigned afterwards, before Activate
		// builds any lines.
		var box = GameXmlReader.DeSerialize<GUITextBox>(XmlReader.Create(new StringReader("<GUITextBox><name>box</name>" +
			"<position><x>640</x><y>360</y></position><anchor>MIDDLE_CENTRE</anchor><frozen>false</frozen><text>empty</text>" +
			"<font></font><windowSize><x>600</x><y>120</y></windowSize><scrollSpeed>0</scrollSpeed>" +
			"<colour><red>1</red><green>1</green><blue>1</blue><alpha>1</alpha></colour><align>CENTRE</align><valign>BOTTOM</valign></GUITextBox>")));
		Assert.Equal(GUITextBox.VAlign.BOTTOM, box.valign);

		box.font = font;
		box.Activate();
		try
		{
			box.displayText = "Your save was damaged";
			// This keeps the list of lines made for the first text, so the assert below can check
			// that those lines had their materials released when the text changed.
			var replaced = field<List<FontLine>>(box, "m_lines");
			box.displayText = "and has been reset.";
			Assert.All(replaced, line => Assert.Null(line.material));
		}
		finally
		{
			box.Deactivate();
		}
	}
}
