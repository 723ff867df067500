/*
 * Command-line tool that generates transaction protocols for a date range through GTPGenerator and
 * prints the result to standard output. The first two arguments are parsed as yyyy-MM-dd dates,
 * the third picks the mode, and later arguments refine it. GServerContext.Init sets up the shared
 * server context before the generator is created. Any exception, including one from missing
 * arguments or a bad date, is reported with its whole inner chain and gives exit code 1.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Ppo.Interface;
using Telvovio.Ppo.Server;
using Telvovio.Wfl.Interface;

namespace Telvovio.Ppo.Examples
{
	/// <summary>
	/// GenerujTP od do typ [data]         protokoly za obdobi (typ: Vsechny, PZZ, Prijmu_Odeslani, ZmenHistorieSpravy...)
	/// GenerujTP od do JenXml [objekt PID] XML transakcni log obdobi nebo objektu
	/// GenerujTP od do linq|xmlwriter      XML transakcni log obdobi zapsany pres XElement nebo XmlWriter
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				GServerContext.Init(ConfigurationManager.ConnectionStrings["Telvovio"].ConnectionString, ConfigurationManager.AppSettings["ServiceUser"]);

				GTransactionLogGeneratorConfig config = new GTransactionLogGeneratorConfig(
					DateTime.ParseExact(args[0], "yyyy-MM-dd", CultureInfo.InvariantCulture), DateTime.ParseExact(args[1], "yyyy-MM-dd", CultureInfo.InvariantCulture));
				GTPGenerator generator = new GTPGenerator();

				// The linq and xmlwriter modes print the content of the file whose path the
				// generator returns. Any other unknown name falls to Enum.Parse, which throws and
				// ends with exit code 1.
				switch (args[2])
				{
					case "linq":
						Console.WriteLine(File.ReadAllText(generator.GenerateXmlNsesss3WriteTextLinq(config)));
						break;
					case "xmlwriter":
						Console.WriteLine(File.ReadAllText(generator.GenerateXmlNsesss3XmlWriterLinq(config)));
						break;
					case "JenXml":
						config.TypProtokolu = GPpoTpTypeEnum.JenXml;
						// Both the keyword and the value must be present. With only objekt and no
						// value, the whole period is used.
						if (args.Length > 4 && args[3] == "objekt")
							config.IdObjektu = args[4];
						generator.GenerujTransakcniProtokol_Xml(config);
						Console.WriteLine(Encoding.UTF8.GetString(config.Protocol));
						break;
					default:
						config.TypProtokolu = (GPpoTpTypeEnum)Enum.Parse(typeof(GPpoTpTypeEnum), args[2]);
						config.CreateDataFiles = args.Length > 3 && args[3] == "data";
						generator.GenerujTransakcniProtokol(config);
						Console.WriteLine("PID: " + config.IXP);
						foreach (string soubor in new[] { config.TpHistAdmFile, config.TpHistZmenFile, config.TpPrijmuFile, config.TpOdeslaniFile, config.TpPrehledTpFile, config.KompletniTPFile })
							if (soubor != null)
								Console.WriteLine(soubor);
						break;
				}
				return 0;
			}
			catch (Exception ex)
			{
				for (Exception e = ex; e != null; e = e.InnerException)
					Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
