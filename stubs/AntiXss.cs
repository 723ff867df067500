// Stand-in for the AntiXSS library (Microsoft.Security.Application), which no package registry here serves:
// the one member the code calls, handed on to System.Net.WebUtility.
using System.Net;

namespace Microsoft.Security.Application
{
	public static class Encoder
	{
		public static string HtmlEncode(string input)
		{
			return WebUtility.HtmlEncode(input);
		}
	}
}
