/*
 * Builds transaction protocols for a document registry and files them as the system's own
 * document. Each report generator reads rows through GTransakcniProtokol and lays them out as
 * fixed-width text. The column count comes from the font and orientation that SetPdfFormat sets.
 * The text is then converted to PDF, and a '||'-separated .dat file can be written alongside it.
 * GenerujTP signs each generated PDF, collects it in m_FilesToAdd and wraps them all in an
 * enclosing protocol that lists every file's SHA-256 hash. GenerujTransakcniProtokol then takes a
 * new PID, attaches the files and records the protocol in one transaction that is rolled back on
 * failure. Other methods write the event log as XML in the trp and ess namespaces, and the _Xml
 * entry point files those XML parts in place of the PDFs.
 */
using Telvovio.Report.Interface;
using Telvovio.General.ApplicationServer;
using Telvovio.General.ApplicationInterface;
using Telvovio.General;
using Telvovio.Gin.Interface;
using Telvovio.Gin.Server;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Telvovio.Ppo.Interface;
using Telvovio.Security.Service;
using Telvovio.Services.EventProcessorInterface;
using Telvovio.Ssl.Interface;
using Telvovio.Ssl.Server;
using Telvovio.Support.Sign;
using Telvovio.Wfl.Interface;
using Telvovio.Wfl.Server;
using Telvovio.DocConv.Common;
using Microsoft.Security.Application;

namespace Telvovio.Ppo.Server
{
	/// <summary>
	/// Holds per-instance layout and file state. SetPdfFormat changes the page format and the
	/// column count that every text writer reads, and m_FilesToAdd is filled by the generators and
	/// read by the filing steps. Two protocols run on one instance at the same time would therefore
	/// overwrite each other's layout and file list.
	/// </summary>
	public class GTPGenerator : GAppLogic, IGTPGenerator
	{
		/// <summary>
		/// Point size that GetCharSize uses to choose the column count. Only 7 to 12 have an entry,
		/// so any other size leaves m_CharsOnWidth at its previous value.
		/// </summary>
		private int m_FontSize = 10;
		/// <summary>
		/// Characters per text line, read by every separator, truncation and wrap. The value 90
		/// only lasts until SetPdfFormat first runs, and each generator calls it before writing
		/// anything.
		/// </summary>
		private int m_CharsOnWidth = 90;
		/// <summary>
		/// Progress log for filing, signing and the certificate lookup.
		/// </summary>
		private GWflLog m_Log = new GWflLog();
		/// <summary>
		/// Generated protocol files, keyed by path with the title as value. GenerujTP or
		/// GenerujTransakcniProtokol_Xml fills it, and the enclosing protocol and the attachment
		/// step read it. Dictionary.Add throws on a repeated path, which the GUID-based file names
		/// avoid.
		/// </summary>
		private Dictionary<string, string> m_FilesToAdd = new Dictionary<string, string>(); //KEY-filepath; VALUE-title/popis
		/// <summary>
		/// Prefixes used by the hand-built XML writers. They must match the xmlns:trp and xmlns:ess
		/// declarations written on the root tag.
		/// </summary>
		private string m_TrpPrefix = "trp";
		private string m_EssPrefix = "ess";
		
		/// <summary>
		/// Orientation value from the last SetPdfFormat call, compared with
		/// PrinterOrientation.Portrait in GetCharSize and SetPdfFormat.
		/// </summary>
		private int m_PageOrientation;
		/// <summary>
		/// Format that ConvertTxtToPDF renders with; each SetPdfFormat call rebuilds it.
		/// </summary>
		private GGDIPrintFormat m_TxtPdfPrintFormat;

		/// <summary>
		/// When true, every report generator writes its .dat file even if the caller did not ask
		/// for one.
		/// </summary>
		private bool m_AlwaysDataFile = false;
		public bool AlwaysDataFile
		{
			get { return m_AlwaysDataFile; }
			set { m_AlwaysDataFile = value; }
		}

		//sirky sloupcu v protokolech
		private const int m_TpOdesTypSize = 10;
		/// <summary>
		/// Widths for the outgoing-document table. Together with the type column they sum to
		/// 10+8+8+14+46+66+33 = 185 characters, which fits the 195 columns of the landscape 7-point
		/// layout that GenerujTpOdeslani sets.
		/// </summary>
		private const int m_TpOdesPorCisSize = 8;
		private const int m_TpOdesVerzeSize = 8;
		private const int m_TpOdesIxbSize = 14;
		private const int m_TpOdesSouborSize = 46;
		private const int m_TpOdesHashSize = 66;
		private const int m_TpOdesAlgSize = 33;

		/// <summary>
		/// Widths for the incoming-document table. They sum to 10+5+20+14+46+66+33 = 194
		/// characters, one short of the 195 landscape 7-point columns, so a full row is never cut.
		/// </summary>
		private const int m_TpPrijTypSize = 10;
		private const int m_TpPrijPorCisSize = 5;
		private const int m_TpPrijDatumSize = 20;
		private const int m_TpPrijIxbSize = 14;
		private const int m_TpPrijSouborSize = 46;
		private const int m_TpPrijHashSize = 66;
		private const int m_TpPrijAlgSize = 33;

		/// <summary>
		/// Renders the text file with m_TxtPdfPrintFormat. SetPdfFormat must therefore run before
		/// the text is written, so the line widths and the PDF font agree. Any conversion failure
		/// is rethrown as a GException that carries the original exception.
		/// </summary>
		private void ConvertTxtToPDF(string fileTxtIn, string filePdfOut)
		{
			try
			{
				GFileConversion.WriteTextToPdf(fileTxtIn, filePdfOut, m_TxtPdfPrintFormat);
			}
			catch (Exception e)
			{
				throw new GException(29500001, 29550001, e);
			}
		}

		/// <summary>
		/// Writes the header block between two '=' rules: ob_jmeno, ulice, psc with obec, then ico
		/// and dic. The values come from the ESU detail of the session's IxsIsu.
		/// </summary>
		private void CreateHeader(StreamWriter sw)
		{
			// Only the first returned row is used, and the method relies on GetEsuDetail returning
			// at least one row.
			GPpoDataSet.GPpoEsuDetailRow row = new GTransakcniProtokol().GetEsuDetail(SessionInfo.IxsIsu, false)[0];

			sw.WriteLine(new string('=', m_CharsOnWidth));
			sw.WriteLine("");

			sw.WriteLine(row.ob_jmeno.BaseValueTrimmed);
			sw.WriteLine(row.ulice.BaseValueTrimmed);
			sw.WriteLine(row.psc.BaseValueTrimmed + "  " + row.obec.BaseValueTrimmed);
			sw.WriteLine("");
			sw.WriteLine("IČO: " + row.ico.BaseValueTrimmed);
			sw.WriteLine("DIČ: " + row.dic.BaseValueTrimmed);
			sw.WriteLine("");

			sw.WriteLine(new string('=', m_CharsOnWidth));
		}
		/// <summary>
		/// Closes every text protocol with a rule, the generation time, the session's NazevRf and
		/// the application revision. The time is local server time from DateTime.Now, not database
		/// time.
		/// </summary>
		private void CreateFooter(StreamWriter sw)
		{
			sw.WriteLine(new string('=', m_CharsOnWidth));
			sw.WriteLine(string.Format("Generováno: {0:dd.MM.yyyy HH:mm:ss} z dat systému GINIS", DateTime.Now));
			sw.WriteLine(string.Format("Vytiskl: {0}", ServerContext.GetSessionInfo().NazevRf.BaseValueTrimmed));
			sw.WriteLine(string.Format("Revize: {0}", ServerContext.GetApplicationInfo().Revize.BaseValueTrimmed));
		}
		/// <summary>
		/// Builds a fixed-width cell: it trims value, puts prefix in front, then cuts or pads with
		/// spaces to exactly size characters. Example: size 35 with prefix 'PID: ' and a
		/// 40-character value gives 45 characters cut to 35; a 3-character value gives 8 characters
		/// plus 27 spaces. value must not be null because Trim is called on it. The prefix is not
		/// trimmed.
		/// </summary>
		private string GetStringOfSize(int size, string prefix, string value)
		{
			string result = prefix + value.Trim();
			if (result.Length > size)
				result = result.Substring(0, size);
			else
				result = result + new string(' ', size - result.Length);
			return result;
		}

		/// <summary>
		/// Scales the 10-point glyph cell by fontSize/10 and rounds up. As a side effect it sets
		/// m_CharsOnWidth from the orientation and m_FontSize. Example: 7 points gives scale 0.7,
		/// width ceil(147.7) = 148, height ceil(261.1) = 262, and 195 columns in landscape.
		/// </summary>
		private Point GetCharSize(int fontSize)
		{
			double scale = fontSize / 10d; //10.0d

			//default velikost 211 x 373 - pro 10 bodové Courier New - sirka x vyska parry
			int chW = (int)Math.Ceiling(scale * 211d);
			int chH = (int)Math.Ceiling(scale * 373d);

			//spocita se pocet znaku na zadanou velikost pole
			if (m_PageOrientation == (int)GGDIPrintFormat.PrinterOrientation.Portrait)
			{
				// This reads the field m_FontSize, not the fontSize parameter, so the caller must
				// store the size first, as SetPdfFormat does.
				if (m_FontSize == 7)
					m_CharsOnWidth = 136;
				else if (m_FontSize == 8)
					m_CharsOnWidth = 119;
				else if (m_FontSize == 9)
					m_CharsOnWidth = 106;
				else if (m_FontSize == 10)
					m_CharsOnWidth = 95;
				else if (m_FontSize == 11)
					m_CharsOnWidth = 85;
				else if (m_FontSize == 12)
					m_CharsOnWidth = 78;
			}
			else
			{
				// Each landscape count is about 1.4 times the portrait count for the same size,
				// for example 195 against 136 at 7 points.
				if (m_FontSize == 7)
					m_CharsOnWidth = 195;
				else if (m_FontSize == 8)
					m_CharsOnWidth = 170;
				else if (m_FontSize == 9)
					m_CharsOnWidth = 150;
				else if (m_FontSize == 10)
					m_CharsOnWidth = 136;
				else if (m_FontSize == 11)
					m_CharsOnWidth = 122;
				else if (m_FontSize == 12)
					m_CharsOnWidth = 112;
			}

			return new Point(chW, chH);
		}

		/// <summary>
		/// Writes a labelled value and wraps it at m_CharsOnWidth. With fromPos &gt; 0, the label
		/// is trimmed and cut or padded to fromPos characters, and continuation lines are indented
		/// by fromPos. With 0, the label stays as given and continuation lines start at column 0.
		/// Example: width 119, fromPos 13 and a 200-character value give 213 characters. They print
		/// as one 119-character line, then 13 spaces plus the remaining 94 characters.
		/// </summary>
		private void PrintLine(StreamWriter sw, string prefix, string msg, int fromPos = 0)
		{
			string newPrefix = prefix;
			string newMsg = string.Empty;

			if (fromPos > 0)
			{
				newPrefix = prefix.Trim();
				if (newPrefix.Length > fromPos)
					newPrefix = newPrefix.Substring(0, fromPos);
				else
					newPrefix = newPrefix + new string(' ', fromPos - newPrefix.Length);
			}

			// The value is trimmed, so its leading spaces are lost. A blank value leaves only the
			// label.
			newMsg = newPrefix + msg.Trim();
			List<string> lines = new List<string>();
			if (newMsg.Length > m_CharsOnWidth)
			{
				// Each pass emits a full-width slice with trailing spaces removed. The rest is
				// trimmed again, so spaces at a break point never start the next line.
				while (newMsg.Length > m_CharsOnWidth)
				{
					//orez pridelejsi cast
					string tmp1 = newMsg.Substring(0, m_CharsOnWidth);
					//prida se
					lines.Add(tmp1.TrimEnd());
					//orez prebytek a dopln o velikost prefixu na zacatku
					newMsg = new string(' ', fromPos) + newMsg.Substring(m_CharsOnWidth).Trim();
				}
				//prida se zbytek polozky
				lines.Add(newMsg.TrimEnd());
			}
			else
			{
				// Short lines are trimmed at both ends, so a label padded to fromPos with an empty
				// value prints as the bare label.
				lines.Add(newMsg.Trim());
			}

			foreach (var msgLine in lines)
				sw.WriteLine(msgLine);
		}

		/// <summary>
		/// Stores orientation and point size, derives the glyph cell and column count through
		/// GetCharSize, and builds the Courier New bold format that ConvertTxtToPDF uses. It must
		/// be called before a text file is written, because m_CharsOnWidth changes here.
		/// orientationPortrait holds an orientation value, not a flag.
		/// </summary>
		public void SetPdfFormat(int orientationPortrait, int fontSize)
		{
			m_PageOrientation = orientationPortrait;
			// Stored before GetCharSize runs, because that method reads the field.
			m_FontSize = fontSize;

			//spocita velikost znaku
			Point charSize = GetCharSize(fontSize);

			//page size
			Point pageSize;
			// Landscape swaps the two page dimensions used for portrait.
			if (m_PageOrientation == (int)GGDIPrintFormat.PrinterOrientation.Portrait)
				pageSize = new Point(20997, 29696);
			else
				pageSize = new Point(29696, 20997);

			//spocita se format
			m_TxtPdfPrintFormat = GGDIPrintFormat.AdHocFormat(pageSize, new System.Windows.Forms.Padding(5, 10, 5, 10),
																charSize, "Courier New", m_FontSize, (int)FontStyle.Bold,
																GGDIPrintFormat.PrinterOrientation.Portrait);

		}

		/// <summary>
		/// Restores the portrait 10-point layout, which gives 95 columns and a 211 x 373 glyph
		/// cell.
		/// </summary>
		public void ClearPdfFormat()
		{
			SetPdfFormat((int)GGDIPrintFormat.PrinterOrientation.Portrait, 10);
		}


		/// <summary>
		/// Builds the incoming-documents protocol for the date range in landscape 7 points (195
		/// columns) and returns the PDF path in the temp directory. Rows are grouped by ixp into a
		/// document header followed by file lines. The temp text file is deleted in finally whether
		/// or not conversion succeeds; the PDF and any .dat file remain.
		/// </summary>
		private string GenerujTpPrijmu(GDate odDate, GDate doDate, GString ixp, bool doDataFile = false)
		{
			string pathTempTxt = GTempFiles.CreateTempFile();
			string pathPdfNovyTP = GTempFiles.GetTempDirectory() + Guid.NewGuid().ToString() + ".pdf";
			// The .dat file uses the PDF's directory and GUID base name, so the two can be paired
			// by name.
			string pathDataFile = Path.GetDirectoryName(pathPdfNovyTP) + "\\" + Path.GetFileNameWithoutExtension(pathPdfNovyTP) + ".dat";

			// The layout is set before anything is written, because CreateHeader and the line
			// builders read m_CharsOnWidth.
			SetPdfFormat((int)GGDIPrintFormat.PrinterOrientation.Landscape, 7);

			try
			{
				//DATASET
				GTransakcniProtokol top = new GTransakcniProtokol();
				GPpoDataSet.GTpPrijateDataTable dataSet = top.SeznamDokumentyPrijateNew(odDate, doDate, false);

				//DAT FILE
				if (m_AlwaysDataFile || doDataFile)
				{
					// Thirteen '||'-separated fields with a header row naming them. 'Datum'
					// appears twice: first the submission time dat_mpd0, then the change time
					// dat_zmena.
					string lineFormat = "{0}||{1}||{2}||{3}||{4}||{5}||{6}||{7}||{8}||{9}||{10}||{11}||{12}";
					using (FileStream fs = new FileStream(pathDataFile, System.IO.FileMode.Create))
					using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
					{
						sw.WriteLine(lineFormat, "Datum", "Pid", "Vec", "Cj", "Odesilatel", "ZpDor", "Typ", "PorCislo", "Datum", "Ixb", "Soubor", "Hash", "HashAlg");
						string line = string.Empty;
						string hash = string.Empty;
						string hashAlg = string.Empty;
						foreach (var row in dataSet)
						{
							line = string.Empty;
							hash = string.Empty;
							hashAlg = string.Empty;
							// hash2 is used when set; otherwise hash1 and alg_hash1 are used.
							// IxbLine makes the same choice for the PDF.
							if (row.hash2.IsNullOrEmpty)
							{
								hash = row.hash1.BaseValueTrimmed;
								hashAlg = row.alg_hash1.BaseValueTrimmed;
							}
							else
							{
								hash = row.hash2.BaseValueTrimmed;
								hashAlg = row.alg_hash2.BaseValueTrimmed;
							}

							line = string.Format(lineFormat, row.dat_mpd0.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"), row.ixp.BaseValueTrimmed, row.nazev.BaseValueTrimmed, row.akt_znacka.BaseValueTrimmed, row.esu_txt.BaseValueTrimmed, row.zpusob_dor_txt.BaseValueTrimmed, row.typ_elp.BaseValueTrimmed, row.por_cis.IsNull ? "" : row.por_cis.ToString(), row.dat_zmena.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"), row.ixb.BaseValueTrimmed, row.soubor, hash, hashAlg);
							
							// Only file rows changed less than five minutes after submission are
							// kept. Example: dat_mpd0 at 10:00:00 and dat_zmena at 10:04:59 give
							// 299 s and the row is kept; 10:05:00 gives 300 s and the row is
							// skipped.
							TimeSpan span = row.dat_zmena.BaseValue.Subtract(row.dat_mpd0);
							if (span.TotalSeconds < 5 * 60)
							{
								sw.WriteLine(line);
							}
						}
					}
				}

				//GEN TXT FILE
				using (FileStream fs = new FileStream(pathTempTxt, System.IO.FileMode.Create))
				using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
				{
					// The title line is written before CreateHeader, so it sits above the first
					// '=' rule.
					sw.WriteLine(string.Format("{0} - Transakční protokol - dokumenty přijaté   {1:dd.MM.yyyy}-{2:dd.MM.yyyy}", ixp, odDate.BaseValue, doDate.BaseValue));

					CreateHeader(sw);
					// Holds the ixp of the previous row. Rows must arrive ordered by ixp;
					// otherwise a document that reappears later gets a second header.
					GString ixpAktual = GString.Null;
					foreach (var item in dataSet)
					{
						if (ixpAktual.IsNullOrEmpty || ixpAktual != item.ixp)
						{
							// A '-' rule is written between two documents, and PrintDokHeader
							// writes another. Consecutive documents are therefore parted by two
							// rules, while the first document gets only one.
							if (!ixpAktual.IsNullOrEmpty && ixpAktual != item.ixp)
							{
								sw.WriteLine(new string('-', m_CharsOnWidth));
							}
							// The header is printed for every document, even when the five-minute
							// rule below drops all of its file rows.
							PrintDokHeader(sw, item);
							ixpAktual = item.ixp;
						}

						TimeSpan span = item.dat_zmena.BaseValue.Subtract(item.dat_mpd0);
						if (span.TotalSeconds < 5 * 60)
						{
							IxbLine(sw, item);
						}
					}

					CreateFooter(sw);
				}

				//CONVERT TO PDF
				ConvertTxtToPDF(pathTempTxt, pathPdfNovyTP);

				return pathPdfNovyTP;
			}
			catch (Exception e)
			{
				// Any failure, including one from the PDF conversion, is rethrown with this
				// message and the original as the inner exception.
				throw new GException("Chyba při generování protokolu správy systému.", e);
			}
			finally
			{
				File.Delete(pathTempTxt);
			}
		}

		/// <summary>
		/// Writes one file row of the incoming table in fixed columns: type, por_cis, change time,
		/// ixb, file name, hash and algorithm. Long file names continue on extra lines under the
		/// Soubor column.
		/// </summary>
		private string IxbLine(StreamWriter sw, GPpoDataSet.GTpPrijateRow row)
		{
			string value = string.Empty;

			// TYP 10
			string Typ = GetStringOfSize(m_TpPrijTypSize, "", row.typ_elp.BaseValueTrimmed);

			// POR_CISLO 5
			string por_cislo = GetStringOfSize(m_TpPrijPorCisSize, "", row.por_cis.IsNull ? "" : row.por_cis.ToString());

			// DATUM 20
			string datum = GetStringOfSize(m_TpPrijDatumSize, "", row.dat_zmena.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"));

			// IXB 14
			string tmpIxb = GetStringOfSize(m_TpPrijIxbSize, "", row.ixb.BaseValueTrimmed);

			// SOUBOR 46
			List<string> lines = new List<string>();
			string tmpSoubor = row.soubor.BaseValueTrimmed;
			// Cuts the file name into 45-character chunks, one less than the column width, so at
			// least one space separates it from the hash. Example: a 100-character name yields
			// chunks of 45, 45 and 10.
			while (tmpSoubor.Length > 0)
			{
				if (tmpSoubor.Length > m_TpPrijSouborSize - 1)
				{
					lines.Add(tmpSoubor.Substring(0, m_TpPrijSouborSize - 1));
					tmpSoubor = tmpSoubor.Substring(m_TpPrijSouborSize - 1);
				}
				else
				{
					lines.Add(tmpSoubor);
					tmpSoubor = string.Empty;
				}
			}
			// An empty name still needs lines[0] for the first row.
			if (lines.Count == 0)
				lines.Add(string.Empty);

			string tmpSoubor1 = GetStringOfSize(m_TpPrijSouborSize, "", lines[0]);
			
			//Hash 66
			string hash = string.Empty;
			string hashAlg = string.Empty;
			if (row.hash2.IsNullOrEmpty)
			{
				hash = row.hash1.BaseValueTrimmed;
				hashAlg = row.alg_hash1.BaseValueTrimmed;
			}
			else
			{
				hash = row.hash2.BaseValueTrimmed;
				hashAlg = row.alg_hash2.BaseValueTrimmed;
			}

			string hash1 = GetStringOfSize(m_TpPrijHashSize, "", hash);

			//Hash Alg 33
			string hashAlg1 = GetStringOfSize(m_TpPrijAlgSize, "", hashAlg);


			// The seven cells total 194 characters. The outer GetStringOfSize pads or cuts them to
			// the current width, adding one trailing space at 195 columns.
			value = GetStringOfSize(m_CharsOnWidth, "", Typ + por_cislo + datum + tmpIxb + tmpSoubor1 + hash1 + hashAlg1);
			sw.WriteLine(value);
			if (lines.Count > 1)
			{
				for (int i = 1; i < lines.Count; i++)
				{
					// An indent of 10+5+20+14 = 49 spaces puts each continuation chunk exactly
					// under the Soubor column.
					sw.WriteLine(new string(' ', m_TpPrijTypSize + m_TpPrijPorCisSize + m_TpPrijDatumSize + m_TpPrijIxbSize) + lines[i]);
				}
			}
			return value;
		}

		private string Line2TpPO(GPpoDataSet.GPpoHistAdmRow row)
		{
			string result = string.Empty;

			// 48
			int prefixLength = 48;
			string faze = "Fáze:        " + row.faze.BaseValueTrimmed;
			if (faze.Length > prefixLength)
				faze = faze.Substring(0, prefixLength);
			else
				faze = faze + new string(' ', prefixLength - faze.Length);

			//35
			prefixLength = 35;
			string login_uziv = "Login: " + row.login_uziv.BaseValueTrimmed;
			if (login_uziv.Length > prefixLength)
				login_uziv = login_uziv.Substring(0, prefixLength);
			else
				login_uziv = login_uziv + new string(' ', prefixLength - login_uziv.Length);

			//30
			prefixLength = 30;
			string ip_adr = "Ze stanice: " + row.ip_adr.BaseValueTrimmed;
			if (ip_adr.Length > prefixLength)
				ip_adr = ip_adr.Substring(0, prefixLength);
			else
				ip_adr = ip_adr + new string(' ', prefixLength - ip_adr.Length);

			result = faze + login_uziv + ip_adr;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result;
		}

		/// <summary>
		/// Writes the per-document header of the incoming table: a '-' rule, a PID/Věc/Čj. line, a
		/// submission time/sender/delivery method line, then the column titles between '.' rules.
		/// The cells take 35+100+60 = 195 characters, matching the landscape 7-point width. A
		/// narrower layout would cut the right-hand cells.
		/// </summary>
		private void PrintDokHeader(StreamWriter sw, GPpoDataSet.GTpPrijateRow row)
		{
			string output = string.Empty;

			sw.WriteLine(new string('-', m_CharsOnWidth));

			//35
			string pid = GetStringOfSize(35, "PID: ", row.ixp.BaseValueTrimmed);
			string vec = GetStringOfSize(100, "Věc: ", row.nazev.BaseValueTrimmed);
			string cj = GetStringOfSize(60, "Čj.: ", row.akt_znacka.BaseValueTrimmed);

			output = GetStringOfSize(m_CharsOnWidth, "", pid + vec + cj);
			sw.WriteLine(output);

			//50
			string datPodani = GetStringOfSize(35, "Dat. podání: ", row.dat_mpd0.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"));
			string esuTxt = GetStringOfSize(100, "Odesílatel: ", row.esu_txt.BaseValueTrimmed);
			string DorTxt = GetStringOfSize(60, "Způsob doručení: ", row.zpusob_dor_txt.BaseValueTrimmed);
			output = GetStringOfSize(m_CharsOnWidth, "", datPodani + esuTxt + DorTxt);
			sw.WriteLine(output);
			sw.WriteLine(new string('.', m_CharsOnWidth));
			//10-+5-+20+-14+--46+-66-+ 33-	
			//Typ                   Id                                               Hash                                                             Alg
			sw.WriteLine("{0}{1}{2}{3}{4}{5}{6}", GetStringOfSize(m_TpPrijTypSize, "", "Typ"), GetStringOfSize(m_TpPrijPorCisSize, "", "#"), GetStringOfSize(m_TpPrijDatumSize, "", "Datum"), GetStringOfSize(m_TpPrijIxbSize, "", "Id"), GetStringOfSize(m_TpPrijSouborSize, "", "Soubor"), GetStringOfSize(m_TpPrijHashSize, "", "Hash"), GetStringOfSize(m_TpPrijAlgSize, "", "Alg"));
			sw.WriteLine(new string('.', m_CharsOnWidth));
		}

		/// <summary>
		/// generuje TpOdeslani
		/// </summary>
		private string GenerujTpOdeslani(GDate odDate, GDate doDate, GString ixp, bool doDataFile = false)
		{
			// Builds the outgoing-documents protocol like GenerujTpPrijmu, in landscape 7 points,
			// but without the five-minute filter. Every row goes to the .dat file, while in the
			// PDF rows without an ixb get no file line.
			string pathTempTxt = GTempFiles.CreateTempFile();
			string pathPdfNovyTP = GTempFiles.GetTempDirectory() + Guid.NewGuid().ToString() + ".pdf";
			string pathDataFile = Path.GetDirectoryName(pathPdfNovyTP) + "\\" + Path.GetFileNameWithoutExtension(pathPdfNovyTP) + ".dat";

			SetPdfFormat((int)GGDIPrintFormat.PrinterOrientation.Landscape, 7);

			try
			{
				//DATASET
				GTransakcniProtokol top = new GTransakcniProtokol();
				GPpoDataSet.GTpOdeslaneDataTable dataSet = top.SeznamDokumentyOdeslaneNew(odDate, doDate);

				//DAT FILE
				if (m_AlwaysDataFile || doDataFile)
				{
					string lineFormat = "{0}||{1}||{2}||{3}||{4}||{5}||{6}||{7}||{8}||{9}||{10}||{11}||{12}";
					using (FileStream fs = new FileStream(pathDataFile, System.IO.FileMode.Create))
					using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
					{
						sw.WriteLine(lineFormat, "Datum", "Pid", "Vec", "Cj", "Adresat", "ZpDor", "Typ", "PorCislo", "Datum", "Ixb", "Soubor", "Hash", "HashAlg");
						string line = string.Empty;
						string hash = string.Empty;
						string hashAlg = string.Empty;
						foreach (var row in dataSet)
						{
							line = string.Empty;
							hash = string.Empty;
							hashAlg = string.Empty;

							// typ_elp 0 and 20 get the display texts Originál and Příloha; other
							// values keep the typ_elp_txt the row already has. The same mapping is
							// repeated in the text loop, because this .dat block may not run.
							if (row.typ_elp == 0)
								row.typ_elp_txt = "Originál";
							else if (row.typ_elp == 20)
								row.typ_elp_txt = "Příloha";

							if (row.hash2.IsNullOrEmpty)
							{
								hash = row.hash1.BaseValueTrimmed;
								hashAlg = row.alg_hash1.BaseValueTrimmed;
							}
							else
							{
								hash = row.hash2.BaseValueTrimmed;
								hashAlg = row.alg_hash2.BaseValueTrimmed;
							}

							// Fields follow the header row: dispatch time, PID, nazev, akt_znacka,
							// addressee, method, type text, pri_cislo, change time, ixb, file
							// name, hash and algorithm.
							line = string.Format(lineFormat, row.dat_odes.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"), row.ixp.BaseValueTrimmed, row.nazev.BaseValueTrimmed, row.akt_znacka.BaseValueTrimmed, row.esu_txt.BaseValueTrimmed, row.zpusob_dor_txt.BaseValueTrimmed, row.typ_elp_txt.BaseValueTrimmed, row.pri_cislo.IsNull ? "" : row.pri_cislo.ToString(), row.dat_zmena.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"), row.ixb.BaseValueTrimmed, row.soubor, hash, hashAlg);
							sw.WriteLine(line);
						}
					}
				}
				//TEXT FILE
				using (FileStream fs = new FileStream(pathTempTxt, System.IO.FileMode.Create))
				using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
				{
					sw.WriteLine(string.Format("{0} - Transakční protokol - dokumenty odeslané   {1:dd.MM.yyyy}-{2:dd.MM.yyyy}", ixp, odDate.BaseValue, doDate.BaseValue));

					CreateHeader(sw);
					GString ixpAktual = GString.Null;
					GString ixpUnique = GString.Null;
					foreach (var item in dataSet)
					{
						if (item.typ_elp == 0)
							item.typ_elp_txt = "Originál";
						else if (item.typ_elp == 20)
							item.typ_elp_txt = "Příloha";

						// Groups by ixp plus the formatted dispatch time, so one document sent
						// twice gets two headers. Example: the same ixp sent at 09:00:00 and at
						// 14:30:00 forms two groups.
						ixpUnique = item.ixp + "" + item.dat_odes.ToString("dd.MM.yyyy HH:mm:ss");
						if (ixpAktual.IsNullOrEmpty || ixpAktual != ixpUnique)
						{
							if (!ixpAktual.IsNullOrEmpty && ixpAktual != ixpUnique)
							{
								sw.WriteLine(new string('-', m_CharsOnWidth));
							}
							PrintDokHeaderOdes(sw, item);
							ixpAktual = ixpUnique;
						}

						// A row without an ixb only contributes to its group's header, because it
						// has no file to list.
						if (!item.ixb.IsNullOrEmpty)
						{
							IxbLineOdes(sw, item);
						}
					}
					CreateFooter(sw);
				}

				//CONVERT TO PDF
				ConvertTxtToPDF(pathTempTxt, pathPdfNovyTP);
				return pathPdfNovyTP;
			}
			catch (Exception e)
			{
				throw new GException("Chyba při generování protokolu správy systému.", e);
			}
			finally
			{
				File.Delete(pathTempTxt);
			}
		}

		/// <summary>
		/// Outgoing version of IxbLine. The date column is replaced by ser_cislo under the heading
		/// Verze, and the number comes from pri_cislo. The cells sum to 185 characters and are
		/// padded to the line width. Wrapped file-name chunks are indented 10+8+8+14 = 40 spaces.
		/// </summary>
		private string IxbLineOdes(StreamWriter sw, GPpoDataSet.GTpOdeslaneRow row)
		{
			string value = string.Empty;

			// TYP 10
			string Typ = GetStringOfSize(m_TpOdesTypSize, "", row.typ_elp_txt.BaseValueTrimmed);

			// POR_CISLO 8
			string por_cislo = GetStringOfSize(m_TpOdesPorCisSize, "", row.pri_cislo.IsNull ? "" : row.pri_cislo.ToString());

			// SER_CISLO 8
			string ser_cislo = GetStringOfSize(m_TpOdesVerzeSize, "", row.ser_cislo.ToString());

			// IXB 14
			string tmpIxb = GetStringOfSize(m_TpOdesIxbSize, "", row.ixb.BaseValueTrimmed);

			// SOUBOR 46
			List<string> lines = new List<string>();
			string tmpSoubor = row.soubor.BaseValueTrimmed;
			// The same 45-character chunking as IxbLine, driven by the 46-wide Soubor column.
			while (tmpSoubor.Length > 0)
			{
				if (tmpSoubor.Length > m_TpOdesSouborSize - 1)
				{
					lines.Add(tmpSoubor.Substring(0, m_TpOdesSouborSize - 1));
					tmpSoubor = tmpSoubor.Substring(m_TpOdesSouborSize - 1);
				}
				else
				{
					lines.Add(tmpSoubor);
					tmpSoubor = string.Empty;
				}
			}
			if (lines.Count == 0)
				lines.Add(string.Empty);

			string tmpSoubor1 = GetStringOfSize(m_TpOdesSouborSize, "", lines[0]);

			//Hash 66
			string hash = string.Empty;
			string hashAlg = string.Empty;
			if (row.hash2.IsNullOrEmpty)
			{
				hash = row.hash1.BaseValueTrimmed;
				hashAlg = row.alg_hash1.BaseValueTrimmed;
			}
			else
			{
				hash = row.hash2.BaseValueTrimmed;
				hashAlg = row.alg_hash2.BaseValueTrimmed;
			}

			string hash1 = GetStringOfSize(m_TpOdesHashSize, "", hash);

			//Hash Alg 33
			string hashAlg1 = GetStringOfSize(m_TpOdesAlgSize, "", hashAlg);

			value = GetStringOfSize(m_CharsOnWidth, "", Typ + por_cislo + ser_cislo + tmpIxb + tmpSoubor1 + hash1 + hashAlg1);
			sw.WriteLine(value);
			if (lines.Count > 1)
			{
				for (int i = 1; i < lines.Count; i++)
				{
					sw.WriteLine(new string(' ', m_TpOdesTypSize + m_TpOdesPorCisSize + m_TpOdesVerzeSize + m_TpOdesIxbSize) + lines[i]);
				}
			}
			return value;
		}

		/// <summary>
		/// Header of the outgoing table, laid out like PrintDokHeader but showing dispatch time,
		/// addressee and dispatch method. It also writes the Verze column heading.
		/// </summary>
		private void PrintDokHeaderOdes(StreamWriter sw, GPpoDataSet.GTpOdeslaneRow row)
		{
			string output = string.Empty;

			sw.WriteLine(new string('-', m_CharsOnWidth));

			//35
			string pid = GetStringOfSize(35, "PID: ", row.ixp.BaseValueTrimmed);
			string vec = GetStringOfSize(100, "Věc: ", row.nazev.BaseValueTrimmed);
			string cj = GetStringOfSize(60, "Čj.: ", row.akt_znacka.BaseValueTrimmed);

			output = GetStringOfSize(m_CharsOnWidth, "", pid + vec + cj);
			sw.WriteLine(output);

			//50
			string datPodani = GetStringOfSize(35, "Dat. odeslání: ", row.dat_odes.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"));
			string esuTxt = GetStringOfSize(100, "Adresát: ", row.esu_txt.BaseValueTrimmed);
			string DorTxt = GetStringOfSize(60, "Způsob odeslání: ", row.zpusob_dor_txt.BaseValueTrimmed);
			output = GetStringOfSize(m_CharsOnWidth, "", datPodani + esuTxt + DorTxt);
			sw.WriteLine(output);
			sw.WriteLine(new string('.', m_CharsOnWidth));
			//10-+8-+8-+14-+--46-+-66-+ 33-	
			//Typ               #    Verze  Id                                                     Soubor                     Hash                                                             Alg
			sw.WriteLine("{0}{1}{2}{3}{4}{5}{6}", GetStringOfSize(m_TpOdesTypSize, "", "Typ"), GetStringOfSize(m_TpOdesPorCisSize, "", "#"), GetStringOfSize(m_TpOdesVerzeSize, "", "Verze"), GetStringOfSize(m_TpOdesIxbSize, "", "Id"), GetStringOfSize(m_TpOdesSouborSize, "", "Soubor"), GetStringOfSize(m_TpOdesHashSize, "", "Hash"), GetStringOfSize(m_TpOdesAlgSize, "", "Alg"));
			sw.WriteLine(new string('.', m_CharsOnWidth));
		}

		/// <summary>
		/// generuje TpHistAdm
		/// </summary>
		private string GenerujTpHistAdm(GDate odDate, GDate doDate, GString ixp, bool doDataFile = false)
		{
			// Builds the system-administration protocol in portrait 8 points (119 columns). Each
			// record gets two fixed lines from Line1HistAdm and Line2HistAdm, three wrapped
			// labelled lines and a blank line. The .dat file has eight '||' fields and lists every
			// row.
			string pathTempTxt = GTempFiles.CreateTempFile();
			string pathPdfNovyTP = GTempFiles.GetTempDirectory() + Guid.NewGuid().ToString() + ".pdf";
			string pathDataFile = Path.GetDirectoryName(pathPdfNovyTP) + "\\" + Path.GetFileNameWithoutExtension(pathPdfNovyTP) + ".dat";

			SetPdfFormat((int)GGDIPrintFormat.PrinterOrientation.Portrait, 8);

			try
			{
				//DATASET
				GTransakcniProtokol top = new GTransakcniProtokol();
				GPpoDataSet.GPpoHistAdmDataTable dataSet = top.SeznamHistAdministrace(odDate, doDate, false);

				//DAT FILE
				if (m_AlwaysDataFile || doDataFile)
				{
					string lineFormat = "{0}||{1}||{2}||{3}||{4}||{5}||{6}||{7}";
					using (FileStream fs = new FileStream(pathDataFile, System.IO.FileMode.Create))
					using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
					{
						sw.WriteLine(lineFormat, "Datum", "Referent", "Faze", "Login", "IP", "TypZaznamu", "Nazev", "IntIdent");
						string line = string.Empty;
						foreach (var row in dataSet)
						{
							line = string.Empty;
							line = string.Format(lineFormat, row.datum.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"), row.nazev_rf, row.faze.BaseValueTrimmed, row.login_uziv.BaseValueTrimmed, row.ip_adr.BaseValueTrimmed, row.typ_obj_txt.BaseValueTrimmed, row.nazev.BaseValueTrimmed, row.sxs.BaseValueTrimmed);
							sw.WriteLine(line);
						}
					}
				}

				//TEXT FILE
				using (FileStream fs = new FileStream(pathTempTxt, System.IO.FileMode.Create))
				using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
				{
					sw.WriteLine(string.Format("{0} - Transakční protokol správy systému   {1:dd.MM.yyyy}-{2:dd.MM.yyyy}", ixp, odDate.BaseValue, doDate.BaseValue));
					CreateHeader(sw);
					// Labels are padded to 13 characters, so the values start in one column; 'Typ
					// záznamu:' is 12 characters. The third label is longer and uses fromPos 0, so
					// it is kept whole and its continuation lines are not indented.
					int prefixLength = 13;
					foreach (var item in dataSet)
					{
						sw.WriteLine(Line1HistAdm(item));
						sw.WriteLine(Line2HistAdm(item));
						PrintLine(sw, "Typ záznamu:", item.typ_obj_txt.BaseValueTrimmed, prefixLength);
						PrintLine(sw, "Název:", item.nazev.BaseValueTrimmed, prefixLength);
						PrintLine(sw, "Interní identifikátor: ", item.sxs.BaseValueTrimmed);
						sw.WriteLine();
					}
					CreateFooter(sw);
				}

				//CONVERT TO PDF
				ConvertTxtToPDF(pathTempTxt, pathPdfNovyTP);

				return pathPdfNovyTP;
			}
			catch (Exception e)
			{
				throw new GException("Chyba při generování protokolu správy systému.", e);
			}
			finally
			{
				File.Delete(pathTempTxt);
			}
		}

		/// <summary>
		/// A 40-character date cell and a 65-character author cell make 105 characters, below the
		/// 119 columns. The final cut only matters for narrower layouts; it tests the trimmed
		/// length but cuts the padded string.
		/// </summary>
		private string Line1HistAdm(GPpoDataSet.GPpoHistAdmRow row)
		{
			string result = string.Empty;

			// 40
			int prefixLength = 40;
			string datum = "Datum:       " + row.datum.BaseValue.ToString("dd.MM.yyyy HH:mm:ss");
			if (datum.Length > prefixLength)
				datum = datum.Substring(0, prefixLength);
			else
				datum = datum + new string(' ', prefixLength - datum.Length);

			//65
			prefixLength = 65;
			string nazev_rf = "Změnu provedl: " + row.nazev_rf.BaseValueTrimmed;
			if (nazev_rf.Length > prefixLength)
				nazev_rf = nazev_rf.Substring(0, prefixLength);
			else
				nazev_rf = nazev_rf + new string(' ', prefixLength - nazev_rf.Length);

			result = datum + nazev_rf;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result;
		}

		/// <summary>
		/// Cells of 48, 35 and 30 characters make 113 characters, so the whole line fits the 119
		/// portrait 8-point columns. Each cell is cut on its own if its label plus value is longer.
		/// </summary>
		private string Line2HistAdm(GPpoDataSet.GPpoHistAdmRow row)
		{
			string result = string.Empty;

			// 48
			int prefixLength = 48;
			string faze = "Fáze:        " + row.faze.BaseValueTrimmed;
			if (faze.Length > prefixLength)
				faze = faze.Substring(0, prefixLength);
			else
				faze = faze + new string(' ', prefixLength - faze.Length);

			//35
			prefixLength = 35;
			string login_uziv = "Login: " + row.login_uziv.BaseValueTrimmed;
			if (login_uziv.Length > prefixLength)
				login_uziv = login_uziv.Substring(0, prefixLength);
			else
				login_uziv = login_uziv + new string(' ', prefixLength - login_uziv.Length);

			//30
			prefixLength = 30;
			string ip_adr = "Ze stanice: " + row.ip_adr.BaseValueTrimmed;
			if (ip_adr.Length > prefixLength)
				ip_adr = ip_adr.Substring(0, prefixLength);
			else
				ip_adr = ip_adr + new string(' ', prefixLength - ip_adr.Length);

			result = faze + login_uziv + ip_adr;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result;
		}

		private string GenerujTpHistZmen(GDate odDate, GDate doDate, GString ixp, bool doDataFile = false)
		{
			// Builds the change-history protocol in portrait 8 points. Each change gets a time and
			// author line, a PID and Čj. line, then Věc, Změna and Poznámka wrapped under
			// 11-character labels, then a blank line. The .dat file has seven '||' fields.
			string pathTempTxt = GTempFiles.CreateTempFile();
			string pathPdfNovyTP = GTempFiles.GetTempDirectory() + Guid.NewGuid().ToString() + ".pdf";
			string pathDataFile = Path.GetDirectoryName(pathPdfNovyTP) + "\\" + Path.GetFileNameWithoutExtension(pathPdfNovyTP) + ".dat";

			SetPdfFormat((int)GGDIPrintFormat.PrinterOrientation.Portrait, 8);

			try
			{
				//DATASET
				GTransakcniProtokol top = new GTransakcniProtokol();
				GPpoDataSet.GDokumentyZmeneneDataTable dataSet = top.SeznamDokumentyZmenene(odDate, doDate, false);

				//DAT FILE
				if (m_AlwaysDataFile || doDataFile)
				{
					string lineFormat = "{0}||{1}||{2}||{3}||{4}||{5}||{6}";
					using (FileStream fs = new FileStream(pathDataFile, System.IO.FileMode.Create))
					using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
					{
						sw.WriteLine(lineFormat, "Datum", "Referent", "Ixp", "AktZn", "Nazev", "ZmenaTxt", "Poznamka");
						string line = string.Empty;
						foreach (var row in dataSet)
						{
							line = string.Empty;
							line = string.Format(lineFormat, row.dat_zmena.BaseValue.ToString("dd.MM.yyyy HH:mm:ss"), row.zmenu_prov_txt, row.ixp.BaseValueTrimmed, row.akt_znacka.BaseValueTrimmed, row.nazev.BaseValueTrimmed, row.zmena_txt.BaseValueTrimmed, row.poznamka.BaseValueTrimmed);
							sw.WriteLine(line);
						}
					}
				}
				//TEXT FILE
				using (FileStream fs = new FileStream(pathTempTxt, System.IO.FileMode.Create))
				using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
				{
					sw.WriteLine(string.Format("{0} - Transakční protokol změn   {1:dd.MM.yyyy}-{2:dd.MM.yyyy}", ixp, odDate.BaseValue, doDate.BaseValue));

					CreateHeader(sw);
					// 'Poznámka:' is 9 characters, so a width of 11 leaves a two-space gap before
					// the values.
					int prefixLength = 11;
					foreach (var item in dataSet)
					{
						sw.WriteLine(Line1HistZmen(item));
						sw.WriteLine(Line2HistZmen(item));
						PrintLine(sw, "Věc:", item.nazev.BaseValueTrimmed, prefixLength);
						PrintLine(sw, "Změna:", item.zmena_txt.BaseValueTrimmed, prefixLength);
						PrintLine(sw, "Poznámka:", item.poznamka.BaseValueTrimmed, prefixLength);
						sw.WriteLine();
					}

					CreateFooter(sw);
				}

				//CONVERT TO PDF
				ConvertTxtToPDF(pathTempTxt, pathPdfNovyTP);

				return pathPdfNovyTP;
			}
			catch (Exception e)
			{
				throw new GException("Chyba při generování protokolu správy systému.", e);
			}
			finally
			{
				File.Delete(pathTempTxt);
			}
		}

		/// <summary>
		/// 50 + 65 = 115 characters before the final Trim. The Trim removes the padding, so the
		/// line carries no trailing spaces.
		/// </summary>
		private string Line1HistZmen(GPpoDataSet.GDokumentyZmeneneRow row)
		{
			string result = string.Empty;

			// 50
			int prefixLength = 50;
			string datum = "Datum:     " + row.dat_zmena.BaseValue.ToString("dd.MM.yyyy HH:mm:ss");
			if (datum.Length > prefixLength)
				datum = datum.Substring(0, prefixLength);
			else
				datum = datum + new string(' ', prefixLength - datum.Length);

			//65
			prefixLength = 65;
			string zmenu_prov_txt = "Změnu provedl: " + row.zmenu_prov_txt.BaseValueTrimmed;
			if (zmenu_prov_txt.Length > prefixLength)
				zmenu_prov_txt = zmenu_prov_txt.Substring(0, prefixLength);
			else
				zmenu_prov_txt = zmenu_prov_txt + new string(' ', prefixLength - zmenu_prov_txt.Length);

			result = datum + zmenu_prov_txt;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result.Trim();
		}

		/// <summary>
		/// A 60-character PID cell and a 55-character Čj. cell make 115 characters, then the line
		/// is trimmed as in Line1HistZmen.
		/// </summary>
		private string Line2HistZmen(GPpoDataSet.GDokumentyZmeneneRow row)
		{
			string result = string.Empty;

			// 60
			int prefixLength = 60;
			string ixp = "PID:       " + row.ixp.BaseValueTrimmed;
			if (ixp.Length > prefixLength)
				ixp = ixp.Substring(0, prefixLength);
			else
				ixp = ixp + new string(' ', prefixLength - ixp.Length);

			//55
			prefixLength = 55;
			string akt_znacka = "Čj.: " + row.akt_znacka.BaseValueTrimmed;
			if (akt_znacka.Length > prefixLength)
				akt_znacka = akt_znacka.Substring(0, prefixLength);
			else
				akt_znacka = akt_znacka + new string(' ', prefixLength - akt_znacka.Length);

			result = ixp + akt_znacka;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result.Trim();
		}

		private string Line3HistZmen(GPpoDataSet.GDokumentyZmeneneRow row)
		{
			string result = string.Empty;

			// 160
			int prefixLength = 160;
			string zmena_txt = "Změna: " + row.zmena_txt.BaseValueTrimmed;
			if (zmena_txt.Length > prefixLength)
				zmena_txt = zmena_txt.Substring(0, prefixLength);
			else
				zmena_txt = zmena_txt + new string(' ', prefixLength - zmena_txt.Length);

			result = zmena_txt;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result;
		}

		private string Line4HistZmen(GPpoDataSet.GDokumentyZmeneneRow row)
		{
			string result = string.Empty;

			int prefixLength = m_CharsOnWidth;
			string poznamka = "Poznámka: " + row.poznamka.BaseValueTrimmed;
			if (poznamka.Length > prefixLength)
				poznamka = poznamka.Substring(0, prefixLength);
			else
				poznamka = poznamka + new string(' ', prefixLength - poznamka.Length);

			result = poznamka;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result;
		}

		//protokol o vygenerovanych TP
		private string GenerujTpVygenerovaneTP(GString ixp, bool doDataFile = false)
		{
			// Lists every transaction protocol returned by SeznamTransakcniProtokoly, with no date
			// range, in landscape 7 points. Each entry takes four lines, from TpTpLine1 to
			// TpTpLine4, plus a blank line.
			string pathTempTxt = GTempFiles.CreateTempFile();
			string pathPdfNovyTP = GTempFiles.GetTempDirectory() + Guid.NewGuid().ToString() + ".pdf";
			string pathDataFile = Path.GetDirectoryName(pathPdfNovyTP) + "\\" + Path.GetFileNameWithoutExtension(pathPdfNovyTP) + ".dat";

			SetPdfFormat((int)GGDIPrintFormat.PrinterOrientation.Landscape, 7);

			try
			{
				//DATASET
				GTransakcniProtokol top = new GTransakcniProtokol();
				GPpoDataSet.GtpSeznamTPDataTable dataSet = top.SeznamTransakcniProtokoly();

				//DAT FILE
				if (m_AlwaysDataFile || doDataFile)
				{
					string lineFormat = "{0}||{1}||{2}||{3}||{4}||{5}||{6}||{7}||{8}||{9}||{10}||{11}||{12}";
					using (FileStream fs = new FileStream(pathDataFile, System.IO.FileMode.Create))
					using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
					{
						sw.WriteLine(lineFormat, "Datum", "Pid", "Vec", "Cj", "Odesilatel", "ZpDor", "Typ", "PorCislo", "Datum", "Ixb", "Soubor", "Hash", "HashAlg");
					}
				}

				//GEN TXT FILE
				using (FileStream fs = new FileStream(pathTempTxt, System.IO.FileMode.Create))
				using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
				{
					sw.WriteLine(string.Format("{0} - Transakční protokol - vygenerované protokoly", ixp));

					CreateHeader(sw);
					foreach (var item in dataSet)
					{
						TpTpLine1(sw, item);
						TpTpLine2(sw, item);
						TpTpLine3(sw, item);
						TpTpLine4(sw, item);
						sw.WriteLine();
					}

					CreateFooter(sw);
				}

				//CONVERT TO PDF
				ConvertTxtToPDF(pathTempTxt, pathPdfNovyTP);

				return pathPdfNovyTP;
			}
			catch (Exception e)
			{
				throw new GException("Chyba při generování protokolu vygenerovanych TP.", e);
			}
			finally
			{
				File.Delete(pathTempTxt);
			}
		}

		/// <summary>
		/// A 43-character PID cell and a 110-character name cell make 153 characters, padded to the
		/// line width.
		/// </summary>
		private void TpTpLine1(StreamWriter sw, GPpoDataSet.GtpSeznamTPRow row)
		{
			string result = string.Empty;

			string ixp = GetStringOfSize(43, "PID:    ", row.ixp.BaseValueTrimmed);
			string vec = GetStringOfSize(110, "Název: ", row.vec.BaseValueTrimmed);
			result = GetStringOfSize(m_CharsOnWidth, "", ixp + vec);
			sw.WriteLine(result);
		}
		/// <summary>
		/// Five cells of 35+80+25+25+25 = 190 characters: change time, author, dat_od, dat_do and
		/// activity text.
		/// </summary>
		private void TpTpLine2(StreamWriter sw, GPpoDataSet.GtpSeznamTPRow row)
		{
			string result = string.Empty;

			string datum = GetStringOfSize(35, "Datum:  ", row.dat_zmena.ToString("dd.MM.yyyy HH:mm:ss"));
			string zmena = GetStringOfSize(80, "Změnu provedl: ", row.zmenu_prov_txt.BaseValueTrimmed);
			string od    = GetStringOfSize(25, "Datum od: ", row.dat_od.ToString("dd.MM.yyyy"));
			string do2   = GetStringOfSize(25, "Datum do: ", row.dat_do.ToString("dd.MM.yyyy"));
			string akt   = GetStringOfSize(25, "Aktivita: ", row.aktivita_txt.BaseValueTrimmed);
			result = GetStringOfSize(m_CharsOnWidth, "", datum + zmena + od + do2 + akt);
			sw.WriteLine(result);
		}
		/// <summary>
		/// Cuts the file name into 170-character chunks. 'Soubor: ' is 8 characters, so the first
		/// chunk fits the 180 cell, and later chunks are indented 8 spaces to sit under it.
		/// Example: a 400-character name prints as 170, 170 and 60.
		/// </summary>
		private void TpTpLine3(StreamWriter sw , GPpoDataSet.GtpSeznamTPRow row)
		{
			string result = string.Empty;

			List<string> lines = new List<string>();
			string soubor = row.soubor.BaseValueTrimmed;
			while (soubor.Length > 0)
			{
				if (soubor.Length > 170)
				{
					lines.Add(soubor.Substring(0, 170));
					soubor = soubor.Substring(170);
				}
				else
				{
					lines.Add(soubor);
					soubor = string.Empty;
				}
			}
			// An empty name still produces a 'Soubor:' line.
			if (lines.Count == 0)
				lines.Add(string.Empty);

			string soub = GetStringOfSize(180, "Soubor: ", lines[0]);
			result = GetStringOfSize(m_CharsOnWidth, "", soub);
			sw.WriteLine(result);
			if (lines.Count > 1)
			{
				for (int i = 1; i < lines.Count; i++)
				{
					sw.WriteLine(new string(' ', 8) + lines[i]);
				}
			}
		}
		/// <summary>
		/// Hash and algorithm in cells of 85 and 40 characters, preferring hash2 over hash1 as the
		/// other tables do.
		/// </summary>
		private void TpTpLine4(StreamWriter sw, GPpoDataSet.GtpSeznamTPRow row)
		{
			string result = string.Empty;

			string hash = string.Empty;
			string hashAlg = string.Empty;
			if (row.hash2.IsNullOrEmpty)
			{
				hash = row.hash1.BaseValueTrimmed;
				hashAlg = row.alg_hash1.BaseValueTrimmed;
			}
			else
			{
				hash = row.hash2.BaseValueTrimmed;
				hashAlg = row.alg_hash2.BaseValueTrimmed;
			}

			string tmpHash = GetStringOfSize(85, "Hash:   ", hash);
			string tmpAlg = GetStringOfSize(40, "Alg: ", hashAlg);

			result = GetStringOfSize(m_CharsOnWidth, "", tmpHash + tmpAlg);
			sw.WriteLine(result);
		}

		/// <summary>
		/// generuje KTP - obalujici protokol
		/// </summary>
		private string GenerujObalujiciProtokol(GString ixp, GPpoTpTypeEnum typProtokolu, Dictionary<string, string> protokoly, GDate odDate, GDate doDate)
		{
			// Builds the enclosing protocol PDF: a title chosen by protocol type, the header, one
			// Line1KTP entry per file in protokoly with a blank line after each, then the footer.
			// Every listed file is opened and hashed here, so each one must already be final;
			// GenerujTP signs them before calling this.
			string pathTempTxt = GTempFiles.CreateTempFile();
			string pathPdfNovyTP = GTempFiles.GetTempDirectory() + Guid.NewGuid().ToString() + ".pdf";

			SetPdfFormat((int)GGDIPrintFormat.PrinterOrientation.Landscape, 7);

			try
			{
				//TEXT FILE
				using (FileStream fs = new FileStream(pathTempTxt, System.IO.FileMode.Create))
				using (StreamWriter sw = new StreamWriter(fs, Encoding.Default))
				{
					// Prijmu_Odeslani and ZmenHistorieSpravy have their own titles. Every other
					// type, including Vsechny, gets the complete-protocol title.
					switch (typProtokolu)
					{
						case GPpoTpTypeEnum.Prijmu_Odeslani:
							sw.WriteLine(string.Format("{0} - Transakční protokol - dokumenty přijaté a odeslané   {1:dd.MM.yyyy}-{2:dd.MM.yyyy}", ixp, odDate.BaseValue, doDate.BaseValue));
							break;
						case GPpoTpTypeEnum.ZmenHistorieSpravy:
							sw.WriteLine(string.Format("{0} - Transakční protokol změn   {1:dd.MM.yyyy}-{2:dd.MM.yyyy}", ixp, odDate.BaseValue, doDate.BaseValue));
							break;
						default:
							sw.WriteLine(string.Format("{0} - Kompletní Transakční Protokol {1:dd.MM.yyyy}-{2:dd.MM.yyyy}", ixp, odDate.BaseValue, doDate.BaseValue));
							break;
					}
					CreateHeader(sw);
					foreach (var item in protokoly)
					{
						sw.WriteLine(Line1KTP(item));
						sw.WriteLine();
					}
					CreateFooter(sw);
				}

				//CONVERT TO PDF
				ConvertTxtToPDF(pathTempTxt, pathPdfNovyTP);

				return pathPdfNovyTP;
			}
			catch (Exception e)
			{
				throw new GException("Chyba při generování protokolu KTP.", e);
			}
			finally
			{
				File.Delete(pathTempTxt);
			}
		}

		/// <summary>
		/// Radek v KTP pro 1 konkretni TP soubor, jeho hash a marku kolik ma MB
		/// </summary>
		/// <param name="kvp">1 polozka v kolekci s klicem cesta k souboru a hodnotou title/popisek</param>
		private string Line1KTP(KeyValuePair<string, string> kvp)
		{
			// Hashes the file with SHA-256 through CountHash. It then builds cells for the title
			// (60), hash (75), algorithm OID (45) and size (12), 192 characters in all, and trims
			// the result.
			string result = string.Empty;

			string hashOid;
			string hash = CountHash(kvp.Key, (GSecServiceCommon.HashAlgEnum)GHashAlgEnum.Sha256, out hashOid);

			int prefixLength = 60;
			string title = "Protokol: " + kvp.Value;
			if (title.Length > prefixLength)
				title = title.Substring(0, prefixLength);
			else
				title = title + new string(' ', prefixLength - title.Length);

			prefixLength = 75;
			string hashH = "HASH: " + hash;
			if (hashH.Length > prefixLength)
				hashH = hashH.Substring(0, prefixLength);
			else
				hashH = hashH + new string(' ', prefixLength - hashH.Length);

			prefixLength = 45;
			hashOid = "ALG: " + hashOid;
			if (hashOid.Length > prefixLength)
				hashOid = hashOid.Substring(0, prefixLength);
			else
				hashOid = hashOid + new string(' ', prefixLength - hashOid.Length);

			string file = string.Empty;
			// The byte count is divided by 1024 twice and rounded to two decimals. Example:
			// 1,572,864 bytes gives 1.5, printed as '[1.5 MB]'. string.Format uses the current
			// culture's decimal separator.
			double MB = (new FileInfo(kvp.Key).Length / 1024.0f / 1024.0f);
			MB = Math.Round(MB, 2);
			prefixLength = 12;
			file = string.Format("[{0} MB]", MB);
			if (file.Length > prefixLength)
				file = file.Substring(0, prefixLength);
			else
				file = file + new string(' ', prefixLength - file.Length);

			result = title + hashH + hashOid + file;
			if (result.Trim().Length > m_CharsOnWidth)
				result = result.Substring(0, m_CharsOnWidth);

			return result.Trim();
		}

		/// <summary>
		/// Naplni data logu objektu s ixp
		/// </summary>
		private void NaplnitDataLoguObjektu(GString ixp, bool newTransaction)
		{
			// Runs gspg_ssl_mkpidevn with the session's LogPorCislo, 0 and ixp. With
			// newTransaction it starts from a fresh server context, commits and disconnects in
			// finally. Without it, commit and disconnect are left to the caller.
			try
			{
				if (newTransaction)
					ReinitServerContext();

				gspg_ssl_mkpidevn proc = new gspg_ssl_mkpidevn();
				proc.SetInParams(SessionInfo.LogPorCislo, 0, ixp);
				proc.Execute();

				if (newTransaction)
					Commit();
			}
			catch (Exception e)
			{
				throw new GException(29500008, 29550002, e);
			}
			finally
			{
				if (newTransaction)
					CondDbDisconnect();
			}
		}

		/// <summary>
		/// Prevedeni dat tabulky gintevn do zaznamu XML pro zapisovaci namespace
		/// </summary>
		private Nsesss3ProtocolDS.Nsesss3ProtocolDataTable GetTransProtNsesss3Data_Objekt(GTransactionLogGeneratorConfig config)
		{
			// Fills the per-log event tables for the object, reads them back and clears them, all
			// inside one GTransactionScope. The read must come after the fill and before the
			// DELETEs. Rows come ordered by dat_evn, which GenerateXmlNsesss3_Objekt relies on for
			// its date range.
			Nsesss3ProtocolDS.Nsesss3ProtocolDataTable dataSet = new Nsesss3ProtocolDS.Nsesss3ProtocolDataTable();
			try
			{
				using (var scope = new GTransactionScope())
				{
					// The fill runs in its own transaction and commits. ReinitServerContext
					// afterwards gives the read a fresh context.
					NaplnitDataLoguObjektu(config.IdObjektu, true);
					ReinitServerContext();
					// Joins event details to events on evn_por_cislo and keeps only categories
					// with priz_gen = 1 and priz_xml = 1 and this session's log number. For each
					// event it also looks up the author name and the subject type text.
					string sqlCmd = @"SELECT
	devn.var_name_txt,
	devn.var_value_txt,
	devn.evn_por_cislo,
	devn.radek,
	sevn.dat_evn,
	sevn.ktg_evn,
	sevn.proces_txt,
	sevn.sxs_subj,
	(SELECT ginszmp.nazev_rf FROM vas.ginszmp ginszmp WHERE ginszmp.ixs_zmp = sevn.zmenu_prov) as zmenu_prov_txt,
    (SELECT gincobj.typ_obj_txt FROM vas.gincobj WHERE gincobj.typ_obj = sevn.typ_subj) as typ_subj_txt 
FROM
	vas.gintevd devn,
	vas.gintevn sevn
WHERE
	devn.evn_por_cislo = sevn.evn_por_cislo
	AND sevn.ktg_evn IN (SELECT ktg_evn FROM vas.gincevn WHERE priz_gen = 1 AND priz_xml = 1)
	AND sevn.log_por_cislo = ?
ORDER BY
	sevn.dat_evn ASC";

					FillDataTable(dataSet, sqlCmd, SessionInfo.LogPorCislo);

					//vyprazdneni gintevd a gintevn
					string sqlCleanCmd = @"DELETE FROM vas.gintevd WHERE log_por_cislo = g_log_por_cislo";
					Database.SQL.Execute(sqlCleanCmd);

					string sqlCleanCmdDetX = @"DELETE FROM vas.gintevn WHERE log_por_cislo = g_log_por_cislo";
					Database.SQL.Execute(sqlCleanCmdDetX);

					// Ends the read with the work tables cleared by the two DELETE statements.
					Commit();
				}
				return dataSet;
			}
			catch (Exception e)
			{
				throw new GException(29500006, 29550003, e);
			}
			finally
			{
				// Disconnects in every case, because this method always reinitialised the context
				// itself.
				CondDbDisconnect();
			}
		}

		/// <summary>
		/// Prevedeni dat tabulky gintevn do zaznamu XML pro zapisovaci namespace
		/// </summary>
		private Nsesss3ProtocolDS.Nsesss3ProtocolDataTable GetTransProtNsesss3Data(GTransactionLogGeneratorConfig config, bool newTransaction)
		{
			// Reads event parameters from ginsevn and gindevn for the configured period, one row
			// per parameter, ordered by event time. With newTransaction it starts a fresh context
			// and disconnects afterwards.
			if (newTransaction)
				ReinitServerContext();

			Nsesss3ProtocolDS.Nsesss3ProtocolDataTable dataSet = new Nsesss3ProtocolDS.Nsesss3ProtocolDataTable();
			try
			{
				// The upper bound moves one day on and is compared with '<=', so events during the
				// last day count. Example: DateDo at midnight of day D becomes midnight of D+1,
				// which includes an event at 17:30 on D.
				GDateTime newDateDo = config.DateDo.AddDays(1);
				string sqlCmd = @"SELECT
	devn.var_name_txt,
	devn.var_value_txt,
	devn.evn_por_cislo,
	devn.radek,
	sevn.dat_evn,
	sevn.ktg_evn,
	sevn.proces_txt,
	sevn.sxs_subj,
	(SELECT ginszmp.nazev_rf FROM vas.ginszmp ginszmp WHERE ginszmp.ixs_zmp = sevn.zmenu_prov) as zmenu_prov_txt,
    (SELECT gincobj.typ_obj_txt FROM vas.gincobj WHERE gincobj.typ_obj = sevn.typ_subj) as typ_subj_txt 
FROM
	vas.gindevn devn,
	vas.ginsevn sevn
WHERE
	devn.evn_por_cislo = sevn.evn_por_cislo
	AND sevn.ktg_evn IN (SELECT ktg_evn FROM vas.gincevn WHERE priz_gen = 1 AND priz_xml = 1)
	AND dat_evn >= ?
	AND dat_evn <= ?
ORDER BY
	sevn.dat_evn ASC";

				FillDataTable(dataSet, sqlCmd, config.DateOd, newDateDo);

				return dataSet;
			}
			catch (Exception e)
			{
				throw new GException(29500003, 29550003, e);
			}
			finally
			{
				if (newTransaction)
					CondDbDisconnect();
			}
		}

		/// <summary>
		/// Zapis zacatku elementu do streamu
		/// </summary>
		/// <param name="writer">Text writer</param>
		/// <param name="name">Jmeno elementu</param>
		/// <param name="prefix">Prefix jmene elementu</param>
		/// <param name="start">Zda zacina element</param>
		private void WriteElementStart(StreamWriter writer, string name, string prefix, bool start)
		{
			// Writes '<prefix:name>' when start is true and '</prefix:name>' otherwise; an empty
			// prefix drops the colon. name and prefix are not escaped, so they must already be
			// valid XML names.
			writer.Write(string.Format("<{2}{0}{1}>", string.IsNullOrEmpty(prefix) ? "" : prefix + ":", name, start ? "" : "/"));
		}

		/// <summary>
		/// Zapis hodnoty elementu do streamu
		/// </summary>
		/// <param name="writer">Text writer</param>
		/// <param name="value">Hodnota elementu</param>
		private void WriteElementValue(StreamWriter writer, string value)
		{
			// Escapes the value with the AntiXSS HTML encoder, so characters such as '<' and '&'
			// in data cannot break the hand-built tags.
			writer.Write(Microsoft.Security.Application.Encoder.HtmlEncode(value));
		}

		/// <summary>
		/// Zapis kompletniho XML elementu pro Namespace trp
		/// </summary>
		/// <param name="writer">Text writer</param>
		/// <param name="name">Jmeno elementu</param>
		/// <param name="value">Hodnota elementu</param>
		private void WriteElementStartTrp(StreamWriter writer, string name, string value = null)
		{
			// With a value this writes a complete element. With null it only opens the element,
			// and the caller must close it with WriteElementEndTrp. An empty string still gives a
			// complete empty element.
			WriteElementStart(writer, name, m_TrpPrefix, true);
			if (value != null)
			{
				WriteElementValue(writer, value);
				WriteElementEndTrp(writer, name);
			}
		}

		/// <summary>
		/// Zapis kompletniho XML elementu pro Namespace ess
		/// </summary>
		/// <param name="writer">Text writer</param>
		/// <param name="name">Jmeno elementu</param>
		/// <param name="value">Hodnota elementu</param>
		private void WriteElementStartEss(StreamWriter writer, string name, string value = null)
		{
			// Same contract as WriteElementStartTrp, using the ess prefix and WriteElementEndEss.
			WriteElementStart(writer, name, m_EssPrefix, true);
			if (value != null)
			{
				WriteElementValue(writer, value);
				WriteElementEndEss(writer, name);
			}
		}

		/// <summary>
		/// Zapis konce elementu pro Namespace trp
		/// </summary>
		/// <param name="writer">Text writer</param>
		/// <param name="name">Jmeno elementu</param>
		private void WriteElementEndTrp(StreamWriter writer, string name)
		{
			// Writes only the closing tag; the opening tag must have been written with the same
			// name and prefix.
			WriteElementStart(writer, name, m_TrpPrefix, false);
		}

		/// <summary>
		/// Zapis konce elementu pro Namespace ess
		/// </summary>
		/// <param name="writer">Text writer</param>
		/// <param name="name">Jmeno elementu</param>
		private void WriteElementEndEss(StreamWriter writer, string name)
		{
			WriteElementStart(writer, name, m_EssPrefix, false);
		}

		/// <summary>
		/// Vytvoreni TP ze zaznamu v tabulce gintevn a gintevd pro objekt
		/// </summary>
		internal string GenerateXmlNsesss3_Objekt(GTransactionLogGeneratorConfig config)
		{
			try
			{
				// Writes the object's transaction log as XML to a new GUID-named file in the
				// element temp path and returns that path. Its data come from
				// GetTransProtNsesss3Data_Objekt, which empties the work tables after reading.
				string generatedProtokol = IGWflCommon.GetEleTempPath() + "\\" + Guid.NewGuid().ToString() + ".xml";

				Nsesss3ProtocolDS.Nsesss3ProtocolDataTable dataSet = GetTransProtNsesss3Data_Objekt(config);

				GExterniSsl isdsService = new GExterniSsl();
				GIntsextDataSet.SeznamRow row = isdsService.Trans_ThisGinisRow();
				// The source id is id_nss of this system's external row when present, otherwise
				// SessionInfo.LicAdr. Both Identifikator blocks use it.
				string zdrojId = (row != null && row.id_nss != null && !row.id_nss.IsNullOrEmpty) ? row.id_nss : SessionInfo.LicAdr;

				// With rows present, the period becomes the first and last event time, which
				// relies on the query's ORDER BY dat_evn. With no rows, the caller's dates are
				// kept. config is changed in place.
				if (dataSet.Rows.Count > 0)
				{
					//cas v kontextu session
					config.DateOd = dataSet.Rows[0].dat_evn;
					config.DateDo = dataSet.Rows[dataSet.Rows.Count - 1].dat_evn;
				}

				// A StreamWriter opened by path writes UTF-8 without a byte order mark, matching
				// the declaration on the next line.
				using (StreamWriter sw = new StreamWriter(generatedProtokol))
				{
					sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
					// The root is opened by hand with the trp and ess declarations, and the final
					// WriteElementEndTrp closes it.
					sw.WriteLine("<trp:TransakcniLogObjektu " +
						"xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' " +
						"xmlns:trp='http://nsess.public.cz/erms_trans/v_01_01' " +
						"xmlns:ess='http://mvcr.cz/ess/v_1.0.0.0' >");

					// TransLogInfo holds the log's own identifier config.IXP, its creation time,
					// period and software data, then the described object with TypObjektuId and
					// IdObjektu.
					WriteElementStartTrp(sw, "TransLogInfo");
					WriteElementStartTrp(sw, "Identifikator");
					WriteElementStartEss(sw, "HodnotaID", config.IXP);
					WriteElementStartEss(sw, "ZdrojID", zdrojId);
					WriteElementEndTrp(sw, "Identifikator");
					WriteElementStartTrp(sw, "DatumVzniku", XmlConvert.ToString(GDatabaseDateTime.Now, XmlDateTimeSerializationMode.Local));
					WriteElementStartTrp(sw, "DatumCasOd", XmlConvert.ToString(config.DateOd, XmlDateTimeSerializationMode.Local));
					WriteElementStartTrp(sw, "DatumCasDo", XmlConvert.ToString(config.DateDo, XmlDateTimeSerializationMode.Local));
					WriteElementStartTrp(sw, "Software", string.Format("GINIS - {0}", ApplicationInfo.Faze));
					WriteElementStartTrp(sw, "VerzeSoftware", string.Format("{0} [{1}.{2}.{3}]",
						ApplicationInfo.Revize, SessionInfo.VerzeDb, SessionInfo.SubVerzeDb, SessionInfo.RevizeAdz));

					// Informace o objekce
					WriteElementStartTrp(sw, "Objekt");
					WriteElementStartTrp(sw, "TypObjektu");
					WriteElementStartTrp(sw, "TypObjektuText", config.TypObjektuId.ToString());
					WriteElementEndTrp(sw, "TypObjektu");
					WriteElementStartTrp(sw, "Identifikator");
					WriteElementStartEss(sw, "HodnotaID", config.IdObjektu);
					WriteElementStartEss(sw, "ZdrojID", zdrojId);
					WriteElementEndTrp(sw, "Identifikator");
					WriteElementEndTrp(sw, "Objekt");

					WriteElementEndTrp(sw, "TransLogInfo");

					WriteElementStartTrp(sw, "Udalosti");
					Nsesss3ProtocolDS.Nsesss3ProtocolRow lastRow = null;

					// Rows arrive one per parameter, and consecutive rows with the same
					// evn_por_cislo form one Udalost. When the number changes, the open
					// ParametryUdalosti and Udalost are closed and a new event begins, so the rows
					// of one event must be adjacent. Example: numbers 5, 5, 7 give event 5 with
					// two parameters, then event 7 with one.
					for (int i = 0; i < dataSet.Rows.Count; ++i)
					{
						Nsesss3ProtocolDS.Nsesss3ProtocolRow subRow = dataSet.Rows[i];

						if (lastRow == null || lastRow.evn_por_cislo != subRow.evn_por_cislo)
						{
							// Zacitame novy event
							if (lastRow != null)
							{
								WriteElementEndTrp(sw, "ParametryUdalosti");
								WriteElementEndTrp(sw, "Udalost");
							}

							WriteElementStartTrp(sw, "Udalost");
							WriteElementStartTrp(sw, "Poradi", subRow.evn_por_cislo.ToString());

							//Element DatumVzniku udavající datum a čas vzniku obsahujícího elementu ("2015-04-01T15:53:52+02:00")
							WriteElementStartTrp(sw, "DatumVzniku", XmlConvert.ToString(subRow.dat_evn, XmlDateTimeSerializationMode.Local));
							WriteElementStartTrp(sw, "provedlKdo", subRow.zmenu_prov_txt);
							WriteElementStartTrp(sw, "TypUdalosti");
							WriteElementStartTrp(sw, "TypUdalostiText", subRow.proces_txt);
							WriteElementEndTrp(sw, "TypUdalosti");
							WriteElementStartTrp(sw, "ParametryUdalosti");

						}

						WriteElementStartTrp(sw, "ParametrUdalosti");
						WriteElementStartTrp(sw, "NazevParametru", subRow.var_name_txt);
						WriteElementStartTrp(sw, "HodnotaParametru", subRow.var_value_txt);
						WriteElementEndTrp(sw, "ParametrUdalosti");

						lastRow = subRow;
					}

					// Closes the last open event. With no rows nothing is open, and Udalosti stays
					// empty.
					if (lastRow != null)
					{
						WriteElementEndTrp(sw, "ParametryUdalosti");
						WriteElementEndTrp(sw, "Udalost");
					}

					WriteElementEndTrp(sw, "Udalosti");

					WriteElementEndTrp(sw, "TransakcniLogObjektu");
				}

				return generatedProtokol;
			}
			catch (Exception e)
			{
				throw new GException(29500007, 29550002, e);
			}
		}

		/// <summary>
		/// Vytvoreni TP ze zaznamu v tabulkach ginsevn a gindevn za obdobi
		/// </summary>
		internal string GenerateXmlNsesss3WriteText(GTransactionLogGeneratorConfig config)
		{
			try
			{
				// Writes the system-wide log for the configured period as XML with the same event
				// structure as GenerateXmlNsesss3_Objekt. Here each Udalost ends with its own
				// Objekt block. The period in TransLogInfo is the configured one, not the event
				// times.
				string generatedProtokol = IGWflCommon.GetEleTempPath() + "\\" + Guid.NewGuid().ToString() + ".xml";

				Nsesss3ProtocolDS.Nsesss3ProtocolDataTable dataSet = GetTransProtNsesss3Data(config, true);

				GExterniSsl isdsService = new GExterniSsl();
				GIntsextDataSet.SeznamRow row = isdsService.Trans_ThisGinisRow();
				string zdrojId = (row != null && row.id_nss != null && !row.id_nss.IsNullOrEmpty) ? row.id_nss : SessionInfo.LicAdr;

				using (StreamWriter sw = new StreamWriter(generatedProtokol))
				{
					// Od 5.26 už je výstupní kódování UTF-8
					sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
					sw.WriteLine("<trp:TransakcniLogSystemu " +
						"xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' " +
						"xmlns:trp='http://nsess.public.cz/erms_trans/v_01_01' " +
						"xmlns:ess='http://mvcr.cz/ess/v_1.0.0.0' >");

					WriteElementStartTrp(sw, "TransLogInfo");
					WriteElementStartTrp(sw, "Identifikator");
					WriteElementStartEss(sw, "HodnotaID", config.IXP);
					WriteElementStartEss(sw, "ZdrojID", zdrojId);
					WriteElementEndTrp(sw, "Identifikator");
					WriteElementStartTrp(sw, "DatumVzniku", XmlConvert.ToString(GDatabaseDateTime.Now, XmlDateTimeSerializationMode.Local));
					WriteElementStartTrp(sw, "DatumCasOd", XmlConvert.ToString(config.DateOd, XmlDateTimeSerializationMode.Local));
					WriteElementStartTrp(sw, "DatumCasDo", XmlConvert.ToString(config.DateDo, XmlDateTimeSerializationMode.Local));
					WriteElementStartTrp(sw, "Software", string.Format("GINIS - {0}", ApplicationInfo.Faze));
					WriteElementStartTrp(sw, "VerzeSoftware", string.Format("{0} [{1}.{2}.{3}]",
						ApplicationInfo.Revize, SessionInfo.VerzeDb, SessionInfo.SubVerzeDb, SessionInfo.RevizeAdz));

					WriteElementEndTrp(sw, "TransLogInfo");

					WriteElementStartTrp(sw, "Udalosti");
					Nsesss3ProtocolDS.Nsesss3ProtocolRow lastRow = null;

					for (int i = 0; i < dataSet.Rows.Count; ++i)
					{
						Nsesss3ProtocolDS.Nsesss3ProtocolRow subRow = dataSet.Rows[i];

						if (lastRow == null || lastRow.evn_por_cislo != subRow.evn_por_cislo)
						{
							// Zacitame novy event
							if (lastRow != null)
							{
								// The Objekt block is written from lastRow when its event closes,
								// after the parameters. The subject fields are the same on every
								// row of one event, so the last row carries them.
								WriteElementEndTrp(sw, "ParametryUdalosti");

								WriteElementStartTrp(sw, "Objekt");
								WriteElementStartTrp(sw, "TypObjektu");
								WriteElementStartTrp(sw, "TypObjektuText", lastRow.typ_subj_txt);
								WriteElementEndTrp(sw, "TypObjektu");
								WriteElementStartTrp(sw, "Identifikator");
								WriteElementStartEss(sw, "HodnotaID", lastRow.sxs_subj);
								WriteElementStartEss(sw, "ZdrojID", zdrojId);
								WriteElementEndTrp(sw, "Identifikator");
								WriteElementEndTrp(sw, "Objekt");

								WriteElementEndTrp(sw, "Udalost");
							}

							WriteElementStartTrp(sw, "Udalost");
							WriteElementStartTrp(sw, "Poradi", subRow.evn_por_cislo.ToString());

							//Element DatumVzniku udavající datum a čas vzniku obsahujícího elementu ("2015-04-01T15:53:52+02:00")
							WriteElementStartTrp(sw, "DatumVzniku", XmlConvert.ToString(subRow.dat_evn, XmlDateTimeSerializationMode.Local));
							WriteElementStartTrp(sw, "provedlKdo", subRow.zmenu_prov_txt);
							WriteElementStartTrp(sw, "TypUdalosti");
							WriteElementStartTrp(sw, "TypUdalostiText", subRow.proces_txt);
							WriteElementEndTrp(sw, "TypUdalosti");
							WriteElementStartTrp(sw, "ParametryUdalosti");
						}

						WriteElementStartTrp(sw, "ParametrUdalosti");
						WriteElementStartTrp(sw, "NazevParametru", subRow.var_name_txt);
						WriteElementStartTrp(sw, "HodnotaParametru", subRow.var_value_txt);
						WriteElementEndTrp(sw, "ParametrUdalosti");

						lastRow = subRow;
					}

					// The last event closes the same way, including its Objekt block.
					if (lastRow != null)
					{
						WriteElementEndTrp(sw, "ParametryUdalosti");

						WriteElementStartTrp(sw, "Objekt");
						WriteElementStartTrp(sw, "TypObjektu");
						WriteElementStartTrp(sw, "TypObjektuText", lastRow.typ_subj_txt);
						WriteElementEndTrp(sw, "TypObjektu");
						WriteElementStartTrp(sw, "Identifikator");
						WriteElementStartEss(sw, "HodnotaID", lastRow.sxs_subj);
						WriteElementStartEss(sw, "ZdrojID", zdrojId);
						WriteElementEndTrp(sw, "Identifikator");
						WriteElementEndTrp(sw, "Objekt");

						WriteElementEndTrp(sw, "Udalost");
					}

					WriteElementEndTrp(sw, "Udalosti");

					WriteElementEndTrp(sw, "TransakcniLogSystemu");
				}

				return generatedProtokol;
			}
			catch (Exception e)
			{
				throw new GException(29500004, 29550002, e);
			}
		}
		/// <summary>
		/// Writes the system log with LINQ to XML elements streamed between hand-written root and
		/// Udalosti tags. Each finished Udalost is serialised with ToString when the next event
		/// starts, so only one event is built at a time. Here ZdrojID is a fixed literal instead of
		/// the looked-up source id, and the root tag also carries xsi:schemaLocation.
		/// </summary>
		public string GenerateXmlNsesss3WriteTextLinq(GTransactionLogGeneratorConfig config)
		{
			try
			{
				string generatedProtokol = IGWflCommon.GetEleTempPath() + "\\" + Guid.NewGuid().ToString() + ".xml";

				Nsesss3ProtocolDS.Nsesss3ProtocolDataTable dataSet = GetTransProtNsesss3Data(config, true);

				using (StreamWriter sw = new StreamWriter(generatedProtokol))
				{
					XNamespace trp = @"http://nsess.public.cz/erms_trans/v_01_01";
					XNamespace ess = @"http://mvcr.cz/ess/v_1.0.0.0";
					sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
					// root is never written itself. It only gives the built elements a parent that
					// declares trp and ess, and its start tag is written by hand below.
					XElement root = new XElement(trp + "TransakcniLogSystemu", new XAttribute(XNamespace.Xmlns + "trp", trp), new XAttribute(XNamespace.Xmlns + "ess", ess));
					sw.WriteLine("<trp:TransakcniLogSystemu " +
						"xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' " +
						"xmlns:trp='http://nsess.public.cz/erms_trans/v_01_01' " +
						"xmlns:ess='http://mvcr.cz/ess/v_1.0.0.0' " +
						"xsi:schemaLocation='http://nsess.public.cz/erms_trans/v_01_01 TransakcniProtokolNavrh_verze1.7.xsd'>");

					XElement logInfo = new XElement(trp + "TransLogInfo",
						new XElement(ess + "Identifikator",
							new XElement(ess + "HodnotaID", config.IXP),
							new XElement(ess + "ZdrojID", "GINIS")),
						new XElement(trp + "DatumVzniku", XmlConvert.ToString(GDatabaseDateTime.Now, XmlDateTimeSerializationMode.Local)),
						new XElement(trp + "DatumCasOd", XmlConvert.ToString(config.DateOd, XmlDateTimeSerializationMode.Local)),
						new XElement(trp + "DatumCasDo", XmlConvert.ToString(config.DateDo, XmlDateTimeSerializationMode.Local)),
						new XElement(trp + "Software", ApplicationInfo.Faze),
						new XElement(trp + "VerzeSoftware", ApplicationInfo.Revize),
						new XElement(trp + "DoplnujiciData",
							new XElement("VerzeDatabaze", SessionInfo.VerzeDb + "." + SessionInfo.SubVerzeDb)
						)
					);
					root.Add(logInfo);
					sw.Write(logInfo.ToString());

					sw.WriteLine("<trp:Udalosti>");
					XElement udalostiElement = null;

					XElement parametryUdalostiElement = new XElement(trp + "ParametryUdalosti");
					root.Add(parametryUdalostiElement);

					// null differs from every evn_por_cislo, so the first row always starts an
					// event.
					int? lastEvnPorCislo = null;

					foreach (Nsesss3ProtocolDS.Nsesss3ProtocolRow subRow in dataSet)
					{
						if (lastEvnPorCislo != subRow.evn_por_cislo)
						{
							// Writes the finished event, then removes root's children so it drops
							// out of the tree before the next event is built.
							if (udalostiElement != null) 
							{
								sw.Write(udalostiElement.ToString());
								root.RemoveNodes();
							}

							udalostiElement = new XElement(trp + "Udalost",
								new XElement(trp + "Poradi", subRow.evn_por_cislo),
								new XElement(trp + "DatumVzniku", XmlConvert.ToString(subRow.dat_evn, XmlDateTimeSerializationMode.Local)),
								new XElement(trp + "provedlKdo", subRow.zmenu_prov_txt),
								new XElement(trp + "TypUdalosti",
									new XElement(trp + "TypUdalostiText", subRow.proces_txt)
								),
								new XElement(trp + "Objekt",
									new XElement(trp + "TypObjektu",
										new XElement(trp + "TypObjektuText", subRow.typ_subj_txt)
									),
									new XElement(ess + "Identifikator",
										new XElement(ess + "HodnotaID", subRow.sxs_subj),
										new XElement(ess + "ZdrojID", "GINIS")
									)
								)
							);

							root.Add(udalostiElement);
							lastEvnPorCislo = subRow.evn_por_cislo;

							parametryUdalostiElement = new XElement(trp + "ParametryUdalosti");
							udalostiElement.Add(parametryUdalostiElement);
						}

						// Each row adds one ParametrUdalosti to the current event's
						// ParametryUdalosti.
						parametryUdalostiElement.Add(
							new XElement(trp + "ParametrUdalosti",
								new XElement(trp + "NazevParametru", subRow.var_name_txt),
								new XElement(trp + "HodnotaParametru", subRow.var_value_txt)
							));
					}

					if (udalostiElement != null)
					{
						sw.Write(udalostiElement.ToString());
					}

					// Closing tags are written by hand to match the hand-written openings.
					sw.WriteLine("</trp:Udalosti>");
					sw.WriteLine("</trp:TransakcniLogSystemu>");
				}

				return generatedProtokol;
			}
			catch (Exception e)
			{
				throw new GException(29500005, 29550002, e);
			}
		}
		/// <summary>
		/// Streams the system log through an XmlWriter. TransLogInfo and each Udalost are built as
		/// XElements and written with WriteTo, and an event is written when the next one begins.
		/// The root is in the trp namespace, while its child elements are created without a
		/// namespace, and date values go to XElement directly rather than through XmlConvert.
		/// </summary>
		public string GenerateXmlNsesss3XmlWriterLinq(GTransactionLogGeneratorConfig config)
		{
			try
			{
				string generatedProtokol = IGWflCommon.GetEleTempPath() + "\\" + Guid.NewGuid().ToString() + ".xml";

				Nsesss3ProtocolDS.Nsesss3ProtocolDataTable dataSet = GetTransProtNsesss3Data(config, true);

				using (XmlWriter writer = XmlWriter.Create(generatedProtokol))
				{
					// Podobný zápis pro vytvoření document elementu
					writer.WriteStartElement("TransakcniLogSystemu", @"http://nsess.public.cz/erms_trans/v_01_01");

					// Následující element(y) mohou být rovnou přidány do dokumentu
					XElement logInfo = new XElement("TransLogInfo",
						new XElement("Identifikator",
							new XElement("HodnotaID", config.IXP),
							new XElement("ZdrojID", "GINIS")),
						new XElement("DatumVzniku", GDatabaseDateTime.Now),
						new XElement("DatumCasOd", config.DateOd),
						new XElement("DatumCasDo", config.DateDo),
						new XElement("Software", ApplicationInfo.Faze),
						new XElement("VerzeSoftware", ApplicationInfo.Revize),
						new XElement("DoplnujiciData",
							new XElement("VerzeDatabaze", SessionInfo.VerzeDb + "." + SessionInfo.SubVerzeDb)
						)
					);
					logInfo.WriteTo(writer);

					XElement udalostiElement = null;

					XElement parametryUdalostiElement = new XElement("ParametryUdalosti");
					int? lastEvnPorCislo = null;

					foreach (Nsesss3ProtocolDS.Nsesss3ProtocolRow subRow in dataSet)
					{
						if (lastEvnPorCislo != subRow.evn_por_cislo)
						{
							// Zapišeme předchozí událost
							if (udalostiElement != null)
							{
								udalostiElement.WriteTo(writer);
								// Flush pushes each written event through to the file, so finished
								// events do not build up in the writer's buffer.
								writer.Flush();
							}

							udalostiElement = new XElement("Udalost",
								new XElement("Poradi", subRow.evn_por_cislo),
								new XElement("DatumVzniku", subRow.dat_evn),
								new XElement("provedlKdo", subRow.zmenu_prov_txt),
								new XElement("TypUdalosti",
									new XElement("TypUdalostiText", subRow.proces_txt)
								),
								new XElement("Objekt",
									new XElement("TypObjektu",
										new XElement("TypObjektuText", subRow.typ_subj_txt)
									),
									new XElement("Identifikator",
										new XElement("HodnotaID", subRow.sxs_subj),
										new XElement("ZdrojID", "GINIS")
									)
								)
							);

							lastEvnPorCislo = subRow.evn_por_cislo;

							parametryUdalostiElement = new XElement("ParametryUdalosti");
							udalostiElement.Add(parametryUdalostiElement);
						}

						parametryUdalostiElement.Add(
							new XElement("ParametrUdalosti",
								new XElement("NazevParametru", subRow.var_name_txt),
								new XElement("HodnotaParametru", subRow.var_value_txt)
							));
					}

					// Zapis posledni vysledek
					if (udalostiElement != null)
					{
						// The last event is written here, because no later row triggers its
						// output.
						udalostiElement.WriteTo(writer);
					}
				}

				return generatedProtokol;
			}
			catch (Exception e)
			{
				throw new GException(29500002, 29550002, e);
			}
		}


		/// <summary>
		/// Overload that runs the whole filing in its own transaction.
		/// </summary>
		public void GenerujTransakcniProtokol(GTransactionLogGeneratorConfig config)
		{
			GenerujTransakcniProtokol(config, true);
		}

		/// <summary>
		/// Generates, signs and files the PDF protocols in this order: unique names, new PID,
		/// GenerujTP, registration as the system's own document, attachments, the enclosing
		/// protocol as image, optional insertion into a spis, and a record through
		/// VlozProtokolDoDB. With newTransaction the work commits at the end and disconnects in
		/// finally. Any exception calls Rollback and is rethrown unchanged.
		/// </summary>
		public void GenerujTransakcniProtokol(GTransactionLogGeneratorConfig config, bool newTransaction)
		{
			try
			{
				// A null config returns without doing anything.
				if (config == null)
					return;
				//aby se generovaly unikatni nazvy TP
				string dateNow = DateTime.Now.ToString("yyyyMMdd HHmmss");
				// Inserts ' ' plus the yyyyMMdd HHmmss stamp before the extension, so 'TP.pdf'
				// becomes 'TP <stamp>.pdf'. Nazev gets the same stamp, so runs in different
				// seconds get distinct names.
				config.FileName = Path.GetFileNameWithoutExtension(config.FileName) + " " + dateNow + Path.GetExtension(config.FileName);
				config.Nazev = config.Nazev + " " + dateNow;

				//IXP
				GDetSslspid dsidService = new GDetSslspid();
				// The PID must exist before GenerujTP, which prints it in every title, and before
				// the document is registered under it.
				config.IXP = dsidService.GeneratePid(false);

				GenerujTP(config);

				// The context is reinitialised after the files are generated and before the first
				// database write of the filing.
				if (newTransaction)
					ReinitServerContext();

				PodaniProtokoluJakoVlastniPisemnost(config);

				VlozProtokolyJakoPrilohy(m_FilesToAdd, config);

				// Keeps the ixb of the inserted enclosing protocol, which the record below needs.
				config.IXB = VlozKTPANastavFormu(config);

				//logika vkladani spisu v WFL
				string vlospityp = Configuration.GetDatabaseParameter("par_vlospityp", "").Trim();
				string vlospifun = Configuration.GetDatabaseParameter("par_vlospifun", "").Trim();
				// The protocol is inserted into a spis only when par_vlospityp and par_vlospifun
				// are both non-empty and DohledejSpisSTypemZalozenyUzivatelem finds one. Otherwise
				// the protocol stays on its own.
				if (vlospifun != "" && vlospityp != "")
				{
					//dohledani spisu
					m_Log.Log("Dohledani spisu do kterého se má vložit...");
					GString ixpSpisu = new GTransakcniProtokol().DohledejSpisSTypemZalozenyUzivatelem(vlospityp, vlospifun, true);
					if (ixpSpisu != null && !ixpSpisu.IsNullOrEmpty)
					{
						m_Log.Log("Spis dohledán " + ixpSpisu);
						new GDetWflspid().VlozitDokumentDoSpisuWfl(ixpSpisu, config.IXP, GDateTime.Null, true);
						m_Log.Log("Dokument " + config.IXP + " vložen do spisu " + ixpSpisu);
					}
				}

				// The record carries the period, type, new PID, ixb, stamped file name and stamped
				// Nazev.
				GPpoItem item = new GPpoItem(config.DateOd, config.DateDo, config.TypProtokolu, "", "");
				item.Ixp = config.IXP;
				item.Ixb = config.IXB;
				item.FileName = config.FileName;
				item.Nazev = config.Nazev;
				new GTransakcniProtokol().VlozProtokolDoDB(item, false);

				if (newTransaction)
					Commit();
			}
			catch (Exception)
			{
				// Rollback runs on every failure, also when newTransaction is false.
				Rollback();
				throw;
			}
			finally
			{
				if (newTransaction)
					CondDbDisconnect();
			}
		}

		/// <summary>
		/// Overload that runs the XML filing in its own transaction.
		/// </summary>
		public void GenerujTransakcniProtokol_Xml(GTransactionLogGeneratorConfig config)
		{
			GenerujTransakcniProtokol_Xml(config, true);
		}

		/// <summary>
		/// XML variant. For JenXml only the XML is produced and returned in config.Protocol. For
		/// other types the XML parts are listed in an enclosing PDF and filed the same way as the
		/// PDF protocols.
		/// </summary>
		public void GenerujTransakcniProtokol_Xml(GTransactionLogGeneratorConfig config, bool newTransaction)
		{
			try
			{
				if (config == null)
					return;


				if (config.TypProtokolu == GPpoTpTypeEnum.JenXml)
				{ 
					List<string> generatedProtokol = new GTransactionLogFileGenerator().GenerateTransactionLog_XML(config);

					// JenXml expects exactly one generated file; its bytes go to config.Protocol
					// and nothing is filed or recorded. Zero or several files raise a GException.
					if (generatedProtokol.Count == 1)
					{
						config.Protocol = GIOSupport.FileToBytes(generatedProtokol[0]);
						return;
					}
					else
						throw new GException(29500009, 29550004);
				}

				//aby se generovaly unikatni nazvy TP
				GetPpoSigInfo(config);

				// Signing data is loaded just before this, so a missing certificate stops the run
				// before a PID is taken.
				string dateNow = DateTime.Now.ToString("yyyyMMdd HHmmss");
				config.Nazev = config.Nazev + " " + dateNow;

				//IXP
				GDetSslspid dsidService = new GDetSslspid();
				config.IXP = dsidService.GeneratePid(false);

				// Parts are titled with a counter that starts at 1, in the order the generator
				// returns them.
				int tpFileCounter = 1;
				foreach (string xmlFile in new GTransactionLogFileGenerator().GenerateTransactionLog_XML(config))
				{
					m_FilesToAdd.Add(xmlFile, "Transakční protokol část " + tpFileCounter.ToString());
					tpFileCounter++;
				}

				config.KompletniTPFile = GenerujObalujiciProtokol(config.IXP, config.TypProtokolu, m_FilesToAdd, config.DateOd, config.DateDo);
				// The stored file name always ends in .pdf, because the filed main document is the
				// enclosing PDF.
				config.FileName = Path.GetFileNameWithoutExtension(config.FileName) + " " + dateNow + ".pdf";

				if (newTransaction)
					ReinitServerContext();

				PodaniProtokoluJakoVlastniPisemnost(config);

				VlozProtokolyJakoPrilohy(m_FilesToAdd, config);

				// Inserts the enclosing PDF under config.IXB as it currently stands and stores the
				// new ixb.
				config.IXB = VlozXmlKTPANastavFormu(config);

				//logika vkladani spisu v WFL
				string vlospityp = Configuration.GetDatabaseParameter("par_vlospityp", "").Trim();
				string vlospifun = Configuration.GetDatabaseParameter("par_vlospifun", "").Trim();
				if (vlospifun != "" && vlospityp != "")
				{
					//dohledani spisu
					m_Log.Log("Dohledani spisu do kterého se má vložit...");
					GString ixpSpisu = new GTransakcniProtokol().DohledejSpisSTypemZalozenyUzivatelem(vlospityp, vlospifun, true);
					if (ixpSpisu != null && !ixpSpisu.IsNullOrEmpty)
					{
						m_Log.Log("Spis dohledán " + ixpSpisu);
						new GDetWflspid().VlozitDokumentDoSpisuWfl(ixpSpisu, config.IXP, GDateTime.Null, true);
						m_Log.Log("Dokument " + config.IXP + " vložen do spisu " + ixpSpisu);
					}
				}

				GPpoItem item = new GPpoItem(config.DateOd, config.DateDo, config.TypProtokolu, "", "");
				item.Ixp = config.IXP;
				item.Ixb = config.IXB;
				item.FileName = config.FileName;
				item.Nazev = config.Nazev;
				new GTransakcniProtokol().VlozProtokolDoDB(item, false);

				if (newTransaction)
					Commit();
			}
			catch (Exception)
			{
				Rollback();
				throw;
			}
			finally
			{
				if (newTransaction)
					CondDbDisconnect();
			}
		}

		/// <summary>
		/// Pouze vytvoreni dokumentu
		/// </summary>
		private void GenerujTP(GTransactionLogGeneratorConfig config)
		{
			// Starts from an empty file list, so only this run's files are listed and attached.
			// Loading the signing data then throws before anything is written if no usable
			// certificate is found.
			m_FilesToAdd.Clear();
			
			GetPpoSigInfo(config);

			// The algorithm and its OID are fixed to SHA-256, the same algorithm Line1KTP uses.
			config.HashAlg = GHashAlgEnum.Sha256.ToString();
			config.HashOid = new GHash(null).GetHashOID(GHashAlgEnum.Sha256);

			#region Generovani TP

			// The administration protocol depends only on its flag, not on TypProtokolu.
			if (config.GenerateTpHistAdm)
			{
				//protokol o zmenach v administraci
				config.TpHistAdmFile = GenerujTpHistAdm(config.DateOd, config.DateDo, config.IXP, config.CreateDataFiles);
				// Each protocol is signed in place before it is listed, so the hashes in the
				// enclosing protocol cover the signed files. Listed files use AddTsPrilohy for the
				// time stamp; the enclosing protocol uses AddTs.
				PodepisProtokol(config.TpHistAdmFile, config.Otisk, config.AddTsPrilohy);
				m_FilesToAdd.Add(config.TpHistAdmFile, "Transakční protokol správy systému");
			}

			//TP dle zvoleneho typu P+O, Zmeny v administrative, vsechny
			if (config.TypProtokolu == GPpoTpTypeEnum.Vsechny || config.TypProtokolu == GPpoTpTypeEnum.PZZ)
			{
				// Vsechny and PZZ produce every flagged protocol: change history, received, sent,
				// and the list of generated protocols.
				if (config.GenerateTpHistZmen)
				{
					//protokol o zmenach v administrative
					config.TpHistZmenFile = GenerujTpHistZmen(config.DateOd, config.DateDo, config.IXP, config.CreateDataFiles);
					PodepisProtokol(config.TpHistZmenFile, config.Otisk, config.AddTsPrilohy);
					m_FilesToAdd.Add(config.TpHistZmenFile, "Transakční protokol historie změn");
				}

				if (config.GenerateTpPrijmu)
				{
					//protokol dokumenty prijate
					config.TpPrijmuFile = GenerujTpPrijmu(config.DateOd, config.DateDo, config.IXP, config.CreateDataFiles);
					PodepisProtokol(config.TpPrijmuFile, config.Otisk, config.AddTsPrilohy);
					m_FilesToAdd.Add(config.TpPrijmuFile, "Transakční protokol dokumenty přijaté");
				}

				if (config.GenerateTpOdeslani)
				{
					//protokol dokumenty odeslane
					config.TpOdeslaniFile = GenerujTpOdeslani(config.DateOd, config.DateDo, config.IXP, config.CreateDataFiles);
					PodepisProtokol(config.TpOdeslaniFile, config.Otisk, config.AddTsPrilohy);
					m_FilesToAdd.Add(config.TpOdeslaniFile, "Transakční protokol dokumenty odeslané");
				}

				if (config.GenerateTpPrehledTp)
				{
					//protokol o vygenerovaných TP
					config.TpPrehledTpFile = GenerujTpVygenerovaneTP(config.IXP, config.CreateDataFiles);
					PodepisProtokol(config.TpPrehledTpFile, config.Otisk, config.AddTsPrilohy);
					m_FilesToAdd.Add(config.TpPrehledTpFile, "Transakční protokol vygenerované protokoly");
				}
			}
			else switch (config.TypProtokolu)
			{
				// ZmenHistorieSpravy adds only the history protocol and Prijmu_Odeslani only
				// received and sent. Other types add nothing beyond the administration protocol.
				case GPpoTpTypeEnum.ZmenHistorieSpravy:
					if (config.GenerateTpHistZmen)
					{
						//protokol o zmenach v administrative
						config.TpHistZmenFile = GenerujTpHistZmen(config.DateOd, config.DateDo, config.IXP, config.CreateDataFiles);
						PodepisProtokol(config.TpHistZmenFile, config.Otisk, config.AddTsPrilohy);
						m_FilesToAdd.Add(config.TpHistZmenFile, "Transakční protokol historie změn");
					}
					break;
				case GPpoTpTypeEnum.Prijmu_Odeslani:
					if (config.GenerateTpPrijmu)
					{
						//protokol dokumenty prijate
						config.TpPrijmuFile = GenerujTpPrijmu(config.DateOd, config.DateDo, config.IXP, config.CreateDataFiles);
						PodepisProtokol(config.TpPrijmuFile, config.Otisk, config.AddTsPrilohy);
						m_FilesToAdd.Add(config.TpPrijmuFile, "Transakční protokol dokumenty přijaté");
					}

					if (config.GenerateTpOdeslani)
					{
						//protokol dokumenty odeslane
						config.TpOdeslaniFile = GenerujTpOdeslani(config.DateOd, config.DateDo, config.IXP, config.CreateDataFiles);
						PodepisProtokol(config.TpOdeslaniFile, config.Otisk, config.AddTsPrilohy);
						m_FilesToAdd.Add(config.TpOdeslaniFile, "Transakční protokol dokumenty odeslané");
					}
					break;
			}
			//obalujici protokol
			config.KompletniTPFile = GenerujObalujiciProtokol(config.IXP, config.TypProtokolu, m_FilesToAdd, config.DateOd, config.DateDo);
			PodepisProtokol(config.KompletniTPFile, config.Otisk, config.AddTs);

			#endregion
		}

		#region Vlastni metody
		/// <summary>
		/// Vlozeni nove vlastni pisemnosti s interni prilohou
		/// </summary>
		public void PodaniProtokoluJakoVlastniPisemnost(GTransactionLogGeneratorConfig config)
		{
			// Registers config.IXP as the system's own document named config.Nazev with
			// config.FileName, at the intake point from ppo_sppl. When CJ_pool is set, it then
			// calls ZalozCj. Every failure comes back as a GException; a ZalozCj failure ends up
			// wrapped twice.
			GString unPodatelna = default(GString), unNazevPodatelny = default(GString);
			GInt16 unRok = default(GInt16);
			GInt32 unPorCislo = default(GInt32);

			try
			{
				string cssStr = Configuration.GetDatabaseParameter("ppo_sppl", "").Trim();
				// The appended comma guarantees at least two parts. Example: '' gives ['', ''],
				// 'R' gives ['R', ''], and 'R,P' gives ['R', 'P', '']. Index 1 exists in every
				// case.
				string[] podatelnaList = (cssStr + ",").Split(',');

				//podatelna v GINISu, kterou vlozime jako podaci misto
				GString cssRegion = new GString(podatelnaList[0]);
				GString cssPodatelna = new GString(podatelnaList[1]);

				//typ dokumentu, kterym vlozeny protokol zaindexujeme
				GString typDok = Configuration.GetDatabaseParameter("ppo_typdok", "");
				// An empty ppo_typdok falls back to the built-in type id.
				typDok = typDok.IsNullOrEmpty ? new GString("00000400000G") : typDok;

				bool CJ_pool = false;
				string ssl_cj_pridel = Configuration.GetDatabaseParameter("ssl_cj_pridel").Trim();

				// CJ_pool needs all three: ssl_rad_cj_vytv nonzero, ssl_cj_pridel equal to '10' or
				// '20', and exactly one type row for typDok with s_gen_cj = 1.
				if (Configuration.GetDatabaseParameter("ssl_rad_cj_vytv", 0) != 0)
				{
					if (ssl_cj_pridel == "10" || ssl_cj_pridel == "20")
					{
						if (!typDok.IsNullOrEmpty)
						{
							SeznamTypuPisemnostiDataSet.SeznamTypuPisemnostiDataTable stpds =
								new GSslstyp().SeznamTypuPisemnosti(new GFilter<ColSslstyp>(ColSslstyp.C_styp, OperatorEnum.Equal, typDok)).SeznamTypuPisemnosti;

							if (stpds.Rows.Count == 1 && stpds.Rows[0].s_gen_cj == 1)
							{
								CJ_pool = true;
							}
						}
					}
				}

				GInt16 typUtv = new GDetWflspid().GetStUtajIdDleIxsTypu(typDok);

				// The returned time is later passed to ZalozCj.
				GDateTime datum = new GDetSslspid().PodaniVlastniPisemnosti(config.IXP, GString.Null, config.Nazev, typDok, typUtv,
					cssRegion, cssPodatelna, config.Nazev, config.FileName, GString.Null, GInt32.Null, GInt32.Null, GInt32.Null, GString.Null, GString.Null, GString.Null, new GDateTime(DateTime.Now), false);

				if (CJ_pool)
				{
					//inicializace procedury
					new GSSLInit().InitProcedure();
					GWflsdcj wsc = new GWflsdcj();

					//vlozeni cislane rady
					try
					{
						wsc.ZalozCj(config.IXP, datum, GInt16.Null, GString.Null, GInt32.Null, ref unPodatelna, ref unRok, ref unNazevPodatelny, ref unPorCislo);
					}
					catch (Exception e)
					{
						throw new GException(21900038, 29350012, e);
					}
				}
			}
			catch (Exception e)
			{
				throw new GException(29300004, 29350012, e);
			}
		}

		/// <summary>
		/// pripojeni souboru jako vlastni elektronickou prilohu k pisemnosti o ixp PPO (nebo jakekoli jine)
		/// </summary>
		/// <param name="filesToAdd">kolekce souboru pro pripojeni: key=cesta k souboru, value=title/popisek</param>
		/// <param name="cfg"></param>
		private void VlozProtokolyJakoPrilohy(Dictionary<string, string> filesToAdd, GTransactionLogGeneratorConfig cfg)
		{
			// Inserts each file from filesToAdd into config.IXP as a signed attachment whose title
			// and description are its value. It then copies the file to the archive folder if one
			// is configured.
			GWflEle ele = new GWflEle();

			foreach (var fileToAdd in filesToAdd)
			{
				// The attachment name is the title plus the file's extension, for example
				// 'Transakční protokol dokumenty přijaté' plus '.pdf'. Path.GetFileName keeps a
				// title whole when it has no path separator.
				GFileInsertConfig insCfg = new GFileInsertConfig(cfg.IXP, GString.Null, TypElpEpxEnum.NeElektronickyObraz,
					Path.GetFileName(fileToAdd.Value) + Path.GetExtension(fileToAdd.Key), null);
				insCfg.FilePath = fileToAdd.Key;
				insCfg.SignVerifyConfig = new GWflSignVerifyConfig(cfg.IXP, GString.Null);
				insCfg.IsSigned = true;
				insCfg.Popis = fileToAdd.Value;
				insCfg.Titulek = fileToAdd.Value;

				ele.VlozEDokument(insCfg);

				// The copy runs after the insert, so a failed insert skips it.
				CopyProtocol(fileToAdd.Key);
			}
		}

		private void CopyProtocol(string protFilePath)
		{
			// Copies the file, under its own name, into the folder named by ppo_protpath; an empty
			// parameter turns this off. File.Copy without overwrite throws if a file of that name
			// already exists there.
			var archive = Configuration.GetDatabaseParameter("ppo_protpath", "").Trim();
			if(!string.IsNullOrEmpty(archive))
				File.Copy(protFilePath, Path.Combine(archive, Path.GetFileName(protFilePath)));
		}

		/// <summary>
		/// vyplni pole formu v GWflELE_KTP a ulozi ho do tabulky WFLSELE
		/// </summary>
		private string VlozXmlKTPANastavFormu(GTransactionLogGeneratorConfig cfg)
		{
			// Inserts the enclosing protocol's bytes as the electronic image of config.IXP under
			// cfg.IXB and copies it to the archive. It then sets s_fyz 0 and typ_ag 20 in wflspid
			// for this PID where s_ele > 0, and returns the new ixb. Only GException is wrapped;
			// other exceptions pass through unchanged.
			try
			{
				GWflEle ele = new GWflEle();

				GFileInsertConfig insCfg = new GFileInsertConfig(cfg.IXP, cfg.IXB, TypElpEpxEnum.ElektronickyObraz, cfg.FileName,
					GIOSupport.FileToBytes(cfg.KompletniTPFile));
				insCfg.SignVerifyConfig = new GWflSignVerifyConfig(cfg.IXP, cfg.IXB);

				ele.VlozEDokument(insCfg);

				CopyProtocol(cfg.KompletniTPFile);

				Database.SQL.Execute("UPDATE vas.wflspid SET s_fyz = 0, typ_ag = 20 WHERE s_ele>0 and ixp = ?", cfg.IXP);

				return insCfg.IxbNew;
			}
			catch (GException e)
			{
				throw new GException("Chyba při vkládání obrazu", e);
			}
		}

		/// <summary>
		/// vyplni pole formu v GWflELE_KTP a ulozi ho do tabulky WFLSELE
		/// </summary>
		private string VlozKTPANastavFormu(GTransactionLogGeneratorConfig cfg)
		{
			// PDF variant: inserts the enclosing protocol as a signed image with PrizRo 2, the
			// file name as title and its first 100 characters as description. insCfg is passed by
			// ref so IxbNew can be read back. The method then updates wflspid like the XML variant
			// and copies the file to the archive.
			string ixb = string.Empty;
			try
			{
				GWflEle ele = new GWflEle();

				GFileInsertConfig insCfg = new GFileInsertConfig(cfg.IXP, GString.Null, TypElpEpxEnum.ElektronickyObraz, cfg.FileName,
					GIOSupport.FileToBytes(cfg.KompletniTPFile));
				insCfg.PrizRo = 2;
				insCfg.IsSigned = true;
				insCfg.Titulek = cfg.FileName;
				insCfg.Popis = GString.Left(cfg.FileName, 100);
				insCfg.SignVerifyConfig = new GWflSignVerifyConfig(cfg.IXP, GString.Null);

				ele.VlozEDokument(ref insCfg);
				ixb = insCfg.IxbNew;

				Database.SQL.Execute("UPDATE vas.wflspid SET s_fyz = 0, typ_ag = 20 WHERE s_ele >0 and ixp = ?", cfg.IXP);

				CopyProtocol(cfg.KompletniTPFile);

				return ixb;
			}
			catch (GException e)
			{
				throw new GException("Chyba při vkládání obrazu", e);
			}
		}

		/// <summary>
		/// podpis protokolu pomoci certifikatu v databazi (cert. s identifikatorem s_sgn_cert v gintsconf/ppo_sgncert)
		/// </summary>
		private void PodepisProtokol(string file, string otisk, bool addTs)
		{
			try
			{
				// Signs the file with the certificate given by otisk at database time, with a time
				// stamp when addTs is set. The signed content ends up at the same path, so callers
				// keep using that path.
				GWflSignCreateConfig cfg = new GWflSignCreateConfig(GString.Null, new GDateTime(GDatabaseDateTime.Now), addTs, otisk);
				cfg.FileToSign.FilePath = file;
				cfg.FileToSign.FileName = Path.GetFileName(file);
				GWflEle ele = new GWflEle();
				ele.PodepisElektronickyDokument(ref cfg);

				if (cfg.SignedFile.IsSet())
				{
					// If the signer produced another file on disk, it is copied over the original,
					// comparing paths without regard to case. Otherwise the signed bytes are
					// written to the original path. If SignedFile is not set, the file stays
					// unchanged.
					if (cfg.SignedFile.IsFromFile() && file.ToUpper() != cfg.SignedFile.FilePath.ToUpper())
					{
						System.IO.File.Copy(cfg.SignedFile.FilePath, file, true);
					}
					else
					{
						m_Log.Log("Saving signed file");
						GIOSupport.BytesToFile(cfg.SignedFile.GetFileData(), file);
					}
				}
			}
			catch (Exception e)
			{
				throw new GException("Protokol se nepodařilo podepsat.", e);
			}
		}

		/// <summary>
		/// vypocet hash souboru
		/// </summary>
		private string CountHash(string file, GSecServiceCommon.HashAlgEnum hashAlg, out string hashOid)
		{
			try
			{
				// Gets the algorithm's OID into hashOid, then streams the file through
				// ComputeToHexa. The stream is closed before the result is returned.
				GHash hash = new GHash(null);
				string result = string.Empty;
				hashOid = hash.GetHashOID((GHashAlgEnum)hashAlg);

				using (FileStream fs = new FileStream(file, FileMode.Open))
				{
					result = hash.ComputeToHexa(fs, (GHashAlgEnum)hashAlg);
				}

				return result;
			}
			catch (Exception e)
			{
				throw new GException("Chyba při výpočtu HASH.", e);
			}
		}

		/// <summary>
		/// Nacte nastaveni podpisu protokolu a overi podpisovy certifikat
		/// </summary>
		private void GetPpoSigInfo(GTransactionLogGeneratorConfig config)
		{
			// Loads the certificate id and the two time-stamp switches (both default to true) and
			// resolves the thumbprint through NajdiOtisk. CheckCertificate then verifies it and
			// may replace it. Afterwards config holds the thumbprint and certificate info to sign
			// with.
			config.IxsCer = ServerContext.GetConfiguration().GetDatabaseParameter("ppo_sgncert", string.Empty);
			config.AddTs = ServerContext.GetConfiguration().GetDatabaseParameter("ppo_casraz", true);
			config.AddTsPrilohy = ServerContext.GetConfiguration().GetDatabaseParameter("ppo_casrazpril", true);

			// A missing certificate id is logged and thrown as a non-fatal error before any
			// lookup.
			if (config.IxsCer.IsNullOrEmpty)
			{
				m_Log.Log("Nebyl zadán certifikát pro podepsání.");
				throw new GNonFatalException("Nebyl zadán certifikát pro podepsání.");
			}
			else
			{
				m_Log.Log("IxsCer: " + config.IxsCer.BaseValueTrimmed);
			}

			GString thumbprint = new GWflscer().NajdiOtisk(config.IxsCer);


			GCertificateInfoDTO certInfo;
			CheckCertificate(ref thumbprint, out certInfo);

			config.CertInfo = certInfo;
			config.Otisk = thumbprint;
		}

		/// <summary>
		/// Finds a usable signing certificate for thumbprint. A local one from any store is tried
		/// first, paired with its issuer and passed to GetCertificatesToSign. Failing that, a
		/// remote signing entry whose thumbprint contains the given one, ignoring case, is used,
		/// and the ref parameter becomes that entry's prefixed thumbprint. No match throws
		/// GNonFatalException.
		/// </summary>
		internal void CheckCertificate(ref GString thumbprint, out GCertificateInfoDTO certInfo)
		{
			if (string.IsNullOrEmpty(thumbprint))
			{
				Log.Warn("Signing certificate was not set");
				throw new GNonFatalException("Certifikát pro podepsání nebyl nalezen.");
			}

			GCertificate cert = new GCertStore().GetCertByTPrintFromAllStores(thumbprint);
			List<GCertificate[]> certs = new List<GCertificate[]>();

			// A certificate missing from the stores still goes on to the remote check, with an
			// empty list.
			if (cert != null)
			{
				GCertificate issuerCert = new GCertStore().GetIssuerCert(cert);
				certs.Add(new GCertificate[] {cert, issuerCert});
			}
			else if (m_Log != null)
			{
				m_Log.Log("Certifikát pro podepsání nebyl nalezen v ulozisti certifikatu.");
			}

			List<GRemoteSignInfo> remoteSignInfos;
			List<GDeniedCertificateInfo> deniedCerts;
			var supportedCerts = new GWflsdpo().GetCertificatesToSign(certs, null, out remoteSignInfos, out deniedCerts);
			if (supportedCerts != null && supportedCerts.Count > 0)
			{
				// The first supported local certificate is used, and thumbprint stays unchanged.
				certInfo = supportedCerts[0].Certificate;
				return;
			}
			else if (remoteSignInfos != null)
			{
				foreach (var signInfo in remoteSignInfos)
				{
					// This is a substring match, so the stored thumbprint may be just part of the
					// remote one, for example without its prefix.
					if (signInfo.CertThumb.ToUpper().Contains(thumbprint.BaseValueTrimmed.ToUpper()))
					{
						thumbprint = signInfo.CertThumbWithPrefix;
						certInfo = signInfo.CertificateInfo;
						return;
					}
				}
			}

			if (m_Log != null)
			{
				m_Log.Log(string.Format("Certifikát [{0}] pro podepsání nebyl nalezen v ulozisti certifikatu.", thumbprint));
			}

			throw new GNonFatalException(21900042, 21900012, thumbprint);

		}
		#endregion
	}
}
