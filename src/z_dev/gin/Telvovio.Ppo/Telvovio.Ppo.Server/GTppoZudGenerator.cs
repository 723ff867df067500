/*
 * Generates transaction protocols (TP) for each day not yet covered and files each one as an own
 * document. GenerujTppo reads the signing certificate and filing settings from database parameters
 * and works out the days from the last stored protocol up to yesterday. It then walks those days,
 * and the ppo_traprotzudf mode picks the producer for each one: the in-class PDF path
 * (GenerujProtokol, or GenerujProtokol2 when a record limit splits a day into hourly parts) or
 * GTPGenerator. The PDF paths fill a temporary table with the affected IXPs, register the protocol
 * with SSL, render and attach the PDF, and store it. The shared m_Tppo serves queries and storage,
 * and GenerujTppo must set m_GenerujTpss before either PDF path runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Gin.Server;
using Telvovio.Ppo.Interface;
using Telvovio.Report.Interface;
using Telvovio.Report.Server;
using Telvovio.Security.Service;
using Telvovio.Ssl.Interface;
using Telvovio.Ssl.Server;
using Telvovio.Wfl.Interface;
using Telvovio.Wfl.Server;

namespace Telvovio.Ppo.Server
{
  /// <summary>
  /// Obsahuje lic funkce generovani zak. uredni deniku
  /// </summary>
  public class GTppoZudGenerator : GAppLogic, IGTppoZudGenerator
  {
    /// <summary>
    /// Transakcni protokol
    /// </summary>
    private GTransakcniProtokol m_Tppo = null;
    /// <summary>
    /// Decides whether GenerujHistAdmZud runs next to each PDF protocol. GenerujTppo sets it from
    /// ppo_gentpss combined with a licence check, and both GenerujProtokol and GenerujProtokol2
    /// read it, so it stays false until GenerujTppo has run.
    /// </summary>
    private bool m_GenerujTpss = false;

    /// <summary>
    /// Step trace written before each significant call, so the last entry shows which stage a long
    /// run reached.
    /// </summary>
    private GWflLog m_Log = new GWflLog();

    public GTppoZudGenerator()
    {
      // One instance per generator, reused for every day and every part, so all queries, counts,
      // attachments and database inserts of a run go through it.
      m_Tppo = new GTransakcniProtokol();
    }

    #region Protected methods

    /// <summary>
    /// Fills protokoly with one item per day, from the start of the uncovered period up to
    /// yesterday, or with several items per day when ppo_traprolim splits days into hourly parts. A
    /// start later than the end throws GNonFatalException, which is rethrown as is; every other
    /// exception is wrapped in a GException.
    /// </summary>
    public void GenerujTppo(GPpoTpTypeEnum tpTyp, out List<GPpoItem> protokoly)
    {
      protokoly = new List<GPpoItem>();
      GString thumbPrint;
      GDate dateOd;

      try
      {
        string signCert = Configuration.GetDatabaseParameter("ppo_sgncert", String.Empty);
        GWflscer wflscer = new GWflscer();
        // ppo_sgncert names the signing certificate, and NajdiOtisk resolves it to the thumbprint
        // used for every attachment in this run.
        thumbPrint = wflscer.NajdiOtisk(signCert);

        Log.Info("TP signing certificate set to {0} [{1}]", signCert, thumbPrint);

        GString fullThumbPrint = thumbPrint;

        GTPGenerator gtpGenerator = new GTPGenerator();
        GCertificateInfoDTO certinfo;
        // Only fullThumbPrint is passed by ref, so a replacement made by CheckCertificate does not
        // reach thumbPrint, which is what the generators use; certinfo filled here goes to every
        // attach call.
        gtpGenerator.CheckCertificate(ref fullThumbPrint, out certinfo);

        // The emptiness check follows CheckCertificate, so that call runs even without a
        // certificate. An empty thumbprint then stops the run before any date or document work.
        if (thumbPrint.IsNullOrEmpty)
        {
          Log.Error("TP signing certificate NOT set");

          // Certifikat pro elektronicke podepisovani se nepodarilo nastavit
          throw new GException(GResources.Error29300010, GResources.Error29350005);
        }

        // Computed once per run and kept in the field for the PDF paths; modes 1 and 3 recompute
        // the same condition into their own config.
        m_GenerujTpss = Configuration.GetDatabaseParameter("ppo_gentpss", false) && SharedLogic.LicencniCertifikatExists(new GString("1110"), new GString("304"));

        // Datum/cas posledniho protokolu
        GDateTime dateTimeOd, dateTimeDo;
        // The start is the last protocol's end, or the following midnight, and the end is
        // yesterday; see GetDates4Protokol2 for the cases.
        GetDates4Protokol2(out dateTimeOd, out dateTimeDo, tpTyp);
        // The day-level copies drive the per-day loop, while the GDateTime start is kept for the
        // hourly path.
        dateOd = (GDate)dateTimeOd;

        GDate dateDo = (GDate)dateTimeDo;
        // A non-blank ppo_traprolim switches mode 0 to hourly parts; GenerujProtokol2 parses the
        // same parameter as the record limit.
        string traProLimString = Configuration.GetDatabaseParameter("ppo_traprolim", "");
        if (traProLimString.Trim() != "")
          GetDates4Protokol2(out dateTimeOd, out dateTimeDo, tpTyp);

        // Example: if the last stored protocol covers yesterday and ends on a full day, the start
        // moves to today. That is later than the end (yesterday), so the run stops with a
        // non-fatal error.
        if (dateOd > dateDo)
        {
          Log.Error("TP for this day has already been generated.");

          // Pro tento den protokol jiz byl vytvoren
          throw new GNonFatalException(GResources.Error29300009, GResources.Error29350008, dateDo.BaseValue.ToShortDateString());
        }

        Log.Info("TP will be generated from {0} to {1}",
          dateTimeOd.BaseValue.ToString("yyyy-MM-dd"),
          dateTimeDo.BaseValue.ToString("yyyy-MM-dd"));


        GString spisPlan = new GString("", true);
        GString spisZnak = new GString("", true);

        try
        {
          string spisoveInfo = Configuration.GetDatabaseParameter("ppo_sppl", "");
          if (!spisoveInfo.IsNullOrEmpty())
          {
            // ppo_sppl holds "plan,sign". The appended comma makes Split return at least two
            // parts: "P1" gives plan "P1" and an empty sign, and "P1,S2" gives "P1" and "S2".
            // Anything after a second comma is ignored.
            string[] spisoveInfoArray = (spisoveInfo.Trim() + ",").Split(',');

            if (spisoveInfoArray.Length > 0)
            {
              spisPlan = new GString(spisoveInfoArray[0]);

              Log.Info("Spisovy plan: {0}", spisPlan);
            }

            if (spisoveInfoArray.Length > 1)
            {
              spisZnak = new GString(spisoveInfoArray[1]);

              Log.Info("Spisovy znak: {0}", spisZnak);
            }
          }
        }
        catch (Exception ex)
        {
          // A failure here is only logged. The values keep whatever was assigned so far, which is
          // at most empty GStrings, and the run continues.
          Log.Error(ex, "Failed to get spisovy_znak or spisovy_plan");

          // Ignored
        }


        // Output mode: 0 is the in-class PDF, 1 is GTPGenerator.GenerujTransakcniProtokol, 2 is
        // the PDF after filling log data, and 3 is GTPGenerator's XML variant. Any other value
        // produces no item, but the loop still advances through every day.
        int protokolToGen = Configuration.GetDatabaseParameter("ppo_traprotzudf", 0);

        // The loop is entered only after the range check above, so at least one day exists; each
        // pass handles dateOd and then moves it one day on.
        do
        {
          GPpoItem ppoItem = null;

          switch (protokolToGen)
          {
            case 0:
              Log.Info("TP will be generated to PDF with formatted text");

              // With a limit, one pass runs from dateTimeOd, which may carry a time of day, to the
              // next calendar date. GenerujProtokol2 adds all but the last part to protokoly
              // itself and returns the last one through ppoItem, which is added below.
              if (traProLimString.Trim() != "")
              {
                Log.Info("Limit of records in TP set to {0}", traProLimString);

                GDateTime dateTimeLimitDo = new GDate(dateTimeOd.BaseValue.AddDays(1.0));
                GenerujProtokol2(dateTimeOd, dateTimeLimitDo, tpTyp, thumbPrint, certinfo, spisPlan, spisZnak, protokoly, out ppoItem);
              }
              else
                GenerujProtokol(dateOd, dateOd, tpTyp, thumbPrint, certinfo, spisPlan, spisZnak, out ppoItem);

              break;
            case 2:
              Log.Info("TP will be generated to PDF with formatted text according to NSESSS 2018");

              // Fills log data from the current day to the end of the whole range before this
              // day's PDF is generated.
              new GTransactionLogFileGenerator().NaplnitDataLogu(dateOd, dateDo, true);

              GenerujProtokol(dateOd, dateOd, tpTyp, thumbPrint, certinfo, spisPlan, spisZnak, out ppoItem);
              break;
            case 1:
              // Modes 1 and 3 give GTPGenerator a one-day config and copy the resulting name, file
              // name and identifiers into a new item. The filing plan and sign come from ppo_sppl,
              // as in the PDF modes.
              GTransactionLogGeneratorConfig settingsCj = new GTransactionLogGeneratorConfig(dateOd, dateOd);
              settingsCj.GenerateTpHistAdm = Configuration.GetDatabaseParameter("ppo_gentpss", false) && SharedLogic.LicencniCertifikatExists(new GString("1110"), new GString("304"));
              settingsCj.TypProtokolu = tpTyp;

              m_Log.Log("GenerujTransakcniProtokol");

              new GTPGenerator().GenerujTransakcniProtokol(settingsCj);

              ppoItem = new GPpoItem(dateOd, dateOd, settingsCj.TypProtokolu, "", "");
              ppoItem.Nazev = settingsCj.Nazev;
              ppoItem.FileName = settingsCj.FileName;
              ppoItem.Ixp = settingsCj.IXP;
              ppoItem.Ixb = settingsCj.IXB;
              ppoItem.SpisPl = spisPlan;
              ppoItem.SpisZnak = spisZnak;
              break;

            case 3:
              GTransactionLogGeneratorConfig settingsCjNsesss = new GTransactionLogGeneratorConfig(dateOd, dateOd);
              settingsCjNsesss.GenerateTpHistAdm = Configuration.GetDatabaseParameter("ppo_gentpss", false) && SharedLogic.LicencniCertifikatExists(new GString("1110"), new GString("304"));
              settingsCjNsesss.TypProtokolu = tpTyp;

              m_Log.Log("GenerujTransakcniProtokolNsesss3");

              new GTPGenerator().GenerujTransakcniProtokol_Xml(settingsCjNsesss, true);

              ppoItem = new GPpoItem(dateOd, dateOd, settingsCjNsesss.TypProtokolu, "", "");
              ppoItem.Nazev = settingsCjNsesss.Nazev;
              ppoItem.FileName = settingsCjNsesss.FileName;
              ppoItem.Ixp = settingsCjNsesss.IXP;
              ppoItem.Ixb = settingsCjNsesss.IXB;
              ppoItem.SpisPl = spisPlan;
              ppoItem.SpisZnak = spisZnak;
              break;
          }

          // Only produced items are added; a mode outside 0–3 leaves ppoItem null.
          if (ppoItem != null)
            protokoly.Add(ppoItem);

          dateOd = new GDate(dateOd.BaseValue.AddDays(1.0));

          // dateTimeOd is advanced only when a limit is set, since only the hourly path reads it.
          if (traProLimString.Trim() != "")
            dateTimeOd = new GDate(dateTimeOd.BaseValue.AddDays(1.0));

        } while (dateOd <= dateDo);
      }
      catch (GNonFatalException)
      {
        // The "day already generated" case is rethrown unchanged; the general catch below would
        // otherwise wrap it.
        throw;
      }
      catch (Exception e)
      {
        // Nepodarilo se vygenerovat tiskovy transakcni protokol
        throw new GException(GResources.Error29300005, GResources.Error29350003, e);
      }
    }


    /// <summary>
    /// Produces one PDF protocol for odDate..doDate; the caller passes the same day for both. The
    /// steps run in this order: fill the temp table, register the document (which supplies the Ixp
    /// printed as X0002), render the report to PDF, attach it, then validate and insert it. On
    /// failure, a document already registered with SSL is cancelled and the error is wrapped. The
    /// temp directory and the temp table are cleaned in every case.
    /// </summary>
    private void GenerujProtokol(GDate odDate, GDate doDate, GPpoTpTypeEnum protokolToGen, string thumbPrint, GCertificateInfoDTO certinfo, GString spisPl, GString spisZnak, out GPpoItem l_ItemToDo)
    {
      GDate l_Date = odDate;
      GDate l_DateDo = doDate;

      l_ItemToDo = null;

      try
      {
        // Created first so that catch and finally can use it; it is null only if this constructor
        // throws.
        l_ItemToDo = new GPpoItem(l_Date, l_DateDo, protokolToGen, spisPl, spisZnak);

        bool l_Any;

        m_Log.Log("LoadTempWflIxbTable");

        // Fills the temp table with the day's distinct IXPs, numbered from 0. hasAnyRecords is not
        // read, so a day without records still yields a protocol.
        this.LoadTempWflIxbTable(l_Date, l_DateDo, 0, out l_Any);

        m_Log.Log("PodaniProtokoluJakoVlastniPisemnost");

        // Sets Ixp and PodanoDoSSL on the item; the report parameters and the cancellation in
        // catch depend on them.
        this.PodaniProtokoluJakoVlastniPisemnost(l_ItemToDo);

        // Generovani Tps jen kdyz uzivatel zada v kositku
        // generovani Tps v kositku deleda parametr
        if (m_GenerujTpss)
        {
          m_Log.Log("GenerujHistAdmZud");

          // Only the returned path is kept in TpSs. The file itself is deleted right after, and a
          // failed delete is ignored.
          l_ItemToDo.TpSs = new GTransakcniProtokol().GenerujHistAdmZud(l_Date, l_DateDo, thumbPrint, l_ItemToDo.Ixp);

          try
          {
            File.Delete(l_ItemToDo.TpSs);
          }
          catch
          {
          }
        }

        m_Log.Log("GReportIdentity");

        // Vytvoreni pomocneho objektu pro generovani protokolu
        GReportIdentity l_PpoRI = new GReportIdentity("", l_ItemToDo.IxsALV, l_ItemToDo.IxsALF);

        m_Log.Log("GReport");

        // The report uses a table source and is stamped with the current time.
        GReport l_Report = new GReport(l_PpoRI, GReportSource.Table, new GEkoDate(DateTime.Now));

        string l_sDateOd = l_ItemToDo.DateOd.BaseValue.ToString("yyyy-MM-dd");
        string l_sDateDo = l_ItemToDo.DateDo.BaseValue.ToString("yyyy-MM-dd");

        // Each protocol gets a new temp directory, which finally deletes with all its contents, so
        // the PDF must be attached and copied before then.
        l_ItemToDo.FullName = GTempFiles.CreateTempDirectory() + "\\" + l_ItemToDo.FileName;

        // Nastaveni pouzitych parametru
        l_Report.Parameters["X0000"] = l_sDateOd;
        // X0000 and X0001 carry the period as "yyyy-MM-dd" text, X0002 the new document's Ixp,
        // X0003 and X0004 the filing plan and sign, and X0005 a fixed 0.
        l_Report.Parameters["X0001"] = l_sDateDo;
        l_Report.Parameters["X0002"] = l_ItemToDo.Ixp;
        l_Report.Parameters["X0003"] = l_ItemToDo.SpisPl;
        l_Report.Parameters["X0004"] = l_ItemToDo.SpisZnak;
        l_Report.Parameters["X0005"] = 0;

        l_Report.Parameters["X0006"] = SessionInfo.PrizD;        // poradove cislo obdobi
        l_Report.Parameters["X0007"] = SessionInfo.LogPorCislo;  // poradove cislo jednacky v obdobi
        l_Report.Parameters["X0008"] = SessionInfo.IxsFun;       // identifikace funkcniho mista podatelny
        l_Report.Parameters["X0009"] = new GReportX0009(ServerContext).ParameterValue.ToString();   // jmeno podavajici osoby a oobecne udaje jako je mesto a datum

        m_Log.Log("Generate");

        // Generate must run before GeneratePdfReport writes the rendered report to FullName.
        l_Report.Generate(null);

        m_Log.Log("RunBridge");

        new GFileConversion().GeneratePdfReport(l_ItemToDo.FullName, l_Report);


        GC.Collect();

        m_Log.Log("VlozProtokolJakoObraz");

        // Pripojeni vygenerovaneho protokolu k dokumentu
        m_Tppo.VlozProtokolJakoObraz(l_ItemToDo, thumbPrint, certinfo);

        // When ppo_protpath is set, the PDF is copied there under its own file name. File.Copy
        // without overwrite throws if that name already exists, which fails the whole protocol and
        // cancels the SSL document.
        string path = Configuration.GetDatabaseParameter("ppo_protpath", "").Trim();

        if (!string.IsNullOrEmpty(path))
          File.Copy(l_ItemToDo.FullName, Path.Combine(path, Path.GetFileName(l_ItemToDo.FullName)));


        m_Log.Log("SmazVseTempTableTprd");

        // smazani TEMP tabulky tprd
        SmazVseTempTableTprd();

        string l_Err = String.Empty;

        // CheckAktion validates the item before the insert. On failure its message becomes the
        // exception, which the catch wraps after cancelling the registered document.
        if (l_ItemToDo.CheckAktion(ref l_Err))
        {
          m_Log.Log("VlozProtokolDoDB");

          m_Tppo.VlozProtokolDoDB(l_ItemToDo);
        }
        else
          throw new GException(l_Err);

      }
      catch (Exception ex)
      {
        // The cancellation runs only when registration completed. A null item or a failing cancel
        // is swallowed, so the original error is what reaches the caller.
        try
        {
          GDetSslspid ssl = new GDetSslspid();

          if (l_ItemToDo.PodanoDoSSL)
            ssl.StornovaniDokumentu(l_ItemToDo.Ixp, GResources.GetResourceText(GResources.Error29350002), new GDateTime(DateTime.Now));
        }
        catch
        {
        }

        throw new GException(GResources.Error29300002, GResources.Error29350003, ex);
      }
      finally
      {
        try
        {
          // If the failure came before FullName was built, Path.GetDirectoryName returns null and
          // Directory.Delete throws; the empty catch absorbs that.
          Directory.Delete(Path.GetDirectoryName(l_ItemToDo.FullName), recursive: true);
        }
        catch
        {
        }

        // Cleared again because the success path clears it only after attaching, and a failure
        // before that point may leave rows behind.
        SmazVseTempTableTprd();
      }
    }

    /// <summary>
    /// Splits the day starting at odDate into consecutive windows whose length depends on the
    /// number of changed documents, and produces one PDF protocol per window with the same steps as
    /// GenerujProtokol. Each finished part is appended to protokoly when the next one starts, and
    /// the last part is returned through l_ItemToDo for the caller to add. isHourIncrased is the
    /// stop flag, set once a window ends on a later day than the start date.
    /// </summary>
    private void GenerujProtokol2(GDateTime odDate, GDateTime doDate, GPpoTpTypeEnum protokolToGen, string thumbPrint, GCertificateInfoDTO certInfo, GString spisPl, GString spisZnak, List<GPpoItem> protokoly, out GPpoItem l_ItemToDo)
    {
      GDate l_Date = (GDate)odDate;
      GDate l_DateDo = (GDate)doDate;

      l_ItemToDo = null;

      try
      {
        // ppo_traprolim must parse as an integer; a non-numeric value throws here and is wrapped
        // by the catch below. Zero selects the default of 250000.
        GInt32 maxRecords = new GInt32(Int32.Parse(Configuration.GetDatabaseParameter("ppo_traprolim", "").Trim()));
        if (maxRecords == 0)
          maxRecords = 250000;

        bool dateChanged = true;


        // Stop flag for the window loop, not an hour counter; true means no further window is
        // produced.
        bool isHourIncrased = false;

        GDateTime l_DateDoDT = doDate;
        GDateTime l_DateOdDT = odDate;

        // kdy se musi protokol generovat po dnech
        if ((odDate.Day != doDate.Day && doDate.Hour > 0))
          isHourIncrased = true;

        // The first window grows from odDate one hour at a time, at most 24 times. It stops when
        // the changed-document count exceeds the limit or the end reaches another day, and it
        // keeps the hour that crossed the limit. Example, limit 250000, starting 00:00, with
        // counts 100000, 200000 and 300000 at 01:00, 02:00 and 03:00: the window is 00:00–03:00.
        l_DateDoDT = l_DateOdDT;
        if (!isHourIncrased)
          for (int i = 1; i <= 24; i++)
          {
            l_DateDoDT = l_DateDoDT.AddHours(1);
            if (this.m_Tppo.PocetDokumentyZmenene2(odDate, l_DateDoDT, false) > maxRecords || odDate.Day != l_DateDoDT.Day)
              break;
          }

        // Each pass produces one part. It begins by adding the previous, already stored part to
        // protokoly and deleting that part's temp directory.
        while (!isHourIncrased)
        {
          // predchozi cast dne je hotova: do seznamu protokolu, jeji docasny adresar pryc
          if (l_ItemToDo != null)
          {
            protokoly.Add(l_ItemToDo);

            try
            {
              Directory.Delete(Path.GetDirectoryName(l_ItemToDo.FullName), recursive: true);
            }
            catch
            {
            }
          }

          // DateOd and DateDo keep the whole day, while DateOdDt and DateDoDt hold the exact
          // window printed on the report; SetNazev runs after both are set.
          l_ItemToDo = new GPpoItem(l_Date, l_DateDo, protokolToGen, spisPl, spisZnak)
          {
            DateOdDt = l_DateOdDT,
            DateDoDt = l_DateDoDT
          };
          l_ItemToDo.SetNazev(protokolToGen);

          bool l_any;

          // Loads the IXPs for the exact window; index 0 restarts numbering in every part.
          this.LoadTempWflIxbTable2(l_DateOdDT, l_DateDoDT, 0, out l_any);


          this.PodaniProtokoluJakoVlastniPisemnost(l_ItemToDo);


          // Only the first part produces the supplement, because dateChanged is cleared at the end
          // of every pass; it always spans the whole day.
          if (m_GenerujTpss & dateChanged)
          {
            m_Log.Log("GenerujHistAdmZud");

            l_ItemToDo.TpSs = new GTransakcniProtokol().GenerujHistAdmZud(l_Date, l_DateDo, thumbPrint, l_ItemToDo.Ixp);

            try
            {
              File.Delete(l_ItemToDo.TpSs);
            }
            catch
            {
            }
          }


          m_Log.Log("GReportIdentity");

          // Vytvoreni pomocneho objektu pro generovani protokolu
          GReportIdentity l_PpoRI = new GReportIdentity("", l_ItemToDo.IxsALV, l_ItemToDo.IxsALF);

          m_Log.Log("GReport");

          GReport l_Report = new GReport(l_PpoRI, GReportSource.Table, new GEkoDate(DateTime.Now));


          // Window bounds are printed with time of day, unlike GenerujProtokol's day-only format.
          string l_sDateOd = l_ItemToDo.DateOdDt.BaseValue.ToString("yyyy-MM-dd HH:mm:ss");
          string l_sDateDo = l_ItemToDo.DateDoDt.BaseValue.ToString("yyyy-MM-dd HH:mm:ss");

          // Each part gets its own temp directory and file, deleted when the next part starts or,
          // for the last part, in finally.
          l_ItemToDo.FullName = GTempFiles.CreateTempDirectory() + "\\" + l_ItemToDo.FileName;

          // Nastaveni pouzitych parametru
          l_Report.Parameters["X0000"] = l_sDateOd;
          l_Report.Parameters["X0001"] = l_sDateDo;
          l_Report.Parameters["X0002"] = l_ItemToDo.Ixp;
          l_Report.Parameters["X0003"] = l_ItemToDo.SpisPl;
          l_Report.Parameters["X0004"] = l_ItemToDo.SpisZnak;
          l_Report.Parameters["X0005"] = 0;

          l_Report.Parameters["X0006"] = SessionInfo.PrizD;        // poradove cislo obdobi
          l_Report.Parameters["X0007"] = SessionInfo.LogPorCislo;  // poradove cislo jednacky v obdobi
          l_Report.Parameters["X0008"] = SessionInfo.IxsFun;       // identifikace funkcniho mista podatelny
          l_Report.Parameters["X0009"] = new GReportX0009(ServerContext).ParameterValue.ToString();   // jmeno podavajici osoby a oobecne udaje jako je mesto a datum

          m_Log.Log("Generate");

          l_Report.Generate(null);

          m_Log.Log("RunBridge");

          new GFileConversion().GeneratePdfReport(l_ItemToDo.FullName, l_Report);


          GC.Collect();

          m_Log.Log("VlozProtokolJakoObraz");

          // Pripojeni vygenerovaneho protokolu k dokumentu
          m_Tppo.VlozProtokolJakoObraz(l_ItemToDo, thumbPrint, certInfo);

          string path = Configuration.GetDatabaseParameter("ppo_protpath", "").Trim();

          if (!string.IsNullOrEmpty(path))
            File.Copy(l_ItemToDo.FullName, Path.Combine(path, Path.GetFileName(l_ItemToDo.FullName)));


          m_Log.Log("SmazVseTempTableTprd");

          // smazani TEMP tabulky tprd
          SmazVseTempTableTprd();

          string l_Err = String.Empty;

          if (l_ItemToDo.CheckAktion(ref l_Err))
          {
            m_Log.Log("VlozProtokolDoDB");

            m_Tppo.VlozProtokolDoDB(l_ItemToDo);
          }
          else
            throw new GException(l_Err);

          // A window ending on a later calendar day than the start date makes this the last part.
          if (l_Date.Day != l_DateDoDT.Day)
            isHourIncrased = true;

          // The next window starts exactly where this one ended. Its end moves one hour here and
          // once more before the first count, so the first window checked is two hours long, and a
          // step back leaves at least one hour.
          l_DateOdDT = l_DateDoDT;
          l_DateDoDT = l_DateDoDT.AddHours(1);

          // Growth happens only while the new start is still on the start date; otherwise the stop
          // flag is already set and the end is not used.
          if (l_Date.Day == l_DateOdDT.Day)
            for (int i = 1; i <= 24; i++)
            {
              l_DateDoDT = l_DateDoDT.AddHours(1);

              int pocetZapocet = (int)this.m_Tppo.PocetDokumentyZmenene2(l_DateOdDT, l_DateDoDT, false);

              if (pocetZapocet > maxRecords || l_DateOdDT.Day != l_DateDoDT.Day)
              {
                // Over the limit, the hour that crossed it is dropped. Example, limit 250000,
                // starting 03:00, with counts 100000 at 05:00 and 260000 at 06:00: the end steps
                // back to 05:00, giving the window 03:00–05:00.
                if (pocetZapocet > maxRecords)
                  l_DateDoDT = l_DateDoDT.AddHours(-1);

                // An end on the same day or exactly at midnight is kept, and any other end past
                // midnight moves back one more hour. Example: from 20:00 the ends 22:00 and 23:00
                // stay in the day, and the next is 00:00, which is kept, so the next pass becomes
                // the last. From 23:00 the first check is 01:00, which moves back to 00:00.
                if (l_DateOdDT.Day == l_DateDoDT.Day || l_DateDoDT.Hour <= 0)
                  break;
                else
                {
                  l_DateDoDT = l_DateDoDT.AddHours(-1);
                  break;
                }
              }
            }
          // Cleared after the first part, so only that part produces the supplement.
          dateChanged = false;
        }
        // The last part stays in l_ItemToDo for the caller to add. If the stop flag was set before
        // the loop, l_ItemToDo is null and the day produces nothing.
        return;
      }
      catch (Exception ex)
      {
        try
        {
          GDetSslspid ssl = new GDetSslspid();

          // Only the part being built is cancelled; parts already added to protokoly remain
          // registered and stored.
          if (l_ItemToDo.PodanoDoSSL)
            ssl.StornovaniDokumentu(l_ItemToDo.Ixp, GResources.GetResourceText(GResources.Error29350002), new GDateTime(DateTime.Now));
        }
        catch
        {
        }

        throw new GException(GResources.Error21900045, GResources.Error29350003, ex);
      }
      finally
      {
        try
        {
          // Deletes the last part's temp directory. If no part was built, the resulting exception
          // is absorbed by the empty catch.
          Directory.Delete(Path.GetDirectoryName(l_ItemToDo.FullName), recursive: true);
        }
        catch
        {
        }

        SmazVseTempTableTprd();
      }


    }
    #endregion

    #region GetDates4Protokol

    /// <summary>
    /// Day-level range calculation. The start is the day after the last stored protocol, or one day
    /// before the server time when none exists, and the end is the day before the server date. Any
    /// failure is wrapped in a GException.
    /// </summary>
    private void GetDates4Protokol(out GDate odDate, out GDate doDate, GPpoTpTypeEnum tpTyp)
    {
      try
      {
        odDate = GDate.Null;
        doDate = GDate.Null;

        m_Log.Log("GetServerDateTime");
        GDateTime l_ServerDateTime = this.GetServerDateTime();

        m_Log.Log("GetLastProtokolDateZud");
        GDate l_PosledniTprDateOd = this.m_Tppo.GetLastProtokolDateZud((int)tpTyp, false);

        if (l_PosledniTprDateOd.IsNull)
          odDate = l_ServerDateTime.BaseValue.Subtract(new TimeSpan(0, 24, 0, 0)); //Pokud neexistuje, tak zacina vcera
        else
          odDate = l_PosledniTprDateOd.BaseValue.AddDays(1.0);


        doDate = new GDate(l_ServerDateTime.BaseValue.Subtract(new TimeSpan(0, 24, 0, 0))); //Vcerejsi den
      }
      catch (Exception e)
      {
        throw new GException(GResources.Error29300006, GResources.Error29350009, e);
      }
    }

    /// <summary>
    /// Works out the period still to cover, with time of day. GetLastProtokolDateTimeZud returns
    /// the last protocol time and also fills l_PosledniTprDateOd. When the two match and the hour
    /// is 0, the next period starts one day later; otherwise generation resumes exactly at the
    /// returned time. Example, with the server at 10:30 on day D, the end is D−1; a matching D−3
    /// 00:00 gives the start D−2, while D−3 14:00 gives D−3 14:00.
    /// </summary>
    private void GetDates4Protokol2(out GDateTime odDate, out GDateTime doDate, GPpoTpTypeEnum tpTyp)
    {
      try
      {
        odDate = GDateTime.Null;
        doDate = GDateTime.Null;


        GDateTime l_PosledniTprDateOd = GDateTime.Null;

        GDateTime l_ServerDateTime = this.GetServerDateTime();

        Log.Info("Getting last TP generation date");
        GDateTime posledniTprDateOd = this.m_Tppo.GetLastProtokolDateTimeZud((int)tpTyp, ref l_PosledniTprDateOd, false);

        if (posledniTprDateOd.IsNull)
          odDate = l_ServerDateTime.BaseValue.Subtract(new TimeSpan(0, 24, 0, 0)); //Pokud neexistuje, tak zacina vcera
        else if (posledniTprDateOd.Hour == 0 && l_PosledniTprDateOd == posledniTprDateOd)
          odDate = posledniTprDateOd.BaseValue.AddDays(1.0);
        else
          odDate = posledniTprDateOd.BaseValue;

        doDate = new GDate(l_ServerDateTime.BaseValue.Subtract(new TimeSpan(0, 24, 0, 0)));  //Vcerejsi den
      }
      catch (Exception e)
      {
        throw new GException(GResources.Error21900046, GResources.Error29350009, e);
      }
    }
    #endregion GetDates4Protokol

    /// <summary>
    /// Registers the protocol as an own document under a newly generated PID and optionally creates
    /// a reference number. Only after that does it write the PID into ppoItem.Ixp and set
    /// PodanoDoSSL. Because those two are set last, a failure anywhere inside leaves PodanoDoSSL as
    /// it was, and callers do not cancel a document whose PID the item never got.
    /// </summary>
    private void PodaniProtokoluJakoVlastniPisemnost(GPpoItem ppoItem)
    {
      try
      {
        Log.Info("Beginning to insert TP as own recors");

        GDetSslspid l_SIDSslspid = new GDetSslspid();
        GString l_NewIXP = l_SIDSslspid.GeneratePid();

        Log.Info("Generated PID: {0}", l_NewIXP);

        // Idenifikator typu pisemnosti
        GString l_IxsTyp = Configuration.GetDatabaseParameter("ppo_typdok", "");

        // ppo_typdok names the document type; a blank value falls back to the built-in type
        // identifier.
        if (l_IxsTyp.IsNullOrEmpty)
          l_IxsTyp = "00000400000G";

        //*--- nastaveni priznaku generovat c.j. v pripade nastaveni priznaku generovat c.j. v pripade vypravny (ssl_cj_pridel) nebo v adresari (ssl_cj_pridel) ---
        bool genCj = false;

        String l_SSLCJPridel = Configuration.GetDatabaseParameter("ssl_cj_pridel").Trim();

        // A reference number is considered only when ssl_rad_cj_vytv is non-zero. With
        // ssl_cj_pridel "10" one is always created; with "20", only when exactly one type matches
        // l_IxsTyp and its s_gen_cj is 1; any other value creates none.
        if (Configuration.GetDatabaseParameter("ssl_rad_cj_vytv", 0) != 0)
          switch (l_SSLCJPridel)
          {
            case "10":
              genCj = true;
              break;

            case "20":
              if (!l_IxsTyp.IsNullOrEmpty)
              {
                GSslstyp l_Datasource = new GSslstyp();

                m_Log.Log("SeznamTypuPisemnosti");

                var l_SeznamTypu = l_Datasource.SeznamTypuPisemnosti(
                  new GFilter<ColSslstyp>(ColSslstyp.Ixs, OperatorEnum.EqualTo, l_IxsTyp)
                  ).SeznamTypuPisemnosti;

                if (l_SeznamTypu.Rows.Count == 1 && l_SeznamTypu[0].s_gen_cj == 1)
                  genCj = true;
              }
              break;
          }

        m_Log.Log("GetStUtajIdDleIxsTypu");

        GDetWflspid wflspid = new GDetWflspid();
        GInt16 l_StUtajId = wflspid.GetStUtajIdDleIxsTypu(l_IxsTyp);

        // The returned time stamp is passed to ZalozCj as its date argument; ppoItem.Nazev is
        // passed twice, and the file name comes from the item.
        m_Log.Log("PodaniVlastniPisemnosti");
        // Otevreni vlastni pisemnosti
        GDateTime l_NepDat = l_SIDSslspid.PodaniVlastniPisemnosti(l_NewIXP, GString.Null, ppoItem.Nazev, l_IxsTyp, l_StUtajId,
                                                                    ppoItem.SpisPl, ppoItem.SpisZnak, ppoItem.Nazev, ppoItem.FileName,
                                                                    GString.Null, new GInt16(0), new GInt16(0), new GInt16(0), GString.Null,
                                                                    GString.Null, GString.Null, new GDateTime(DateTime.Now));

        // Zalozeni CJ
        if (genCj)
        {
          m_Log.Log("InitProcedure");

          GSSLInit l_SSLInit = new GSSLInit();
          // InitProcedure runs on a new GSSLInit before the reference number is created.
          l_SSLInit.InitProcedure();

          GWflsdcj l_WflSdcj = new GWflsdcj();

          GString l_OE = default(GString);
          GInt16 l_DRUpor = default(GInt16);
          GString l_ZkrDruhJednaci = default(GString);
          GInt32 l_Upor = default(GInt32);
          try
          {
            m_Log.Log("ZalozCj");
            // The ref outputs are not read afterwards. A failure gets its own GException, which
            // the outer catch wraps once more.
            l_WflSdcj.ZalozCj(l_NewIXP, l_NepDat, GInt16.Null, GString.Null, GInt32.Null, ref l_OE, ref l_DRUpor, ref l_ZkrDruhJednaci, ref l_Upor);
          }
          catch (Exception e)
          {
            //Vyskytla se chyba pri generovani pridelu c.j.
            throw new GException(GResources.Error21900039, GResources.Error29350012, e);
          }
        }

        ppoItem.Ixp = l_NewIXP;
        ppoItem.PodanoDoSSL = true;
      }
      catch (Exception ex)
      {
        throw new GException(GResources.Error29300015, GResources.Error29350001, ex);
      }
    }

    /// <summary>
    /// Empties the whole temp table through GSsltprd; it runs before and after each protocol, so no
    /// rows carry over to the next one.
    /// </summary>
    private void SmazVseTempTableTprd()
    {
      GSsltprd l_SsltprdDatasource = new GSsltprd();

      // smazani TEMP tabulky tprd
      l_SsltprdDatasource.SmazVsechnyZaznamy();
    }

    /// <summary>
    /// Naplni informacemi dokumetnu zmenenych v zadanem intervalu datumu tabulku TEMP_WFL_IXB.
    /// </summary>
    /// <param name="dateOd">Vychozi datum intervalu datumu</param>
    /// <param name="dateDo">Konecne datum intervalu datumu</param>
    /// <param name="index">Pocatecni hodnota poradoveho cisla - zacatek intervalu poradovych cisel pridelenych v ramci rady.</param>
    /// <param name="hasAnyRecords">Priznak, zda byly nalezeny vhodne zaznamy k zadanemu intervalu datumu</param>
    internal void LoadTempWflIxbTable(GDate dateOd, GDate dateDo, int index, out bool hasAnyRecords)
    {
      // Collects distinct IXPs. Received and sent documents count only with at least one file
      // (poc_soub > 0), changed documents count regardless, and the set merges duplicates across
      // the three lists.
      HashSet<GString> gIxpHashSet = new HashSet<GString>();

      GSsltprd l_SsltprdDatasource = new GSsltprd();

      // Assumed true and cleared only when the set ends up empty.
      hasAnyRecords = true;

      try
      {
        // smazani TEMP tabulky tprd
        m_Log.Log("SmazVsechnyZaznamy");
        // Emptied first, so the table afterwards holds only this period's IXPs.
        l_SsltprdDatasource.SmazVsechnyZaznamy();

        m_Log.Log("ReinitServerContext");
        this.ReinitServerContext();

        m_Log.Log("SeznamDokumentyPrijate");
        // Each row is checked again in memory on its own date field (dat_mpd0 here, dat_odes and
        // dat_zmena below), inclusive at both ends.
        foreach (GPpoDataSet.GDokumentyPrijateRow dokPrijaty in m_Tppo.SeznamDokumentyPrijate(dateOd, dateDo, false))
          if (IsInDateRange(new GDate(dokPrijaty.dat_mpd0), dateOd, dateDo))
          {
            if (dokPrijaty.poc_soub > 0 && !gIxpHashSet.Contains(dokPrijaty.ixp))
              gIxpHashSet.Add(dokPrijaty.ixp);
          }

        m_Log.Log("SeznamDokumentyOdeslane");
        foreach (GPpoDataSet.GDokumentyOdeslaneRow dokOdeslany in m_Tppo.SeznamDokumentyOdeslane(dateOd, dateDo, false))
          if (IsInDateRange(new GDate(dokOdeslany.dat_odes), dateOd, dateDo))
          {
            if (dokOdeslany.poc_soub > 0 && !gIxpHashSet.Contains(dokOdeslany.ixp))
              gIxpHashSet.Add(dokOdeslany.ixp);
          }

        m_Log.Log("SeznamDokumentyZmenene");
        GPpoDataSet.GDokumentyZmeneneDataTable l_Dt = m_Tppo.SeznamDokumentyZmenene(dateOd, dateDo, false);

        m_Log.Log("after SeznamDokumentyZmenene");

        int jj = 0;
        foreach (GPpoDataSet.GDokumentyZmeneneRow dokPrijaty in l_Dt)
          if (IsInDateRange(new GDate(dokPrijaty.dat_zmena), dateOd, dateDo))
          {
            jj++;

            // Progress is logged every 1000 matching changed rows.
            if (jj % 1000 == 0)
              m_Log.Log(jj.ToString());

            if (!gIxpHashSet.Contains(dokPrijaty.ixp))
              gIxpHashSet.Add(dokPrijaty.ixp);
          }

        // An empty set leaves the temp table empty and skips the insert.
        if (gIxpHashSet.Count == 0)
        {
          m_Log.Log("hasAnyRecords = false");
          hasAnyRecords = false;
          return;
        }

        m_Log.Log("CopyToArray");
        GString[] gIXPArray = new GString[gIxpHashSet.Count];
        gIxpHashSet.CopyTo(gIXPArray);

        m_Log.Log("PridejIxpPoradi");
        // The IXPs arrive in the set's enumeration order, which HashSet does not tie to the query
        // order.
        l_SsltprdDatasource.PridejIxpPoradi(gIXPArray, index);

        return;
      }
      catch (Exception e)
      {
        throw new GException(GResources.Error29300003, GResources.Error29350004, e);
      }
      finally
      {
        // Runs on every exit, including the early return for an empty set.
        CondDbDisconnect();
      }
    }

    /// <summary>
    /// Same collection as LoadTempWflIxbTable, but the queries take the exact window with time of
    /// day. The in-memory check converts both the row value and the bounds to GDate, so rows are
    /// re-checked only by calendar day; the hourly bounds come from the queries themselves.
    /// </summary>
    internal void LoadTempWflIxbTable2(GDateTime dateTimeOd, GDateTime dateTimeDo, int index, out bool hasAnyRecords)
    {
      HashSet<GString> gIxpHashSet = new HashSet<GString>();

      GSsltprd l_SsltprdDatasource = new GSsltprd();

      hasAnyRecords = true;

      try
      {
        Log.Info("Begin to load all changed records to temporary table");

        // smazani TEMP tabulky tprd
        Log.Debug("Cleaning temporary table");
        l_SsltprdDatasource.SmazVsechnyZaznamy();

        this.ReinitServerContext();

        Log.Info("Read all recieved records");
        foreach (GPpoDataSet.GDokumentyPrijateRow dokPrijaty in m_Tppo.SeznamDokumentyPrijate2(dateTimeOd, dateTimeDo, false))
          if (IsInDateRange(new GDate(dokPrijaty.dat_mpd0), (GDate)dateTimeOd, (GDate)dateTimeDo))
          {
            if (dokPrijaty.poc_soub > 0 && !gIxpHashSet.Contains(dokPrijaty.ixp))
              gIxpHashSet.Add(dokPrijaty.ixp);
          }

        Log.Info("Read all sent records");
        foreach (GPpoDataSet.GDokumentyOdeslaneRow dokOdeslany in m_Tppo.SeznamDokumentyOdeslane2(dateTimeOd, dateTimeDo, false))
          if (IsInDateRange(new GDate(dokOdeslany.dat_odes), (GDate)dateTimeOd, (GDate)dateTimeDo))
          {
            if (dokOdeslany.poc_soub > 0 && !gIxpHashSet.Contains(dokOdeslany.ixp))
              gIxpHashSet.Add(dokOdeslany.ixp);
          }

        Log.Info("Read all changed records");
        GPpoDataSet.GDokumentyZmeneneDataTable l_Dt = m_Tppo.SeznamDokumentyZmenene2(dateTimeOd, dateTimeDo, false);

        Log.Debug("Changed records read");

        int ii = 0;
        foreach (GPpoDataSet.GDokumentyZmeneneRow dokPrijaty in l_Dt)
          if (IsInDateRange(new GDate(dokPrijaty.dat_zmena), (GDate)dateTimeOd, (GDate)dateTimeDo))
          {
            ii++;

            if (ii % 1000 == 0)
              Log.Debug(ii.ToString());

            if (!gIxpHashSet.Contains(dokPrijaty.ixp))
              gIxpHashSet.Add(dokPrijaty.ixp);
          }

        if (gIxpHashSet.Count == 0)
        {
          Log.Info("No records found");

          hasAnyRecords = false;
          return;
        }

        Log.Debug("Copy found to an array");

        GString[] gIXPArray = new GString[gIxpHashSet.Count];
        gIxpHashSet.CopyTo(gIXPArray);

        Log.Info("Insert all found records to temp table");

        l_SsltprdDatasource.PridejIxpPoradi(gIXPArray, index);

        return;
      }
      catch (Exception e)
      {
        // Uses a different error code from the daily variant.
        throw new GException(GResources.Error21900044, GResources.Error29350004, e);
      }
      finally
      {
        CondDbDisconnect();
      }
    }

    /// <summary>
    /// Inclusive on both ends: a date equal to rangeFrom or rangeTo counts as in range.
    /// </summary>
    private bool IsInDateRange(GDate dateToCheck, GDate rangeFrom, GDate rangeTo)
    {
      bool wasInRange = false;
      if (dateToCheck >= rangeFrom && dateToCheck <= rangeTo)
      {
        wasInRange = true;
      }
      return wasInRange;
    }

    /// <summary>
    /// Runs GenerujTppo for the Zud protocol type and returns its list; exceptions propagate
    /// unchanged.
    /// </summary>
    public List<GPpoItem> GenerujTppoZUD()
    {
      List<GPpoItem> l = null;

      GenerujTppo(GPpoTpTypeEnum.Zud, out l);

      return l;
    }

    /// <summary>
    /// Same as above, with the protocol type chosen by the caller.
    /// </summary>
    public List<GPpoItem> GenerujTppoZUD(GPpoTpTypeEnum typ)
    {
      List<GPpoItem> l = null;

      GenerujTppo(typ, out l);

      return l;
    }
  }
}
