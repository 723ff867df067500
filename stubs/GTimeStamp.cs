// Stand-in for the time-stamp authority (an outside server): the time of a signature comes from this machine's clock.
using System;

namespace Telvovio.Security.Service
{
	public static class GTimeStamp
	{
		public static DateTime GetTime()
		{
			return DateTime.Now;
		}
	}
}
