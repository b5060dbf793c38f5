using System;
using Provider.Util;

namespace Example
{
    /*
     * Example caller of XmlHelper: writes one gathered-data file.
     */
    public class Program {
	/*
	 * Writes to the path given as first argument, or gathered.xml.
	 */
	public static void Main(string[] args) {
	    string path = args.Length > 0 ? args[0] : "gathered.xml";
	    XmlHelper xml = new XmlHelper();

	    xml.CreateXml(path);
	    xml.CreateSection("Example");
	    xml.CreateTable("Files");
	    xml.InsertCols(2);
	    xml.CreateRow("1");
	    xml.InsertSTR("name", "example.exe");
	    xml.InsertDEC("size", 1024);
	    xml.CloseRow();
	    // Without an ID the row's ID attribute is written empty.
	    xml.CreateRow();
	    xml.InsertASC("name", "readme.txt");
	    // Stored as hex text, here 200, while the row checksum still takes the decimal 512.
	    xml.InsertHEX("size", 512);
	    xml.CloseRow();
	    xml.CloseTable();
	    xml.CloseSection();
	    xml.CloseXml();
	    Console.WriteLine(path);
	}
    }
}
