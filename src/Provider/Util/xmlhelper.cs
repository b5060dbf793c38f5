using System.Xml;
using System.Text;
using System.Security.Cryptography;

namespace Provider.Util
{
    /*
     * Class for writing data in XML Format to be processed by Fortify Batch
     * Processor (FBP).
     */
    public class XmlHelper {
	/// <summary>
	/// This single hasher is shared by every XmlHelper instance.
	/// </summary>
	private static SHA1 sha1 = SHA1.Create();
	private XmlWriter writer;
	private StringBuilder secbytes;
	private StringBuilder tabbytes;
	private StringBuilder rowbytes;
	private uint row_count;

	/*
	 * Writes a new line.
	 */
	private void WriteNewLine() {
	    writer.WriteRaw("\r\n");
	}

	/*
	 * Creates a new XML file in the given location. Close with CloseXml().
	 */
	public void CreateXml(string path) {
	    writer = new XmlTextWriter(path, Encoding.UTF8);
	    // The true argument marks the document standalone="yes".
	    writer.WriteStartDocument(true);
	    WriteNewLine();
	    WriteNewLine();
	    writer.WriteStartElement("GATHERED_DATA");
	    WriteNewLine();
	}

	/*
	 * Creates a new section. On this depth level you would put in name
	 * and exe version. Or some other whole program administrative things.
	 * Try to basically group,only allowing parallell data sets to be grouped
	 * under one section.
	 */
	public void CreateSection(string name) {
	    writer.WriteStartElement("SECTION");
	    writer.WriteAttributeString("ID", name);
	    WriteNewLine();
	    secbytes = new StringBuilder();
	}

	/*
	 * Create a table of data. On this depth level you probably want to put
	 * in name of metric table, logical/physical.
	 */
	public void CreateTable(string name) {
	    writer.WriteStartElement("TABLE");
	    writer.WriteAttributeString("ID", name);
	    WriteNewLine();
	    tabbytes = new StringBuilder();
	    // The row count restarts per table, so ROWS counts only this table's CloseRow calls.
	    row_count = 0;
	}

	/*
	 * Insert number of columns in the table.
	 */
	public void InsertCols(int value) {
	    writer.WriteElementString("COLS", value.ToString());
	    WriteNewLine();
	}

	/*
	 * Creates a row with no ID. Data should obey to the given scheme when
	 * parsing XML..
	 */
	public void CreateRow() {
	    CreateRow("");
	}

	/*
	 * Create a row with ID.
	 */
	public void CreateRow(string id) {
	    writer.WriteStartElement("ROW");
	    writer.WriteAttributeString("ID", id);
	    WriteNewLine();
	    rowbytes = new StringBuilder();
	}

	/*
	 * Insert string value with ID.
	 */
	public void InsertSTR(string name,string value) {
	    writer.WriteStartElement("STR");
	    writer.WriteAttributeString("ID", name);
	    writer.WriteString(FilterBadChars(value));
	    writer.WriteEndElement();
	    WriteNewLine();
	    // The unfiltered value feeds the checksum, so it may differ from the text written. A null
	    // value adds nothing, hashing like an empty one.
	    rowbytes.Append(value);
	}

	/*
	 * Insert string+ value with ID.
	 */
	public void InsertASC(string name,string value) {
	    writer.WriteStartElement("ASC");
	    writer.WriteAttributeString("ID", name);
	    writer.WriteString(FilterBadChars(value));
	    writer.WriteEndElement();
	    WriteNewLine();
	    rowbytes.Append(value);
	}

	/*
	 * Insert decimal value with ID.
	 */
	public void InsertDEC(string name,int value) {
	    writer.WriteStartElement("DEC");
	    writer.WriteAttributeString("ID", name);
	    writer.WriteRaw(value.ToString());
	    writer.WriteEndElement();
	    WriteNewLine();
	    rowbytes.Append(value);
	}

	/*
	 * Insert hex value with ID.
	 */
	public void InsertHEX(string name,int value) {
	    writer.WriteStartElement("HEX");
	    writer.WriteAttributeString("ID", name);
	    writer.WriteRaw(value.ToString("X"));
	    writer.WriteEndElement();
	    WriteNewLine();
	    // This appends the decimal form, so 255 is written as FF but hashed as "255".
	    rowbytes.Append(value);
	}

	/*
	 * Close row element and insert row checksum.
	 */
	public void CloseRow() {
	    // The CHK goes inside ROW because it is written before the end element. The row's hex
	    // digest becomes table input, so CreateTable must precede CreateRow.
	    string chksum = InsertChksum(rowbytes.ToString());
	    WriteNewLine();
	    writer.WriteEndElement();
	    WriteNewLine();
	    tabbytes.Append(chksum);
	    row_count++;
	}

	/*
	 * Close table element and insert table checksum. Also saves number of
	 * rows in table.
	 */
	public void CloseTable() {
	    writer.WriteElementString("ROWS", row_count.ToString());
	    WriteNewLine();
	    // The table checksum covers the concatenated row digests. ROWS is written before it.
	    string chksum = InsertChksum(tabbytes.ToString());
	    WriteNewLine();
	    writer.WriteEndElement();
	    WriteNewLine();
	    secbytes.Append(chksum);
	}

	/*
	 * Close section element and add section checksum.
	 */
	public void CloseSection() {
	    // The section digest is written but not chained further.
	    InsertChksum(secbytes.ToString());
	    WriteNewLine();
	    writer.WriteEndElement();
	    WriteNewLine();
	}

	/*
	 * Close gathered data element and complete file.
	 */
	public void CloseXml() {
	    // This lets CloseXml run even if CreateXml never did. WriteEndDocument closes any elements
	    // still open.
	    if (writer != null) {
		writer.WriteEndDocument();
		writer.Close();
	    }
	}

	/*
	 * Extend the bytearray values to be two-byte instead of single byte for XML
	 * chars. Kept to not break checksum check functionality.
	 */
	private static byte[] GetBytes(string input) {
	    // Each char contributes its low byte twice, so anything above 0xFF loses its high byte.
	    // For example, "A" (0x41) hashes as 41 41.
	    byte[] ret = new byte[input.Length*2];
	    int j = 0;

	    for (int i = 0; i<input.Length; i++) {
		ret[j++] = (byte) (input[i] & 0xff);
		ret[j++] = (byte) (input[i] & 0xff);
	    }

	    return ret;
	}

	/*
	 * Calculate sha1 checksum and write to file.
	 */
	private string InsertChksum(string value) {
	    // The digest is 20 bytes, giving 40 uppercase hex chars.
	    byte[] hashValue = sha1.ComputeHash(GetBytes(value));
	    StringBuilder str = new StringBuilder(32);
	    for (int i = 0; i < hashValue.Length; i++) {
		str.Append(hashValue[i].ToString("X2"));
	    }
	    string ret = str.ToString();
	    writer.WriteElementString("CHK", ret);
	    return ret;
	}

	/*
	 * Needed since some filenames contain control characters => XML
	 * chokes.
	 */
	private static string FilterBadChars(string value) {
	    if (value == null) {
		return "";
	    }
	    if (value.Length == 0) {
		return value;
	    }

	    StringBuilder buf = new StringBuilder(value.Length);
	    for (int i = 0; i < value.Length; i++) {
		char c = value[i];
	      // Good chars not filtered.
		if (c >= 0x20 || c == 0xd || c == 0xa)
		    buf.Append(c);
	    }
	    return buf.ToString();
	}
    }
}
