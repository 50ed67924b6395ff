/*
 * Checks UnityShim pieces: Config defaults and the recorded platform, GameXmlReader's element
 * order, empty values, file handling, aliases and generated readers, material sharing in
 * MaterialLibrary, and how SerializableDictionary handles empty content. The small IGameXml
 * classes at the end supply the types GameXmlReader builds, and each ReadXML reads its elements in
 * the order the XML must list them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using UnityShim;
using Xunit;

public class UnityShimTests
{
	[Fact]
	public void ConfigReadsTheAppsFileAndRecordsDefaultsForMissingKeys()
	{
		// splashTime comes back as 3, not the default 10, so the value is read from the
		// application's config file.
		Assert.Equal(3f, Config.instance.GetFloat("splashTime", 10f));
		Assert.Equal("", Config.instance.GetString("noSuchKey", ""));
		// Asking for a missing key records its default, so the key exists afterwards.
		Assert.True(Config.instance.HasValue("noSuchKey"));
		// No platform is configured, so the simulator's platform is the default and is recorded.
		Assert.Equal(RuntimePlatform.ZEmulator, Application.platform);
		Assert.True(Config.instance.HasValue("platform"));
	}

	[Fact]
	public void GameXmlReaderReadsElementsInOrderAndRejectsOthers()
	{
		Vector2 v = GameXmlReader.DeSerialize<Vector2>(XmlReader.Create(new StringReader("<Vector2><x>1.5</x><y>-2</y></Vector2>")));
		Assert.Equal(1.5f, v.x);
		Assert.Equal(-2f, v.y);
		// Swapping y and x throws, since the reader expects elements in the order ReadXML asks for
		// them.
		Assert.Throws<XmlException>(() => GameXmlReader.DeSerialize<Vector2>(XmlReader.Create(new StringReader("<Vector2><y>1</y><x>2</x></Vector2>"))));
	}

	// Materials, the XML dictionary and GameXmlReader's files, aliases and generated readers.

	[Fact]
	public void AnUntexturedMaterialIsSharedWhetherItsTexturesAreEmptyOrNull()
	{
		Material first = MaterialLibrary.Instance.GetMaterial(MaterialName.ConstantColour);
		Assert.Same(first, MaterialLibrary.Instance.GetMaterial(MaterialName.ConstantColour, (Texture[])null));
		// Released once per get, with the null form and the default form naming the same material.
		MaterialLibrary.Instance.ReleaseMaterial(MaterialName.ConstantColour, (Texture[])null);
		MaterialLibrary.Instance.ReleaseMaterial(MaterialName.ConstantColour);
	}

	[Fact]
	public void AnEmptyDictionaryAfterWhitespaceLeavesTheFollowingElementUnread()
	{
		Overture.Load();   // the char and GlyphMetric serializers
		XmlReader reader = XmlReader.Create(new StringReader("<font>\n\t<glyphs/>\n\t<size>1</size>\n</font>"));
		reader.Read();
		reader.Read();     // the whitespace before <glyphs/>
		var glyphs = new SerializableDictionary<char, GlyphMetric>();
		// ReadXml starts on whitespace, not on <glyphs/>, and must skip it, read the empty element
		// and stop before <size>.
		glyphs.ReadXml(reader);
		Assert.Empty(glyphs);
		reader.MoveToContent();
		Assert.Equal("size", reader.Name);
	}

	[Fact]
	public void GameXmlReaderReadsAnIndentedSelfClosingValueAsEmpty()
	{
		XmlNote note = GameXmlReader.DeSerialize<XmlNote>(XmlReader.Create(new StringReader("<XmlNote>\n\t<text/>\n\t<count>3</count>\n</XmlNote>")));
		Assert.Equal("", note.text);
		Assert.Equal(3, note.count);
	}

	[Fact]
	public void AFileReadByGameXmlReaderCanBeWrittenAgain()
	{
		string file = Path.Combine(Path.GetTempPath(), "note.xml");
		File.WriteAllText(file, "<XmlNote><text>a</text><count>1</count></XmlNote>");
		Assert.Equal("a", GameXmlReader.DeSerialize<XmlNote>(file).text);
		// This rewrite needs DeSerialize to have closed the file it read.
		File.WriteAllText(file, "<XmlNote><text>b</text><count>2</count></XmlNote>");
		File.Delete(file);
	}

	[Fact]
	public void GameXmlReaderBuildsADerivedTypeNamedByItsAlias()
	{
		GameXmlReader.RegisterDerrivedType(typeof(XmlSquare));
		// The xsi:type below uses the alias, so the reader must map Square back to XmlSquare.
		GameXmlReader.RegisterClassAlias("XmlSquare", "Square");
		XmlShape shape = GameXmlReader.DeSerialize<XmlShape>(XmlReader.Create(new StringReader(
			"<XmlShape xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"Square\"><side>2</side></XmlShape>")));
		Assert.Equal(2, Assert.IsType<XmlSquare>(shape).side);
	}

	[Fact]
	public void GenerateReadersDeclaresAGenericGameTypeWithItsConstraint()
	{
		// Readers are made only for types from an assembly whose path names the game.
		string folder = Path.Combine(Path.GetTempPath(), "beatslider");
		Directory.CreateDirectory(folder);
		string copy = Path.Combine(folder, "Game.dll");
		File.Copy(typeof(XmlBox<>).Assembly.Location, copy, true);
		// The type is loaded from the copy, so its assembly path contains the beatslider folder.
		Type box = Assembly.LoadFile(copy).GetType("XmlBox`1").MakeGenericType(typeof(int));
		GameXmlReader.GenerateReaders(new[] { box }, folder);
		string reader = File.ReadAllText(Directory.GetFiles(folder, "*XmlBox*.reader.cs")[0]);
		Assert.Contains("public partial class XmlBox<T1> :", reader);
		// The generated class keeps the new() constraint of XmlBox, with its type parameter
		// renamed T1.
		Assert.Contains("where T1 : new()", reader);
		Directory.Delete(folder, true);
	}
}

public class XmlNote : IGameXml
{
	public string text;
	public int count;

	public void ReadXML(GameXmlReader reader)
	{
		// Reads text before count, matching the element order in the tests' XML.
		text = reader.ParseString("text");
		count = reader.ParseInt32("count");
	}
}

public class XmlShape : IGameXml
{
	public virtual void ReadXML(GameXmlReader reader) { }
}

public class XmlSquare : XmlShape
{
	public int side;

	public override void ReadXML(GameXmlReader reader)
	{
		side = reader.ParseInt32("side");
	}
}

public class XmlBox<T> : IGameXml where T : new()
{
	public T item { get; set; }

	public void ReadXML(GameXmlReader reader) { }
}
