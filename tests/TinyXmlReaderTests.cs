/*
 * Checks TinyXmlReader's tag walk on small inline strings. Each Read steps to the next opening or
 * closing tag, and the overload with a tag name stops on that closing tag.
 */
using Xunit;

public class TinyXmlReaderTests
{
  [Fact]
  public void ReadWalksTagsWithNamesKindAndTrimmedContent()
  {
    TinyXmlReader reader = new TinyXmlReader("<bot><user> user-1 </user><response lang=\"fr\">chien</response></bot>");
    string seen = string.Empty;
    while (reader.Read())
      seen += (reader.isOpeningTag ? "+" : "-") + reader.tagName + (reader.isOpeningTag ? "=" + reader.content : string.Empty) + " ";
    Assert.Equal("+bot= +user=user-1 -user +response=chien -response -bot ", seen);
  }

  [Fact]
  public void ReadEndingTagStopsAtThatClosingTag()
  {
    TinyXmlReader reader = new TinyXmlReader("<list><item>a</item><item>b</item></list><after>x</after>");
    int items = 0;
    while (reader.Read("list"))
      if (reader.tagName == "item" && reader.isOpeningTag) items++;
    Assert.Equal(2, items);
    Assert.Equal("list", reader.tagName);
    // The reader stays on </list>, so the after element is never visited.
    Assert.False(reader.isOpeningTag);
  }
}
