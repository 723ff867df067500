/*
 * Runs one transaction protocol event action, chosen by its name on the command line, after
 * setting up the server context from the application configuration. Exit code is 0 on success. On
 * any exception it is 1, and the messages down the inner chain go to standard error.
 */
using System;
using System.Collections;
using System.Configuration;
using Telvovio.General.ApplicationServer;
using Telvovio.Zud.BaseProviders;

namespace Telvovio.Ppo.Server
{
	/// <summary>
	/// Procesor udalosti: ServerEXE TP|KTP|TPPO|TPZ spusti akci transakcnich protokolu
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				if (args.Length != 1)
					throw new ArgumentException("Použití: ServerEXE TP|KTP|TPPO|TPZ");

				GServerContext.Init(ConfigurationManager.ConnectionStrings["Telvovio"].ConnectionString, ConfigurationManager.AppSettings["ServiceUser"]);
				VytvorAkci(args[0]).Run();
				return 0;
			}
			catch (Exception ex)
			{
				for (Exception e = ex; e != null; e = e.InnerException)
					Console.Error.WriteLine(e.Message);
				return 1;
			}
		}

		/// <summary>
		/// Akce procesoru udalosti podle jejiho jmena
		/// </summary>
		public static GEventActionProvider VytvorAkci(string akce)
		{
			// The same empty table is passed as both parameter arguments, and each action gets id
			// 0 and the current time. Names are matched case-sensitively, so tp is rejected.
			Hashtable parametry = new Hashtable();
			switch (akce)
			{
				case "TP":
					return new GTransakcniProtokolEventActionProvider(0, akce, DateTime.Now, parametry, akce, parametry, null);
				case "KTP":
					return new GKTPEventActionProvider(0, akce, DateTime.Now, parametry, akce, parametry, null);
				case "TPPO":
					return new GTPPOEventActionProvider(0, akce, DateTime.Now, parametry, akce, parametry, null);
				case "TPZ":
					return new GTPZEventActionProvider(0, akce, DateTime.Now, parametry, akce, parametry, null);
				default:
					throw new ArgumentException("Neznámá akce: " + akce);
			}
		}
	}
}
