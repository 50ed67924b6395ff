using System.Reflection;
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
			Assert.Equal("Score 7", field<FontLine>(label, "m_fontLine").text);
			label.rotation = 90;
			Assert.Equal(90f, field<FontLine>(label, "m_fontLine").rotation);
		}
		finally
		{
			label.Deactivate();
			StringManager.instance.UnRegisterHandler("guiScore");
		}
	}
}
