using Telvovio.Security.Service;

namespace Telvovio.Support.Sign
{
	/// <summary>
	/// Certifikat vzdalene podpisove sluzby
	/// </summary>
	public class GRemoteSignInfo
	{
		public string CertThumb;
		public string CertThumbWithPrefix;
		public GCertificateInfoDTO CertificateInfo;
	}

	/// <summary>
	/// Certifikat, kterym nelze podepisovat, a duvod
	/// </summary>
	public class GDeniedCertificateInfo
	{
		public GCertificateInfoDTO Certificate;
		public string Duvod;
	}
}
