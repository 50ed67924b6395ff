/*
 * Checks the rendering shim's matrix stack, a font line's transform after it moves, and the font
 * renderer's alpha-write setting on its materials, using one font loaded once and private fields
 * read by reflection.
 */
using System.Reflection;
using Matrix4 = Sce.PlayStation.Core.Matrix4;
using UnityShim;
using Xunit;

public class RenderingTests
{
	static readonly Font ms_font;

	static RenderingTests()
	{
		Overture.Load();    // registers the Font XML format, as the game does at startup
		ms_font = Font.Load("/Application/build/fonts/main");
	}

	static T field<T>(object owner, string name)
	{
		// GetField returns null for a name that matches no private instance field, so a wrong name
		// fails here with a NullReferenceException.
		return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
	}

	[Fact]
	public void TheMatrixStackHoldsTenPushes()
	{
		Matrix4 identity = Matrix4.Identity;
		for (int i = 0; i < 10; i++)
			GL.PushMatrix(ref identity);
		Assert.Equal(10, GL.currentIndex);
		// Pops all ten, so the stack depth returns to where the test began.
		for (int i = 0; i < 10; i++)
			GL.PopMatrix();
	}

	[Fact]
	public void AMovedRotatedLineStillTurnsAboutItsPivot()
	{
		var moved = new FontLine("Duo", ms_font, false);
		var placed = new FontLine("Duo", ms_font, false);
		foreach (FontLine line in new[] { moved, placed })
		{
			line.rotationPivot = new Vector2(100, 100);
			line.rotation = 90;
		}
		moved.position = new Vector2(50, 50);
		moved.Render(Color.white, 1);
		// Both lines now share position, pivot and rotation, so equal matrices show the moved
		// line's transform was rebuilt rather than kept from (50, 50).
		moved.position = placed.position = new Vector2(200, 80);
		moved.Render(Color.white, 1);
		placed.Render(Color.white, 1);
		RenderRequest.Flush();
		Assert.Equal(field<Matrix4>(placed, "m_transformMatrix"), field<Matrix4>(moved, "m_transformMatrix"));
	}

	[Fact]
	public void FontBatchesKeepTheAlphaWriteSettingPastTwentyInAFrame()
	{
		FontRenderer fonts = FontRenderer.instance;
		fonts.EndFrame();
		fonts.alphaWrite = false;
		for (int i = 0; i < 25; i++)
		{
			fonts.colour = new Color(i / 25f, 1, 1, 1);
			fonts.RenderText("Duo", ms_font, new Vector2(10, 10));
		}
		fonts.Flush();
		// Set back before the requests are flushed, so the RGB mask asserted below has to come
		// from the value in force at fonts.Flush.
		fonts.alphaWrite = true;
		RenderRequest.Flush();
		fonts.EndFrame();
		Assert.Equal(ColourMask.RGB, field<Material[]>(fonts, "m_instanceMaterials")[0].colourMask);
	}
}
