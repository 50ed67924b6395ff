/*
 * Checks how resource XML types read and write empty or missing values, and how LocalisedString
 * equality treats null and disposed instances.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

public class ResourceTests
{
	[Fact]
	public void AnEmptyTextOrBindingElementIsReadPastToTheNextElement()
	{
		var reader = XmlReader.Create(new StringReader("<label><labelText /><font /><colour>red</colour></label>"));
		reader.ReadStartElement("label");
		var text = new LocalisedString();
		// Each ReadXml must consume its own empty element and leave the reader on the next
		// sibling, which the final assertion reads as <colour>.
		text.ReadXml(reader);
		var font = new GenericResourceBinding<FontResource>();
		((IXmlSerializable)font).ReadXml(reader);
		Assert.Equal("", text.english);
		Assert.Null(font.resource);
		Assert.Equal("red", reader.ReadElementString("colour"));
	}

	[Fact]
	public void ABindingWithNoResourceIsWrittenAndReadBackUnbound()
	{
		var serializer = new XmlSerializer(typeof(GenericResourceBinding<WavResource>));
		var writer = new StringWriter();
		serializer.Serialize(writer, new GenericResourceBinding<WavResource>());
		var read = (GenericResourceBinding<WavResource>)serializer.Deserialize(new StringReader(writer.ToString()));
		Assert.Null(read.resource);
	}

	[Fact]
	public void ANullOrDisposedLocalisedStringEqualsNoOtherText()
	{
		LocalisedString none = null;
		Assert.False(none == "Play");
		var disposed = new LocalisedString("Play");
		disposed.Dispose();
		// After disposal the string equals neither a plain string nor another LocalisedString with
		// the same text.
		Assert.False(disposed == "Play");
		Assert.False(disposed == new LocalisedString("Play"));
		Assert.True(new LocalisedString("Play") == "Play");
	}
}
