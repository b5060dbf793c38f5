using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using Provider.Util;
using Xunit;

namespace Provider.Tests
{
    /*
     * Tests of XmlHelper, each writing a real file and reading it back.
     */
    public class XmlHelperTests {
	/*
	 * Writes a file with the given body between CreateXml and CloseXml,
	 * then reads it back.
	 */
	private static XmlDocument Write(Action<XmlHelper> body) {
	    // A random name keeps concurrent tests from sharing a file.
	    string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	    XmlHelper xml = new XmlHelper();
	    xml.CreateXml(path);
	    body(xml);
	    xml.CloseXml();
	    XmlDocument doc = new XmlDocument();
	    using (XmlTextReader reader = new XmlTextReader(path)) {
		doc.Load(reader);
	    }
	    // This runs only after the using block has closed the reader, since an open file may not
	    // be deletable.
	    File.Delete(path);
	    return doc;
	}

	/*
	 * A section of two tables: the first with a row of each value type
	 * and a row without ID, the second with one row.
	 */
	private static XmlDocument WriteSample() {
	    return Write(xml => {
		xml.CreateSection("prog");
		xml.CreateTable("t1");
		xml.InsertCols(4);
		xml.CreateRow("r1");
		xml.InsertSTR("s", "abc");
		xml.InsertASC("a", "xyz");
		xml.InsertDEC("d", 42);
		xml.InsertHEX("h", 255);
		xml.CloseRow();
		xml.CreateRow();
		xml.InsertSTR("s", "q");
		xml.CloseRow();
		xml.CloseTable();
		xml.CreateTable("t2");
		xml.CreateRow("r3");
		xml.InsertDEC("d", 7);
		xml.CloseRow();
		xml.CloseTable();
		xml.CloseSection();
	    });
	}

	/*
	 * Texts of the nodes the path selects, in document order.
	 */
	private static IEnumerable<string> Texts(XmlDocument doc, string xpath) {
	    return doc.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText);
	}

	/*
	 * SHA1 over each char's low byte written twice, in upper-case hex.
	 */
	private static string Sha(string value) {
	    byte[] bytes = new byte[value.Length*2];
	    for (int i = 0; i < bytes.Length; i++) {
		// For "ab" the hashed bytes are 61 61 62 62.
		bytes[i] = (byte) (value[i/2] & 0xff);
	    }
	    return Convert.ToHexString(SHA1.HashData(bytes));
	}

	[Fact]
	public void CreateXmlWritesUtf8GatheredData() {
	    XmlDocument doc = Write(xml => { });
	    Assert.Equal("utf-8", ((XmlDeclaration) doc.FirstChild).Encoding);
	    Assert.Equal("GATHERED_DATA", doc.DocumentElement.Name);
	}

	[Fact]
	public void SectionsTablesAndRowsNest() {
	    XmlDocument doc = WriteSample();
	    XmlNode t1 = doc.SelectSingleNode("/GATHERED_DATA/SECTION[@ID='prog']/TABLE[@ID='t1']");
	    Assert.Equal("4", t1["COLS"].InnerText);
	    Assert.Equal(new[] { "r1", "" }, Texts(doc, "//TABLE[@ID='t1']/ROW/@ID"));
	    // ROWS counts each table's rows: two in t1, one in t2.
	    Assert.Equal(new[] { "2", "1" }, Texts(doc, "//TABLE/ROWS"));
	}

	[Fact]
	public void TypedValuesHoldWhatWasInserted() {
	    XmlDocument doc = WriteSample();
	    Assert.Equal(new[] { "abc", "xyz", "42", "FF" },
			 new[] { "STR", "ASC", "DEC", "HEX" }.Select(e =>
			     doc.SelectSingleNode("//ROW[@ID='r1']/" + e).InnerText));
	}

	[Fact]
	public void ChecksumsChainRowsTablesAndSection() {
	    XmlDocument doc = WriteSample();
	    // Row checksums hash the values' text in insert order, and HEX 255 enters as 255, not FF.
	    string r1 = Sha("abcxyz42255"), r2 = Sha("q"), r3 = Sha("7");
	    // A table hashes its rows' checksums joined, and the section hashes its tables' checksums
	    // the same way.
	    string t1 = Sha(r1 + r2), t2 = Sha(r3);
	    Assert.Equal(new[] { r1, r2, r3 }, Texts(doc, "//ROW/CHK"));
	    Assert.Equal(new[] { t1, t2 }, Texts(doc, "//TABLE/CHK"));
	    Assert.Equal(Sha(t1 + t2), doc.SelectSingleNode("//SECTION/CHK").InnerText);
	}

	[Fact]
	public void TextDropsControlCharsAndNullIsEmpty() {
	    XmlDocument doc = Write(xml => {
		xml.CreateRow();
		xml.InsertSTR("s", "a\u0001\tb\r\n<&");
		xml.InsertASC("a", "a\u0001\tb\r\n<&");
		xml.InsertSTR("n", null);
	    });
	    Assert.Equal(new[] { "ab\r\n<&", "ab\r\n<&", "" }, Texts(doc, "//ROW/*"));
	}

	[Fact]
	public void CloseXmlWithoutCreateXmlDoesNothing() {
	    // Passes as long as no exception is thrown.
	    new XmlHelper().CloseXml();
	}
    }
}
