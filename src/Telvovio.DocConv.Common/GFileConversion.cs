/*
 * Renders a plain text file to PDF with iTextSharp, one Courier paragraph per line, using page
 * size, margins, font and line height from GGDIPrintFormat. Sizes arrive in hundredths of a
 * millimetre and margins in hundredths of an inch, and both are converted to PDF points before the
 * document is opened.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Telvovio.DocConv.Common
{
	/// <summary>
	/// Format tisku textu: velikosti v setinach mm, okraje v setinach palce
	/// </summary>
	public class GGDIPrintFormat
	{
		public enum PrinterOrientation
		{
			Portrait,
			Landscape
		}

		public Point PageSize;
		public Padding Margins;
		public Point CharSize;
		public string FontName;
		public int FontSize;
		public int FontStyle;
		public PrinterOrientation Orientation;

		public static GGDIPrintFormat AdHocFormat(Point pageSize, Padding margins, Point charSize, string fontName, int fontSize, int fontStyle, PrinterOrientation orientation)
		{
			return new GGDIPrintFormat { PageSize = pageSize, Margins = margins, CharSize = charSize, FontName = fontName, FontSize = fontSize, FontStyle = fontStyle, Orientation = orientation };
		}
	}

	/// <summary>
	/// Prevody souboru
	/// </summary>
	public class GFileConversion
	{
		/// <summary>
		/// Radky textoveho souboru pismem Courier na stranky zadane velikosti
		/// </summary>
		public static void WriteTextToPdf(string txt, string pdf, GGDIPrintFormat format)
		{
			// 1 pt = 2540/72 setin mm = 100/72 setin palce
			Func<int, float> body = setinyMm => setinyMm * 72f / 2540f;
			// A page 21000 wide (210 mm) becomes 21000 * 72 / 2540 ≈ 595.3 pt, and a margin of 100
			// (one inch) becomes 72 pt.
			Document doc = new Document(new iTextSharp.text.Rectangle(body(format.PageSize.X), body(format.PageSize.Y)),
				format.Margins.Left * 0.72f, format.Margins.Right * 0.72f, format.Margins.Top * 0.72f, format.Margins.Bottom * 0.72f);
			bool tucne = (format.FontStyle & (int)System.Drawing.FontStyle.Bold) != 0;
			// Only the bold bit of FontStyle is checked. The font uses CP1250 encoding and is not
			// embedded.
			iTextSharp.text.Font pismo = new iTextSharp.text.Font(BaseFont.CreateFont(tucne ? BaseFont.COURIER_BOLD : BaseFont.COURIER, BaseFont.CP1250, false), format.FontSize);

			using (FileStream fs = new FileStream(pdf, FileMode.Create))
			{
				PdfWriter.GetInstance(doc, fs);
				doc.Open();
				// Lines are read with the system default encoding. Empty lines become a single
				// space so every source line yields a paragraph, spaced by the converted
				// CharSize.Y.
				foreach (string radek in File.ReadAllLines(txt, Encoding.Default))
					doc.Add(new Paragraph(body(format.CharSize.Y), radek.Length == 0 ? " " : radek, pismo));
				doc.Close();
			}
		}
	}
}
