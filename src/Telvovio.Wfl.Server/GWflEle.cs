/*
 * Stores electronic files of documents in vas.wflsele and signs PDF files with a detached CMS
 * signature. Inserting hashes the data, allocates a new ixb, appends the row with the next order
 * number for the document and raises the document's file count. Signing reserves a fixed space in
 * the PDF, signs the remaining byte ranges with the certificate found by thumbprint, and writes
 * the CMS into that space. Helper classes choose certificates usable for signing, look up a stored
 * thumbprint and write debug log lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using iTextSharp.text.pdf;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Security.Service;
using Telvovio.Support.Sign;
using Telvovio.Wfl.Interface;

namespace Telvovio.Wfl.Server
{
	/// <summary>
	/// Elektronicke soubory dokumentu (vas.wflsele) a jejich podpis
	/// </summary>
	public class GWflEle : GAppLogic
	{
		// misto pro podpis CMS v PDF (bajty)
		private const int m_VelikostPodpisu = 16384;

		public void VlozEDokument(GFileInsertConfig cfg)
		{
			// Overload for callers without a ref variable; the ref overload does all the work.
			VlozEDokument(ref cfg);
		}

		/// <summary>
		/// Ulozi soubor jako elektronicky soubor dokumentu a zapocita ho v wflspid.s_ele; nastavi IxbNew
		/// </summary>
		public void VlozEDokument(ref GFileInsertConfig cfg)
		{
			// Data takes precedence; the file at FilePath is read only when Data is null.
			byte[] data = cfg.Data ?? GIOSupport.FileToBytes(cfg.FilePath);
			string hash;
			using (MemoryStream ms = new MemoryStream(data))
				hash = new GHash(null).ComputeToHexa(ms, GHashAlgEnum.Sha256);

			// Three leading characters of LicAdr plus the sequence value padded to ten digits, for
			// example value 42 gives prefix + "0000000042".
			GString ixb = string.Format("{0}{1:D10}", GString.Left(SessionInfo.LicAdr, 3), Convert.ToInt64(Database.SQL.ExecuteScalar("SELECT nextval('vas.gin_ixb_seq')")));
			// MAX over no rows still yields one row, so the first file of a document is inserted
			// with por_cis 1.
			Database.SQL.Execute(@"INSERT INTO vas.wflsele (ixb, ixp, typ_elp, por_cis, soubor, titulek, popis, priz_ro, podepsano, data, hash1, alg_hash1, dat_zmena, zmenu_prov)
	SELECT ?, ?, ?, COALESCE(MAX(por_cis), 0) + 1, ?, ?, ?, ?, ?, ?, ?, 'SHA256', localtimestamp, ? FROM vas.wflsele WHERE ixp = ?",
				ixb, cfg.Ixp, (int)cfg.Typ, cfg.FileName, cfg.Titulek, cfg.Popis, cfg.PrizRo, cfg.IsSigned ? 1 : 0, data, hash, SessionInfo.IxsZmp, cfg.Ixp);
			// Keeps the s_ele counter equal to the number of rows just inserted for the document.
			Database.SQL.Execute("UPDATE vas.wflspid SET s_ele = s_ele + 1 WHERE ixp = ?", cfg.Ixp);
			cfg.IxbNew = ixb;
		}

		/// <summary>
		/// Podpis PDF souboru podpisem CMS (adbe.pkcs7.detached) certifikatem s danym otiskem; vysledek v SignedFile
		/// </summary>
		public void PodepisElektronickyDokument(ref GWflSignCreateConfig cfg)
		{
			GCertificate cert = new GCertStore().GetCertByTPrintFromAllStores(cfg.Thumbprint);
			if (cert == null || !cert.X509.HasPrivateKey)
				throw new GException(string.Format("Certifikát [{0}] s privátním klíčem nebyl nalezen.", cfg.Thumbprint));

			// With AddTs the time comes from GTimeStamp and is used both as the PDF signing date
			// and as the CMS signing-time attribute.
			DateTime datumPodpisu = cfg.AddTs ? GTimeStamp.GetTime() : cfg.Datum.BaseValue;
			using (MemoryStream vystup = new MemoryStream())
			{
				PdfStamper stamper = PdfStamper.CreateSignature(new PdfReader(cfg.FileToSign.GetFileData()), vystup, '\0');
				PdfSignatureAppearance sap = stamper.SignatureAppearance;
				// Only the certificate is given, without a private key, so iText just prepares the
				// dictionary and the CMS is computed below.
				sap.SetCrypto(null, new[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.X509.RawData) }, null, null);
				sap.SignDate = datumPodpisu;
				PdfSignature podpis = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
				podpis.Date = new PdfDate(datumPodpisu);
				sap.CryptoDictionary = podpis;
				System.util.NullValueDictionary<PdfName, int> vyjimky = new System.util.NullValueDictionary<PdfName, int>();
				// Hex writing needs two characters per byte plus the two angle brackets: 16384 * 2
				// + 2 = 32770.
				vyjimky[PdfName.Contents] = m_VelikostPodpisu * 2 + 2;
				// PreClose writes the PDF with the placeholder; RangeStream then yields every byte
				// except that placeholder, which is exactly what gets signed.
				sap.PreClose(vyjimky);

				Stream rozsah = sap.RangeStream;
				MemoryStream podepisovano = new MemoryStream();
				byte[] buffer = new byte[8192];
				int precteno;
				while ((precteno = rozsah.Read(buffer, 0, buffer.Length)) > 0)
					podepisovano.Write(buffer, 0, precteno);

				// Detached: the signed bytes are not embedded in the CMS; the PDF byte ranges
				// carry them.
				SignedCms cms = new SignedCms(new ContentInfo(podepisovano.ToArray()), true);
				CmsSigner signer = new CmsSigner(cert.X509);
				signer.DigestAlgorithm = new Oid(new GHash(null).GetHashOID(GHashAlgEnum.Sha256));
				if (cfg.AddTs)
					signer.SignedAttributes.Add(new Pkcs9SigningTime(datumPodpisu));
				// Silent mode: no interactive prompt is shown for the private key.
				cms.ComputeSignature(signer, true);

				// The CMS is zero-padded to the reserved size so the hex string fills the
				// placeholder exactly. A CMS longer than 16384 bytes makes Array.Copy throw.
				byte[] obsah = new byte[m_VelikostPodpisu];
				byte[] cmsData = cms.Encode();
				Array.Copy(cmsData, obsah, cmsData.Length);
				PdfDictionary doplneni = new PdfDictionary();
				doplneni.Put(PdfName.Contents, new PdfString(obsah).SetHexWriting(true));
				sap.Close(doplneni);

				cfg.SignedFile.FileName = cfg.FileToSign.FileName;
				cfg.SignedFile.Data = vystup.ToArray();
			}
		}
	}

	/// <summary>
	/// Vyber certifikatu pro podpis
	/// </summary>
	public class GWflsdpo : GAppLogic
	{
		/// <summary>
		/// Certifikaty s privatnim klicem v dobe platnosti; vzdaleny podpis tu neni, ostatni jsou odmitnute
		/// </summary>
		public List<GCertificate> GetCertificatesToSign(List<GCertificate[]> certs, object filtr, out List<GRemoteSignInfo> remoteSignInfos, out List<GDeniedCertificateInfo> deniedCerts)
		{
			// Only the first certificate of each chain is tested. The private key is checked
			// before the validity period against local time. The remote-sign list is returned
			// empty.
			List<GCertificate> vysledek = new List<GCertificate>();
			remoteSignInfos = new List<GRemoteSignInfo>();
			deniedCerts = new List<GDeniedCertificateInfo>();
			foreach (GCertificate[] retez in certs)
			{
				GCertificate cert = retez[0];
				string duvod = !cert.X509.HasPrivateKey ? "Certifikát nemá privátní klíč."
					: (cert.X509.NotAfter < DateTime.Now || cert.X509.NotBefore > DateTime.Now) ? "Certifikát není platný." : null;
				if (duvod == null)
					vysledek.Add(cert);
				else
					deniedCerts.Add(new GDeniedCertificateInfo { Certificate = cert.Certificate, Duvod = duvod });
			}
			return vysledek;
		}
	}

	/// <summary>
	/// Certifikaty pro podpis (vas.wflscer)
	/// </summary>
	public class GWflscer : GAppLogic
	{
		public GString NajdiOtisk(GString ixsCer)
		{
			object otisk = Database.SQL.ExecuteScalar("SELECT otisk FROM vas.wflscer WHERE ixs_cer = ?", ixsCer);
			// The stored thumbprint is trimmed; a missing row or a NULL value gives GString.Null.
			return otisk == null || otisk is DBNull ? GString.Null : new GString(((string)otisk).Trim());
		}
	}

	/// <summary>
	/// Log workflow
	/// </summary>
	public class GWflLog
	{
		public void Log(string zprava)
		{
			// Messages go only to the Debug level of the default log.
			GLog.Default.Debug(zprava);
		}
	}
}
