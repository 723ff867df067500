/*
 * Finds certificates in the Windows certificate stores and hashes data. GCertStore searches by
 * thumbprint or by issuer name through one private loop and wraps the first hit in a GCertificate,
 * which pairs the X509Certificate2 with a small info object. GHash gets algorithm names by
 * upper-casing GHashAlgEnum members.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Telvovio.Security.Service
{
	public enum GHashAlgEnum
	{
		Sha256
	}

	public class GSecServiceCommon
	{
		public enum HashAlgEnum
		{
			Sha256
		}
	}

	/// <summary>
	/// Udaje o certifikatu
	/// </summary>
	public class GCertificateInfoDTO
	{
		public string Thumbprint;
		public string Subject;
	}

	/// <summary>
	/// Certifikat z uloziste certifikatu
	/// </summary>
	public class GCertificate
	{
		public GCertificate(X509Certificate2 x509)
		{
			X509 = x509;
			Certificate = new GCertificateInfoDTO { Thumbprint = x509.Thumbprint, Subject = x509.Subject };
		}

		public X509Certificate2 X509 { get; private set; }
		public GCertificateInfoDTO Certificate { get; private set; }
	}

	/// <summary>
	/// Hledani certifikatu ve vsech ulozistich (uzivatel i pocitac)
	/// </summary>
	public class GCertStore
	{
		public GCertificate GetCertByTPrintFromAllStores(string thumbprint)
		{
			return Najdi(X509FindType.FindByThumbprint, thumbprint);
		}

		/// <summary>
		/// Certifikat vydavatele (u certifikatu podepsaneho sam sebou on sam), null kdyz neni v ulozisti
		/// </summary>
		public GCertificate GetIssuerCert(GCertificate cert)
		{
			return Najdi(X509FindType.FindBySubjectDistinguishedName, cert.X509.Issuer);
		}

		private GCertificate Najdi(X509FindType typ, string hodnota)
		{
			// Searches CurrentUser before LocalMachine, and within each location My, then
			// CertificateAuthority, then Root. The first store with a match wins, and later stores
			// are not opened.
			foreach (StoreLocation umisteni in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
				foreach (StoreName jmeno in new[] { StoreName.My, StoreName.CertificateAuthority, StoreName.Root })
				{
					X509Store store = new X509Store(jmeno, umisteni);
					try
					{
						store.Open(OpenFlags.ReadOnly);
						// validOnly is false, so expired or untrusted certificates are found too;
						// when there are several matches, the first one is taken.
						X509Certificate2Collection nalezene = store.Certificates.Find(typ, hodnota, false);
						if (nalezene.Count > 0)
							return new GCertificate(nalezene[0]);
					}
					finally
					{
						// Also runs on the early return, so every store that is opened gets
						// closed.
						store.Close();
					}
				}
			return null;
		}
	}

	/// <summary>
	/// Vypocet otisku (hash) dat
	/// </summary>
	public class GHash
	{
		public GHash(object nastaveni)
		{
		}

		public string GetHashOID(GHashAlgEnum alg)
		{
			// Sha256 becomes "SHA256" before the lookup.
			return CryptoConfig.MapNameToOID(alg.ToString().ToUpper());
		}

		public string ComputeToHexa(Stream data, GHashAlgEnum alg)
		{
			using (HashAlgorithm hash = HashAlgorithm.Create(alg.ToString().ToUpper()))
				return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLower();
		}
	}
}
