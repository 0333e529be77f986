using System;
using System.Data;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using System.Data.OleDb;
using System.IO;
using System.Globalization;
using Ionic.Zip;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.FileIO;
using System.Threading;
using System.Threading.Tasks;

namespace co_zpracování
{
    /// <summary>
    /// Holds no fields; all state of a run lives in locals and in the database helper objects
    /// passed from ZpracujSoubor down to ZpracujPaginy and ZpracujAdt.
    /// </summary>
    static class Zpracovani
    {
        /// <summary>
        /// Processes one package end to end; pocetAsync is the number of audit files parsed at the
        /// same time. The returned task ends with OperationCanceledException when Zastavit fires,
        /// and otherwise with the exception of ZpracujPaginy or of the first audit-file task that
        /// is awaited after failing.
        /// </summary>
        public static async Task ZpracujSoubor(CancellationToken Zastavit, IProgress<Status> Progress, Soubor Adresar, string id, string password, int pocetAsync)
        {
            // The whole body runs on a pool thread, so the blocking unzip, Access and Oracle calls
            // below never run on the caller's thread.
            await Task.Run(async () =>
            {
                // AdrSouboru is the package path; every value read below is parsed from it by
                // Soubor's static helpers, and the same path is what MoveFile and Dokonceno
                // receive later.
                string soubor = Adresar.AdrSouboru;
                string nazevSouboru = Soubor.GetSoubor(soubor);
                // This stop check, repeated between the steps below, passes the package to
                // MoveFile before ThrowIfCancellationRequested raises OperationCanceledException,
                // so a stop does not leave the package where it was picked up.
                if (Zastavit.IsCancellationRequested)
                {
                    Adresar.MoveFile(soubor, Progress);
                    Zastavit.ThrowIfCancellationRequested();
                }

                int Rok = Soubor.GetRok(soubor);
                byte Kvartal = Soubor.GetKvartal(soubor);
                string Uloha = Soubor.GetUloha(soubor);
                RoleEnum Role = Soubor.GetRole(soubor);
                Kraje Kraj = Soubor.GetKraj(soubor);
                string TazSoubor = Soubor.GetTazSoubor(soubor);
                // The extraction folder is the temp root plus the package name cut at its first
                // dot, so "abc.v2.zip" extracts into a folder named "abc".
                string adresaSouboru = Path.Combine(Adresar.AdrTemp, nazevSouboru.Split('.')[0]);
                Progress.Report(new Status($"{nazevSouboru} - zahájení zpracování ({DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}).", "green"));
                if (Zastavit.IsCancellationRequested)
                {
                    Adresar.MoveFile(soubor, Progress);
                    Zastavit.ThrowIfCancellationRequested();
                }

                Progress.Report(new Status($"{nazevSouboru} - rozzipování do {adresaSouboru}.", "black"));
                // Kontakty.mdb and the .adt files are later looked up in adresaSouboru, so this
                // extraction has to finish before the contact and audit steps start.
                Adresar.Unzip(soubor, adresaSouboru, "eds_slo");
                if (Zastavit.IsCancellationRequested)
                {
                    Adresar.MoveFile(soubor, Progress);
                    Zastavit.ThrowIfCancellationRequested();
                }

                // Both helpers are built from the same credentials; each connection is opened only
                // for the table-name lookup and closed again at once.
                Pagina orDbPagina = new Pagina(id, password);
                Kontakty orDbKontakt = new Kontakty(id, password);

                orDbPagina.ConnOpen();
                // The table name depends on task, year, quarter and role, so packages for
                // different periods or roles write into different tables.
                string TabPaginaNazev = orDbPagina.TabulkaGetNazev(Uloha, Rok, Kvartal, Role);
                orDbPagina.ConnClose();

                orDbKontakt.ConnOpen();
                string TabKontaktNazev = orDbKontakt.TabulkaGetNazev(Uloha, Rok, Kvartal, Role);
                orDbKontakt.ConnClose();

                Progress.Report(new Status($"{nazevSouboru} - zpracování kontaktů a pagin.", "black"));

                // ZpracujPaginy is synchronous; awaiting it here keeps the order, so contacts are
                // stored before dtKontakty is loaded below, and any exception it throws, including
                // a stop, leaves ZpracujSoubor here.
                await Task.Run(() => ZpracujPaginy(adresaSouboru, Rok, Kvartal, Uloha, Role, Kraj, TazSoubor, orDbPagina, TabPaginaNazev, orDbKontakt, TabKontaktNazev, id, password, Zastavit, Progress, Adresar, soubor));
                if (Zastavit.IsCancellationRequested)
                {
                    Adresar.MoveFile(soubor, Progress);
                    Zastavit.ThrowIfCancellationRequested();
                }

                // The audit and audit-error tables are resolved only after the contact and pagina
                // step has succeeded.
                Audittrail orDbAudittrail = new Audittrail(id, password);
                AudittrailChyba orDbAudittrailChyba = new AudittrailChyba(id, password);

                orDbAudittrail.ConnOpen();
                string TabAudittrailNazev = orDbAudittrail.TabulkaGetNazev(Uloha, Rok, Kvartal, Role);
                orDbAudittrail.ConnClose();

                orDbAudittrailChyba.ConnOpen();
                string TabAudittrailChybaNazev = orDbAudittrailChyba.TabulkaGetNazev(Uloha, Rok, Kvartal, Role);
                orDbAudittrailChyba.ConnClose();

                // Tables are created before any of the deletes or saves below touch them.
                orDbAudittrail.VytvoritTabulku(TabAudittrailNazev);
                orDbAudittrailChyba.VytvoritTabulku(TabAudittrailChybaNazev);

                // GetFiles returns only .adt files directly in the extraction folder, in no
                // guaranteed order, so audit files start in whatever order the file system lists
                // them.
                string[] Audittraily = Directory.GetFiles(adresaSouboru, "*.adt");

                // Loaded once and handed to every ZpracujAdt task, which only runs Select on it to
                // look up contact numbers.
                DataTable dtKontakty = orDbKontakt.VstupDoDotazniku(TabKontaktNazev);
                // posledniAdt is the index of the next file to start; Iterace counts slots filled
                // by the first fill and is never reset, so that fill happens only once.
                int posledniAdt = 0;
                // A fixed pool of pocetAsync slots; each slot holds the task of the file most
                // recently started in it, and an unused slot stays null.
                Task[] tasks = new Task[pocetAsync];
                int Iterace = 0;

                // Repeats until every file has been started: first empty slots are filled, then
                // finished slots are reused. Example with 5 files and pocetAsync 2: files 0 and 1
                // fill slots 0 and 1, later passes poll the slots and reuse each completed one for
                // files 2, 3 and 4, and once all five have started every slot is awaited.
                while (posledniAdt < Audittraily.Length)
                {
                    // The first fill stops at whichever comes first, the last file or the last
                    // slot; with 2 files and 4 slots, slots 2 and 3 stay null.
                    while ((posledniAdt < Audittraily.Length) && (Iterace < pocetAsync))
                    {
                        // The stop is checked before each file is started, before its old rows are
                        // deleted.
                        if (Zastavit.IsCancellationRequested)
                        {
                            Adresar.MoveFile(soubor, Progress);
                            Zastavit.ThrowIfCancellationRequested();
                        }

                        string AdtBezPripony = Path.GetFileNameWithoutExtension(Audittraily[posledniAdt]);
                        string AdtSoubor;
                        // A file name that already contains an underscore is stored as it is; any
                        // other gets the interviewer file appended, e.g. "A17.adt" with TazSoubor
                        // "T05" is stored as "A17_T05.adt".
                        if (AdtBezPripony.Contains("_"))
                        {
                            AdtSoubor = Path.GetFileName(Audittraily[posledniAdt]);
                        }
                        else
                        {
                            AdtSoubor = $"{AdtBezPripony}_{TazSoubor}.adt";
                        }

                        Progress.Report(new Status($"{nazevSouboru} - zpracování audittrailu {Path.GetFileName(Audittraily[posledniAdt])}.", "black"));

                        // SmazatData is called with the stored file name before the file's task
                        // starts, so whatever it removes is gone before that task saves the new
                        // rows.
                        orDbAudittrail.SmazatData(TabAudittrailNazev, AdtSoubor);
                        orDbAudittrailChyba.SmazatData(TabAudittrailChybaNazev, AdtSoubor);

                        // ZpracujAdt hands its work to a pool thread and returns a running task at
                        // once, so the loop goes on to the next slot without waiting.
                        tasks[Iterace] = ZpracujAdt(Audittraily[posledniAdt], AdtSoubor, orDbAudittrail, TabAudittrailNazev, orDbAudittrailChyba, TabAudittrailChybaNazev, orDbKontakt, TabKontaktNazev, Zastavit, dtKontakty, Progress, Adresar, soubor);

                        posledniAdt++;
                        Iterace++;
                    }

                    // Refill pass over all slots; when no slot has completed yet, the outer loop
                    // comes straight back here and polls again without any delay.
                    for (int i = 0; i < pocetAsync; i++)
                    {
                        // Null slots are skipped, and the posledniAdt test stops refilling once
                        // the last file has started, leaving the remaining tasks for the final
                        // wait.
                        if ((posledniAdt < Audittraily.Length) && (tasks[i] != null) && (tasks[i].IsCompleted))
                        {
                            // Awaiting the completed slot task rethrows its exception, if it had
                            // one, so a failed audit file ends the whole run here before the slot
                            // is reused.
                            await Task.Run(() => tasks[i]);
                            if (Zastavit.IsCancellationRequested)
                            {
                                Adresar.MoveFile(soubor, Progress);
                                Zastavit.ThrowIfCancellationRequested();
                            }

                            // Same naming rule, old-row deletion and task start as in the first
                            // fill, now for the slot just freed.
                            string AdtBezPripony = Path.GetFileNameWithoutExtension(Audittraily[posledniAdt]);
                            string AdtSoubor;
                            if (AdtBezPripony.Contains("_"))
                            {
                                AdtSoubor = Path.GetFileName(Audittraily[posledniAdt]);
                            }
                            else
                            {
                                AdtSoubor = $"{AdtBezPripony}_{TazSoubor}.adt";
                            }

                            Progress.Report(new Status($"{nazevSouboru} - zpracování audittrailu {Path.GetFileName(Audittraily[posledniAdt])}.", "black"));

                            orDbAudittrail.SmazatData(TabAudittrailNazev, AdtSoubor);
                            orDbAudittrailChyba.SmazatData(TabAudittrailChybaNazev, AdtSoubor);

                            tasks[i] = ZpracujAdt(Audittraily[posledniAdt], AdtSoubor, orDbAudittrail, TabAudittrailNazev, orDbAudittrailChyba, TabAudittrailChybaNazev, orDbKontakt, TabKontaktNazev, Zastavit, dtKontakty, Progress, Adresar, soubor);

                            posledniAdt++;
                        }
                    }

                    // Reached once the last file has started; the remaining tasks are awaited in
                    // slot order, and then the outer loop ends because posledniAdt equals the file
                    // count. With no .adt files the outer loop never runs.
                    if (posledniAdt == Audittraily.Length)
                    {
                        foreach (Task ukol in tasks)
                        {
                            if (ukol != null)
                            {
                                // Tasks already awaited in the refill pass are complete and return
                                // at once; a task that failed rethrows here.
                                await ukol;
                            }
                        }
                    }
                }

                // Completion is reported and Dokonceno receives the package only after every audit
                // task has finished without an exception.
                Progress.Report(new Status($"{nazevSouboru} - zpracování dokončeno.", "green"));
                Adresar.Dokonceno(soubor, Progress);

                // The connections of all four helpers are closed once more at the end of the run.
                orDbPagina.ConnClose();
                orDbKontakt.ConnClose();
                orDbAudittrail.ConnClose();
                orDbAudittrailChyba.ConnClose();
            });
        }



        /// <summary>
        /// Parses one audit-trail file into a fresh audit table and a fresh error table and saves
        /// both. Each line is read as "time,event:argument,tag:value,...": fields[0] is the time,
        /// fields[1] the event and every further column a tagged attribute. A line that fails
        /// anywhere goes to the error table and gets no audit row, but state it changed before
        /// failing stays. AdresaSouboru is the package path, used only for MoveFile.
        /// </summary>
        public static async Task ZpracujAdt(string adtCesta, string Soubor, Audittrail orDbAudittrail, string TabAudittrailNazev, AudittrailChyba orDbAudittrailChyba,
            string TabAudittrailChybaNazev, Kontakty orDbKontakt, string TabKontaktNazev, CancellationToken Zastavit, DataTable dtKontakty, IProgress<Status> Progress, Soubor Adresar, string AdresaSouboru)
        {
            // The returned task completes only after both tables have been saved, or faults with
            // the stop or save exception.
            await Task.Run(() =>
            {
                // Both tables start empty; they must have every column name written by
                // Audittrail_Vlozit and AudittrailChybaVlozit, since setting a missing column
                // throws.
                DataTable dtAudittrail = Audittrail.GetDt();
                DataTable dtAudittrailChyba = AudittrailChyba.GetDt();
                
                // State carried across lines: PK, ID_Form and PorKont describe the current form,
                // PoslAkce is the time of the last line that produced a row, and the session and
                // Enter Field variables remember the open session and the last entered field.
                ulong? PK = null;
                byte? PorKont = null;
                TimeSpan? RozdilCasu = null;
                string akce;
                int? ID_Form = null;
                string hodnota;
                string hodnota_puvodni;
                string field;
                string status = null;
                string pricinaAkce = null;
                string poznamka = null;
                string paralelni = null;
                string prikaz = null;
                // Raw text of the current line, kept so the error table can show what was read.
                string Chyba = "";
                int Radek = 0;
                DateTime? PoslAkce = null;
                bool sporovyPar;
                bool sessionProbiha = false;
                // Replaced by the time of each Start Session line; an Enter Form before any Start
                // Session therefore filters contacts against the moment this task started.
                DateTime startSessionCas = DateTime.Now;
                int startSessionRadek = 0;
                bool formZahajen;
                bool formProbiha = false;
                bool EnterBlok;
                string EnterBlokField = "";
                string EnterBlokHodnota = "";
                DateTime EnterBlokCas = DateTime.Now;
                TimeSpan? fieldCas = null;
                string[] dta;

                // The file is decoded with Windows code page 1250; fields are comma separated and
                // may be quoted, so a quoted value can contain commas.
                using (TextFieldParser parser = new TextFieldParser(adtCesta, System.Text.Encoding.GetEncoding(1250)))
                {
                    parser.TextFieldType = FieldType.Delimited;
                    parser.Delimiters = new string[] { "," };
                    parser.HasFieldsEnclosedInQuotes = true;

                    while (!parser.EndOfData)
                    {
                        // Checked before every line, so a stop during parsing saves neither table
                        // for this file.
                        if (Zastavit.IsCancellationRequested)
                        {
                            Adresar.MoveFile(AdresaSouboru, Progress);
                            Zastavit.ThrowIfCancellationRequested();
                        }

                        // Per-line values are cleared at the start of each line; PK, ID_Form,
                        // PorKont and the session and field-block state are not, which is how they
                        // carry from one line to the next.
                        akce = null;
                        field = null;
                        RozdilCasu = null;
                        fieldCas = null;
                        status = null;
                        pricinaAkce = null;
                        poznamka = null;
                        paralelni = null;
                        prikaz = null;
                        hodnota = null;
                        hodnota_puvodni = null;

                        sporovyPar = false;
                        formZahajen = false;
                        EnterBlok = false;

                        string[] fields;
                        try
                        {
                            // LineNumber is read before ReadFields, so Radek is the number of the
                            // line about to be parsed; PeekChars keeps its raw text, up to 1000
                            // characters, without moving the parser.
                            Radek = Convert.ToInt32(parser.LineNumber);
                            Chyba = parser.PeekChars(1000);
                            fields = parser.ReadFields();
                        }
                        catch (MalformedLineException ex)
                        {
                            // A line the CSV parser cannot split is logged and skipped; PoslAkce
                            // stays unchanged, so the next line's time gap is measured from the
                            // last recorded line.
                            AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, $"Nepodařilo se separovat řádek. ({ex})");
                            continue;
                        }

                        try
                        {
                            // The event column is split on colons, so "Enter Field:Vek" gives
                            // event "Enter Field" and field "Vek"; an event that reads dta[1]
                            // without a colon part throws IndexOutOfRangeException, which the
                            // catch below logs.
                            dta = fields[1].Split(':');
                            switch (dta[0])
                            {
                                // Opens a field block: the field's name and time are kept so the
                                // matching Leave Field can report how long the field was open and
                                // what value it had on entry.
                                case "Enter Field":
                                    akce = "Enter Field";
                                    field = dta[1];
                                    EnterBlok = true;
                                    EnterBlokField = field;
                                    EnterBlokCas = System.Convert.ToDateTime(fields[0]);
                                    break;
                                case "Leave Field":
                                    akce = "Leave Field";
                                    field = dta[1];
                                    // Leave Field pairs with the last Enter Field by name.
                                    // Example: Enter Field:Vek at 10:00:00 with Value:30, then
                                    // Leave Field:Vek at 10:00:12 gives Hodnota_puvodni "30" and
                                    // Field_Cas 00:00:12. A name mismatch is logged, but the row
                                    // is still added without those two values.
                                    if (EnterBlokField == field)
                                    {
                                        hodnota_puvodni = EnterBlokHodnota;
                                        fieldCas = (System.Convert.ToDateTime(fields[0])).Subtract(EnterBlokCas);
                                    }
                                    else
                                    {
                                        AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Nebyl nalezen odpovídající EnterField");
                                    }
                                    break;
                                // Start Session resets form, contact number and field block; its
                                // line number is kept so the later Enter Form can write PK,
                                // PorKont and ID_Form back into this row, and its time becomes
                                // startSessionCas only after the row is added.
                                case "Start Session":
                                    akce = "Start Session";
                                    sporovyPar = true;
                                    sessionProbiha = true;
                                    startSessionRadek = Radek;
                                    formProbiha = false;
                                    PorKont = null;
                                    EnterBlokField = "";
                                    EnterBlokHodnota = null;
                                    break;
                                // End Session closes the open form and session; without a
                                // preceding Start Session it is logged but still added as a row.
                                case "End Session":
                                    akce = "End Session";
                                    formProbiha = false;
                                    if (!sessionProbiha)
                                    {
                                        AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Nebyl nalezen odpovídající StartSession");
                                    }
                                    sessionProbiha = false;
                                    break;
                                // The contact lookup for Enter Form runs only after the attribute
                                // columns are read, so a Key on this same line is already in PK; a
                                // non-numeric form number throws and the line is logged instead of
                                // added.
                                case "Enter Form":
                                    formProbiha = true;
                                    formZahajen = true;
                                    akce = "Enter Form";
                                    ID_Form = Convert.ToInt32(dta[1]);
                                    if (!sessionProbiha)
                                    {
                                        AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Před EnterForm nebyl nalezen StartSession");
                                    }
                                    break;
                                // Leave Form only checks that a form is open and does not close
                                // it, so PK and ID_Form stay set until End Session or the next
                                // Start Session.
                                case "Leave Form":
                                    akce = "Leave Form";
                                    if (!formProbiha)
                                    {
                                        AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Nebyl nalezen odpovídající StartSession EnterForm");
                                    }
                                    break;
                                case "Action":
                                    // For Action lines the argument itself is stored as the action
                                    // name.
                                    akce = dta[1];
                                    break;
                                default:
                                    // Any other event throws; the catch below logs the exception
                                    // message for this line.
                                    throw new NotImplementedException();
                            }

                            // Columns from the third on are tagged "Name:value"; a later column
                            // overrides an earlier one with the same tag, and a Field tag
                            // overrides the field name taken from the event column.
                            for (int j = 2; j <= fields.Length - 1; j++)
                            {
                                dta = fields[j].Split(':');
                                switch (dta[0])
                                {
                                    case "Field":
                                        field = dta[1];
                                        break;
                                    // Value and Remark rejoin everything after the first colon, so
                                    // "Value:12:30" keeps "12:30"; the other tags keep only the
                                    // text up to the next colon. A Value on an Enter Field line is
                                    // remembered as the field's entry value.
                                    case "Value":
                                        hodnota = dta[1];
                                        for (int i = 2; i <= dta.Length - 1; i++)
                                        {
                                            hodnota = hodnota + ":" + dta[i];
                                        }
                                        if (EnterBlok)
                                        {
                                            EnterBlokHodnota = hodnota;
                                        }
                                        break;
                                    case "Cause":
                                        pricinaAkce = dta[1];
                                        break;
                                    case "Status":
                                        status = dta[1];
                                        break;
                                    case "Key":
                                        // Spaces become zeros before parsing, so "37 512" gives
                                        // 370512; a key that is not a non-negative number throws
                                        // and the line is logged.
                                        PK = Convert.ToUInt64(dta[1].Replace(" ", "0"));
                                        break;
                                    case "Remark":
                                        poznamka = dta[1];
                                        for (int i = 2; i <= dta.Length - 1; i++)
                                        {
                                            poznamka = poznamka + ":" + dta[i];
                                        }
                                        break;
                                    case "Parallel":
                                        paralelni = dta[1];
                                        break;
                                    case "Command":
                                        prikaz = dta[1];
                                        break;
                                    default:
                                        // An unknown tag throws, so the whole line is logged and
                                        // no audit row is added for it.
                                        throw new NotImplementedException();
                                }
                            }

                            // On Enter Form the contact number is looked up: among the contact
                            // rows with this PK at or before the session start, the newest is
                            // taken, and only if it is at most 30 seconds older than that start.
                            // Example: session start 10:00:00; a contact at 09:59:45 gives its
                            // PORKONT, one at 09:59:20 gives null.
                            if (formZahajen)
                            {
                                DateTime startMinus30 = startSessionCas.AddSeconds(-30);
                                // The DataTable filter takes startSessionCas as a date literal
                                // in the invariant format that the expression parser reads.
                                string filtr = $"PK = '{PK}' AND (DATUMODSYSTEMOVE = #{startSessionCas.ToString(CultureInfo.InvariantCulture)}# OR DATUMODSYSTEMOVE < #{startSessionCas.ToString(CultureInfo.InvariantCulture)}#)";
                                // Sorted newest first, so selected[0] is the latest contact at or
                                // before the session start.
                                var selected = dtKontakty.Select(filtr, "DATUMODSYSTEMOVE DESC");
                                if ((selected.Length != 0) && (Convert.ToDateTime(selected[0]["DATUMODSYSTEMOVE"]) >= startMinus30))
                                {
                                    // PORKONT must parse as a byte, 0 to 255; any other value
                                    // throws and the line is logged instead.
                                    PorKont = byte.Parse(Convert.ToString(selected[0]["PORKONT"]));
                                }
                                else
                                {
                                    PorKont = null;
                                }

                                // The Start Session row is back-filled only inside an open
                                // session; Audittrail_Aktualizovat throws, and the line is logged,
                                // when that row is not present exactly once, e.g. when adding the
                                // Start Session line itself failed.
                                if (sessionProbiha)
                                {
                                    Audittrail_Aktualizovat(ref dtAudittrail, startSessionRadek, PK, PorKont, ID_Form);
                                }
                            }

                            // RozdilCasu is the gap to the previous recorded line and zero for the
                            // first; 10:00:05 after 10:00:00 gives 00:00:05.
                            if (PoslAkce != null)
                            {
                                //rozdil času akcí
                                RozdilCasu = (System.DateTime.Parse(fields[0])).Subtract(Convert.ToDateTime(PoslAkce));
                            }
                            else
                            {
                                RozdilCasu = new TimeSpan();
                            }
                            // The row is added before startSessionCas, PK and PoslAkce are
                            // updated, so it carries the state as it stood on this line.
                            Audittrail_Vlozit(ref dtAudittrail, Radek, Soubor, PK, PorKont, System.Convert.ToDateTime(fields[0]), RozdilCasu.Value, akce, ID_Form, hodnota, hodnota_puvodni, field, status, pricinaAkce, poznamka, paralelni, prikaz, fieldCas);

                            if (sporovyPar) //Start Session
                            {
                                startSessionCas = DateTime.Parse(fields[0]); //Začátek sporového bloku
                            }

                            // Outside a form, PK and ID_Form are dropped after each line, so a key
                            // on a non-form line does not carry into later rows.
                            if (!formProbiha)
                            {
                                PK = null;
                                ID_Form = null;
                            }

                            // Only lines that reached this point move PoslAkce; a line that failed
                            // earlier leaves the previous time in place.
                            PoslAkce = System.DateTime.Parse(fields[0]);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure on the line, such as a bad time, unknown event or
                            // tag or failed lookup, is logged with its message; no audit row is
                            // added and parsing goes on with the next line.
                            AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, ex.Message);
                        }
                    }
                }

                // A stop after the last line still prevents saving, so both parsed tables are
                // dropped.
                if (Zastavit.IsCancellationRequested)
                {
                    Adresar.MoveFile(AdresaSouboru, Progress);
                    Zastavit.ThrowIfCancellationRequested();
                }

                // Both tables are saved only after the whole file has been parsed, the audit rows
                // first and then the errors.
                orDbAudittrail.UlozData(TabAudittrailNazev, ref dtAudittrail);
                orDbAudittrailChyba.UlozData(TabAudittrailChybaNazev, ref dtAudittrailChyba);
            });
        }



        /// <summary>
        /// Synchronous overload: loads the contact table itself on every call and parses the file
        /// with the same event and tag rules as the task-returning overload. A stop throws
        /// OperationCanceledException without calling MoveFile, and there is no stop check before
        /// saving.
        /// </summary>
        public static void ZpracujAdt(string adtCesta, string Soubor, Audittrail orDbAudittrail, string TabAudittrailNazev, AudittrailChyba orDbAudittrailChyba, 
            string TabAudittrailChybaNazev, Kontakty orDbKontakt, string TabKontaktNazev, CancellationToken zastavit)
        {
            // The contact table is read here for each file, so callers need no loaded copy, but
            // each call reads the whole table again.
            DataTable dtKontakty = orDbKontakt.VstupDoDotazniku(TabKontaktNazev);
            DataTable dtAudittrail = Audittrail.GetDt();
            DataTable dtAudittrailChyba = AudittrailChyba.GetDt();

            ulong? PK = null;
            byte? PorKont = null;
            TimeSpan? RozdilCasu = null;
            string akce;
            int? ID_Form = null;
            string hodnota;
            string hodnota_puvodni;
            string field;
            string status = null;
            string pricinaAkce = null;
            string poznamka = null;
            string paralelni = null;
            string prikaz = null;
            string Chyba = "";
            int Radek = 0;
            DateTime? PoslAkce = null; //výpočtová proměnná
            bool sporovyPar;
            bool sessionProbiha = false;
            DateTime startSessionCas = DateTime.Now;
            int startSessionRadek = 0;
            bool formZahajen;
            bool formProbiha = false; //ukládat do ID_Form?
            bool EnterBlok; //Je Enter blok ... pro výpočet trvání. Enter Field to může být po Save, která je ukončí a až pak uloží data do DB.
            string EnterBlokField = "";
            string EnterBlokHodnota = "";
            DateTime EnterBlokCas = DateTime.Now;
            TimeSpan? fieldCas = null;
            string[] dta; //data rozdělená podle :

            using (TextFieldParser parser = new TextFieldParser(adtCesta, System.Text.Encoding.GetEncoding(1250)))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.Delimiters = new string[] { "," };
                parser.HasFieldsEnclosedInQuotes = true;

                while (!parser.EndOfData)
                {
                    // A stop throws before the next line; neither table is saved and no package is
                    // moved.
                    zastavit.ThrowIfCancellationRequested();

                    akce = null;
                    field = null;
                    RozdilCasu = null;
                    fieldCas = null;
                    status = null;
                    pricinaAkce = null;
                    poznamka = null;
                    paralelni = null;
                    prikaz = null;
                    hodnota = null;
                    hodnota_puvodni = null;

                    sporovyPar = false;
                    formZahajen = false;
                    EnterBlok = false;

                    string[] fields;
                    try
                    {
                        // Radek and the raw text are taken before ReadFields, as in the
                        // task-returning overload, so errors refer to the line just read.
                        Radek = Convert.ToInt32(parser.LineNumber);
                        Chyba = parser.PeekChars(1000);
                        fields = parser.ReadFields();
                    }
                    catch (MalformedLineException ex)
                    {
                        // An unsplittable line is logged and skipped without moving PoslAkce.
                        AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, $"Nepodařilo se separovat řádek. ({ex})");
                        continue;
                    }

                    try
                    {
                        // Event handling matches the task-returning overload: field blocks pair by
                        // name, sessions and forms are checked for their opening line, and unknown
                        // events throw.
                        dta = fields[1].Split(':');
                        switch (dta[0])
                        {
                            case "Enter Field":
                                akce = "Enter Field";
                                field = dta[1];
                                EnterBlok = true;
                                EnterBlokField = field;
                                EnterBlokCas = System.Convert.ToDateTime(fields[0]);
                                break;
                            case "Leave Field":
                                akce = "Leave Field";
                                field = dta[1];
                                if (EnterBlokField == field)
                                {
                                    hodnota_puvodni = EnterBlokHodnota;
                                    fieldCas = (System.Convert.ToDateTime(fields[0])).Subtract(EnterBlokCas);
                                }
                                else
                                {
                                    AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Nebyl nalezen odpovídající EnterField");
                                }
                                break;
                            case "Start Session":
                                akce = "Start Session";
                                sporovyPar = true;
                                sessionProbiha = true;
                                // The Start Session line number is kept for the back-fill done on
                                // the next Enter Form.
                                startSessionRadek = Radek;
                                formProbiha = false;
                                PorKont = null;
                                EnterBlokField = "";
                                EnterBlokHodnota = null;
                                break;
                            case "End Session":
                                akce = "End Session";
                                formProbiha = false;
                                if (!sessionProbiha)
                                {
                                    AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Nebyl nalezen odpovídající StartSession");
                                }
                                sessionProbiha = false;
                                break;
                            case "Enter Form":
                                formProbiha = true;
                                formZahajen = true;
                                akce = "Enter Form";
                                ID_Form = Convert.ToInt32(dta[1]);
                                if (!sessionProbiha)
                                {
                                    AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Před EnterForm nebyl nalezen StartSession");
                                }
                                break;
                            case "Leave Form":
                                akce = "Leave Form";
                                // Leave Form leaves formProbiha set, so the form's PK and ID_Form
                                // carry on until the session ends.
                                if (!formProbiha)
                                {
                                    AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, "Nebyl nalezen odpovídající StartSession EnterForm");
                                }
                                break;
                            case "Action":
                                akce = dta[1];
                                break;
                            default:
                                throw new NotImplementedException();
                        }

                        for (int j = 2; j <= fields.Length - 1; j++)
                        {
                            dta = fields[j].Split(':');
                            switch (dta[0])
                            {
                                case "Field":
                                    field = dta[1];
                                    break;
                                case "Value":
                                    hodnota = dta[1];
                                    for (int i = 2; i <= dta.Length - 1; i++)
                                    {
                                        hodnota = hodnota + ":" + dta[i];
                                    }
                                    if (EnterBlok)
                                    {
                                        EnterBlokHodnota = hodnota;
                                    }
                                    break;
                                case "Cause":
                                    pricinaAkce = dta[1];
                                    break;
                                case "Status":
                                    status = dta[1];
                                    break;
                                case "Key":
                                    // Spaces become zeros, so "37 512" gives 370512.
                                    PK = Convert.ToUInt64(dta[1].Replace(" ", "0"));
                                    break;
                                case "Remark":
                                    poznamka = dta[1];
                                    for (int i = 2; i <= dta.Length - 1; i++)
                                    {
                                        poznamka = poznamka + ":" + dta[i];
                                    }
                                    break;
                                case "Parallel":
                                    paralelni = dta[1];
                                    break;
                                case "Command":
                                    prikaz = dta[1];
                                    break;
                                default:
                                    throw new NotImplementedException();
                            }
                        }

                        // Same 30-second contact lookup as the task-returning overload: the newest
                        // contact at or before the session start counts only if no older than 30
                        // seconds before it.
                        if (formZahajen)
                        {
                            DateTime startMinus30 = startSessionCas.AddSeconds(-30);
                            string filtr = $"PK = '{PK}' AND (DATUMODSYSTEMOVE = #{startSessionCas.ToString(CultureInfo.InvariantCulture)}# OR DATUMODSYSTEMOVE < #{startSessionCas.ToString(CultureInfo.InvariantCulture)}#)";
                            var selected = dtKontakty.Select(filtr, "DATUMODSYSTEMOVE DESC");
                            if ((selected.Length != 0) && (Convert.ToDateTime(selected[0]["DATUMODSYSTEMOVE"]) >= startMinus30))
                            {
                                PorKont = byte.Parse(Convert.ToString(selected[0]["PORKONT"]));
                            }
                            else
                            {
                                PorKont = null;
                            }

                            if (sessionProbiha)
                            {
                                Audittrail_Aktualizovat(ref dtAudittrail, startSessionRadek, PK, PorKont, ID_Form);
                            }
                        }

                        // Time gap to the previous recorded line, zero for the first line of the
                        // file.
                        if (PoslAkce != null)
                        {
                            //rozdil času akcí
                            RozdilCasu = (System.DateTime.Parse(fields[0])).Subtract(Convert.ToDateTime(PoslAkce));
                        }
                        else
                        {
                            RozdilCasu = new TimeSpan();
                        }
                        Audittrail_Vlozit(ref dtAudittrail, Radek, Soubor, PK, PorKont, System.Convert.ToDateTime(fields[0]), RozdilCasu.Value, akce, ID_Form, hodnota, hodnota_puvodni, field, status, pricinaAkce, poznamka, paralelni, prikaz, fieldCas);

                        if (sporovyPar) //Start Session
                        {
                            startSessionCas = DateTime.Parse(fields[0]); //Začátek sporového bloku
                        }

                        // Outside a form PK and ID_Form are cleared after each line.
                        if (!formProbiha)
                        {
                            PK = null;
                            ID_Form = null;
                        }

                        PoslAkce = System.DateTime.Parse(fields[0]);
                    }
                    catch (Exception ex)
                    {
                        // Failed lines are logged with the exception message and produce no audit
                        // row.
                        AudittrailChybaVlozit(ref dtAudittrailChyba, Radek, Soubor, Chyba, ex.Message);
                    }
                }
            }

            // Saved even when some lines failed; those failures are in the error table.
            orDbAudittrail.UlozData(TabAudittrailNazev, ref dtAudittrail);
            orDbAudittrailChyba.UlozData(TabAudittrailChybaNazev, ref dtAudittrailChyba);
        }



        /// <summary>
        /// Adds one audit row; each null argument becomes DBNull so the column is stored as a
        /// database null. Interaction.IIf evaluates both branches and returns object, which is what
        /// the DataRow indexer takes.
        /// </summary>
        internal static void Audittrail_Vlozit(ref DataTable dtAudittrail, int Radek, string Soubor, ulong? PK, byte? PorKont, DateTime? Datum_cas, TimeSpan RozdilCasu, string Akce, int? ID_Form,
            string Hodnota, string Hodnota_puvodni, string Field, string Status, string PricinaAkce, string Poznamka, string Paralelni_blok, string Prikaz, TimeSpan? Field_Cas)
        {
            DataRow ro1 = dtAudittrail.NewRow();
            ro1["Radek"] = Radek;
            ro1["Soubor"] = Soubor;
            ro1["PK"] = Interaction.IIf(PK != null, PK, DBNull.Value);
            ro1["PorKont"] = Interaction.IIf(PorKont != null, PorKont, DBNull.Value);
            // Datum_Cas is stored as text in the current culture's format; a null time gives an
            // empty string, not DBNull.
            ro1["Datum_Cas"] = Convert.ToString(Datum_cas);
            // RozdilCasu cannot be null here; ZpracujAdt passes zero for a file's first line.
            ro1["RozdilCasu"] = RozdilCasu;
            ro1["Akce"] = Interaction.IIf(Akce != null, Akce, DBNull.Value);
            ro1["ID_Form"] = Interaction.IIf(ID_Form != null, ID_Form, DBNull.Value);
            ro1["Hodnota"] = Interaction.IIf(Hodnota != null, Hodnota, DBNull.Value);
            ro1["Hodnota_puvodni"] = Interaction.IIf(Hodnota_puvodni != null, Hodnota_puvodni, DBNull.Value);
            ro1["Field"] = Interaction.IIf(Field != null, Field, DBNull.Value);
            ro1["Status"] = Interaction.IIf(Status != null, Status, DBNull.Value);
            ro1["PricinaAkce"] = Interaction.IIf(PricinaAkce != null, PricinaAkce, DBNull.Value);
            ro1["Poznamka"] = Interaction.IIf(Poznamka != null, Poznamka, DBNull.Value);
            ro1["Paralelni_blok"] = Interaction.IIf(Paralelni_blok != null, Paralelni_blok, DBNull.Value);
            ro1["Prikaz"] = Interaction.IIf(Prikaz != null, Prikaz, DBNull.Value);
            ro1["Field_Cas"] = Interaction.IIf(Field_Cas != null, Field_Cas, DBNull.Value);
            dtAudittrail.Rows.Add(ro1);
        }



        /// <summary>
        /// Back-fills PK, PorKont and ID_Form of the row whose Radek matches. Exactly one match is
        /// required: zero or several throw, and ZpracujAdt's catch logs that against the line being
        /// parsed.
        /// </summary>
        internal static void Audittrail_Aktualizovat(ref DataTable dtAudittrail, int Radek, ulong? PK, byte? PorKont, int? ID_Form)
        {
            DataRow[] dra = dtAudittrail.Select($"Radek={Radek}");
            if (dra.Length == 1)
            {
                dra[0]["PK"] = Interaction.IIf(PK != null, PK, DBNull.Value);
                dra[0]["PorKont"] = Interaction.IIf(PorKont != null, PorKont, DBNull.Value);
                dra[0]["ID_Form"] = Interaction.IIf(ID_Form != null, ID_Form, DBNull.Value);
            }
            else
            {
                throw new Exception("Nebyl nalezen jeden řádek.");
            }
        }



        private static void AudittrailChybaVlozit(ref DataTable dtAudittrailChyba, int Radek, string Soubor, string Zdroj, string Chyba)
        {
            DataRow[] dra = dtAudittrailChyba.Select("Radek=" + Radek);
            if (dra.Length == 0)
            {
                DataRow ro2 = dtAudittrailChyba.NewRow();
                ro2["Radek"] = Radek;
                ro2["Soubor"] = Soubor;
                ro2["Zdroj"] = Zdroj;
                ro2["Chyba"] = Chyba;
                dtAudittrailChyba.Rows.Add(ro2);
            }
            else
            {
                // Zdroj from the first error is kept; later errors for the same line change only
                // Chyba.
                DataRow dr = dra[0];
                dr["Chyba"] = dr["Chyba"] + Environment.NewLine + Chyba;
            }
        }



        /// <summary>
        /// Replaces the contacts for the package's scope and upserts its paginas: both tables are
        /// created, old contacts are deleted by role, Kontakty.mdb in the extraction folder is
        /// read, each pagina goes through a stored procedure and all contacts are saved as new
        /// rows. This overload has no stop checks and sends a null task as an empty string.
        /// </summary>
        public static void ZpracujPaginy(string soubor, int Rok, byte Kvartal, string Uloha, RoleEnum Role, Kraje Kraj, string TazSoubor, Pagina orDbPagina,
            string TabPaginaNazev, Kontakty orDbKontakt, string TabKontaktNazev, string id, string password)
        {
            orDbPagina.VytvoritTabulku(TabPaginaNazev);
            orDbKontakt.VytvoritTabulku(TabKontaktNazev);

            // Role decides which old contacts are deleted: a Tazatel package by its interviewer
            // file, a Garant package by region, SprávceČR with the table name alone; any other
            // role throws before the Access file is read.
            switch (Role)
            {
                case RoleEnum.Tazatel:
                    orDbKontakt.SmazatData(TabKontaktNazev, TabPaginaNazev, TazSoubor);
                    break;
                case RoleEnum.Garant:
                    orDbKontakt.SmazatData(TabKontaktNazev, Kraj);
                    break;
                case RoleEnum.SprávceČR:
                    orDbKontakt.SmazatData(TabKontaktNazev);
                    break;
                default:
                    throw new Exception("Špatný původ souboru.");
            }

            // soubor here is the extraction folder, not the package path.
            string pag = Path.Combine(soubor, "Kontakty.mdb");

            // The Access password is kept encrypted in isolated storage under "MDB". When absent,
            // the user is asked through HesloMDB and the encrypted answer is stored for later
            // runs; a cancelled dialog ends the call with FileNotFoundException.
            if (!IsolatedStorage.ExistujeSoubor("MDB"))
            {
                // The dialog is created and shown on the UI thread, since this runs on a pool thread.
                HesloMDB hesloMDB = null;
                // hesloMDB is assigned inside the dispatched lambda so its Heslo can be read here
                // after the dialog has closed.
                bool? vysledek = System.Windows.Application.Current.Dispatcher.Invoke(() => (hesloMDB = new HesloMDB()).ShowDialog());
                if (vysledek == true)
                {
                    IsolatedStorage.ZapisSoubor("MDB", Krypt.Kryptuj(hesloMDB.Heslo));
                }
                else
                {
                    throw new FileNotFoundException("Šifrovaný soubor s heslem pro MDB souboty kontaktů nebyl nalezen.");
                }
            }

            // The Jet 4.0 OLE DB provider opens the .mdb with the decrypted password; that
            // provider exists only for 32-bit processes.
            string conStr = $@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=""{pag}"";Jet OLEDB:Database Password={Krypt.Dekryptuj(IsolatedStorage.CtiSoubor("MDB"))};";
            // PK is built in Access from district and pagina: a pagina below 9999 gets a 0 between
            // them, so Okres 37 and Pagina 512 give "370512" and VAL turns that into 370512;
            // pagina 9999 and above is joined directly. Poznamka is cut to its last 2000
            // characters.
            string cmdStr = @"SELECT VAL(IIF([Pagina]<9999,[Okres] & '0' & [Pagina], [Okres] & [Pagina])) AS PK,  CisBytu, CisObec, ID_VyslSetr, ID_VyslSetr_Pred, Modul, NazObec, ObdZar, OsobniCislo, PocClenDom, PocDom, PosNav, Right(Poznamka,2000) As Poznamka, RefRok, RefObd, SO, TazSoubor, Vlna, VyslHD1, VyslHD2 FROM Pagina WHERE Uloha=?;";

            DataTable dtPaginaAccess = Pagina.GetDt();
            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmdStr, conStr))
            {
                // OLE DB binds ? parameters by position, so the name given here is not matched
                // against the query text.
                adapter.SelectCommand.Parameters.AddWithValue("Uloha", Uloha ?? "");
                adapter.Fill(dtPaginaAccess);
            }

            // One connection and one command serve every row: the parameter set is built once and
            // only the values change per row.
            using (OracleConnection objConn = new OracleConnection(dbBase.GetConnStr(id, password)))
            using (OracleCommand cmd = new OracleCommand("SETDOM.Pagina_UPSERT_P", objConn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // The target table reaches the procedure as a schema-qualified name.
                cmd.Parameters.Add("pNazevTabulky", OracleDbType.Varchar2).Value = "SETDOM." + TabPaginaNazev;
                // Parameter objects come from Pagina; the names indexed below, such as pPK, must
                // equal the names these return or the indexer throws.
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PK());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_CisBytu());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_CisObec());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_ID_VyslSetr());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_ID_VyslSetr_Pred());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_Modul());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_NazObec());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_ObdZar());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_OsobniCislo());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PocClenDom());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PocDom());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PosNav());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_Poznamka());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_RefRok());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_RefObd());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_SO());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_TazSoubor());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_Vlna());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_VyslHD1());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_VyslHD2());
                objConn.Open();
                // Each Access row is one stored-procedure call, so the number of round trips
                // equals the number of paginas.
                foreach (DataRow dr in dtPaginaAccess.Rows)
                {
                    // PK is sent as text, so 370512 goes as "370512".
                    cmd.Parameters["pPK"].Value = dr["PK"].ToString();
                    cmd.Parameters["pCisBytu"].Value = dr["CisBytu"];
                    cmd.Parameters["pCisObec"].Value = dr["CisObec"];
                    cmd.Parameters["pID_VyslSetr"].Value = dr["ID_VyslSetr"];
                    cmd.Parameters["pID_VyslSetr_Pred"].Value = dr["ID_VyslSetr_Pred"];
                    cmd.Parameters["pModul"].Value = dr["Modul"];
                    cmd.Parameters["pNazObec"].Value = dr["NazObec"];
                    cmd.Parameters["pObdZar"].Value = dr["ObdZar"];
                    cmd.Parameters["pOsobniCislo"].Value = dr["OsobniCislo"];
                    cmd.Parameters["pPocClenDom"].Value = dr["PocClenDom"];
                    cmd.Parameters["pPocDom"].Value = dr["PocDom"];
                    cmd.Parameters["pPosNav"].Value = dr["PosNav"];
                    cmd.Parameters["pPoznamka"].Value = dr["Poznamka"];
                    cmd.Parameters["pRefRok"].Value = dr["RefRok"];
                    cmd.Parameters["pRefObd"].Value = dr["RefObd"];
                    cmd.Parameters["pSO"].Value = dr["SO"];
                    cmd.Parameters["pTazSoubor"].Value = dr["TazSoubor"];
                    cmd.Parameters["pVlna"].Value = dr["Vlna"];
                    cmd.Parameters["pVyslHD1"].Value = dr["VyslHD1"];
                    cmd.Parameters["pVyslHD2"].Value = dr["VyslHD2"];
                    cmd.ExecuteNonQuery();
                }
                objConn.Close();
            }

            // Contacts are read with the same PK rule; rows with Okres 0 are left out.
            cmdStr = @"SELECT VAL(IIF([Pagina]<9999,[Okres] & '0' & [Pagina], [Okres] & [Pagina])) AS PK, PorKont, DatumOdSkutecne, DatumDoSkutecne, DatumOdSystemove, DatumDoSystemove, DatumDalsiSchuzka, ID_VyslSetr, ID_Akce, OsobniCislo, Right(Poznamka,2000) As Poznamka, Dalkove, Zobrazit FROM Kontakt WHERE Uloha=? And Okres<>0;";

            DataTable dtKontaktAccess = Kontakty.GetDt();
            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmdStr, conStr))
            {
                adapter.SelectCommand.Parameters.AddWithValue("Uloha", Uloha ?? "");
                adapter.Fill(dtKontaktAccess);
            }

            // Fill leaves loaded rows Unchanged; SetAdded marks each one Added, the state a
            // DataAdapter update writes as an insert.
            foreach (DataRow dr in dtKontaktAccess.Rows)
            {
                dr.SetAdded();
            }

            // All contacts are saved in one call, after the old contacts of this scope were
            // deleted above.
            orDbKontakt.UlozData(TabKontaktNazev, ref dtKontaktAccess);

            // Only the pagina helper's connection is closed here; the contact helper's is left to
            // the caller.
            orDbPagina.ConnClose();
        }



        /// <summary>
        /// This is the variant used by ZpracujSoubor. It adds cancellation checks and package
        /// moving.
        /// </summary>
        public static void ZpracujPaginy(string soubor, int Rok, byte Kvartal, string Uloha, RoleEnum Role, Kraje Kraj, string TazSoubor, Pagina orDbPagina,
            string TabPaginaNazev, Kontakty orDbKontakt, string TabKontaktNazev, string id, string password, CancellationToken Zastavit, IProgress<Status> Progress, Soubor Adresar, string AdresaSouboru)
        {
            // Tables are created and old contacts deleted before any stop check, so a stop later
            // in this method leaves the contact scope emptied.
            orDbPagina.VytvoritTabulku(TabPaginaNazev);
            orDbKontakt.VytvoritTabulku(TabKontaktNazev);

            // Same role rule as the other overload: interviewer file, region or whole table, and
            // any other role throws.
            switch (Role)
            {
                case RoleEnum.Tazatel:
                    orDbKontakt.SmazatData(TabKontaktNazev, TabPaginaNazev, TazSoubor);
                    break;
                case RoleEnum.Garant:
                    orDbKontakt.SmazatData(TabKontaktNazev, Kraj);
                    break;
                case RoleEnum.SprávceČR:
                    orDbKontakt.SmazatData(TabKontaktNazev);
                    break;
                default:
                    throw new Exception("Špatný původ souboru.");
            }

            // The extraction folder is expected to hold Kontakty.mdb.
            string pag = Path.Combine(soubor, "Kontakty.mdb");

            // Same password handling as the other overload, except for what happens when the
            // dialog is declined.
            if (!IsolatedStorage.ExistujeSoubor("MDB"))
            {
                // The dialog is created and shown on the UI thread, since this runs on a pool thread.
                HesloMDB hesloMDB = null;
                // hesloMDB is set inside the UI-thread lambda so its Heslo can be read after
                // ShowDialog returns true.
                bool? vysledek = System.Windows.Application.Current.Dispatcher.Invoke(() => (hesloMDB = new HesloMDB()).ShowDialog());
                if (vysledek == true)
                {
                    IsolatedStorage.ZapisSoubor("MDB", Krypt.Kryptuj(hesloMDB.Heslo));
                }
                else
                {
                    // When the password dialog is declined, the package is moved and the run
                    // stops: cancelled when STOP was pressed, otherwise with the missing password
                    // file, as in the variant above.
                    Adresar.MoveFile(AdresaSouboru, Progress);
                    Zastavit.ThrowIfCancellationRequested();
                    throw new FileNotFoundException("Šifrovaný soubor s heslem pro MDB souboty kontaktů nebyl nalezen.");
                }
            }

            // The password is decrypted only to build the connection string.
            string conStr = $@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=""{pag}"";Jet OLEDB:Database Password={Krypt.Dekryptuj(IsolatedStorage.CtiSoubor("MDB"))};";
            string cmdStr = $@"SELECT VAL(IIF([Pagina]<9999,[Okres] & '0' & [Pagina], [Okres] & [Pagina])) AS PK,  CisBytu, CisObec, ID_VyslSetr, ID_VyslSetr_Pred, Modul, NazObec, ObdZar, OsobniCislo, PocClenDom, PocDom, PosNav, Right(Poznamka,2000) As Poznamka, RefRok, RefObd, SO, TazSoubor, Vlna, VyslHD1, VyslHD2 FROM Pagina WHERE Uloha=?;";

            DataTable dtPaginaAccess = Pagina.GetDt();
            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmdStr, conStr))
            {
                // Bound by position, like every OLE DB ? parameter.
                adapter.SelectCommand.Parameters.AddWithValue("Uloha", Uloha);
                adapter.Fill(dtPaginaAccess);
            }

            // One command is reused for every pagina; only its parameter values change.
            using (OracleConnection objConn = new OracleConnection(dbBase.GetConnStr(id, password)))
            using (OracleCommand cmd = new OracleCommand("SETDOM.Pagina_UPSERT_P", objConn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("pNazevTabulky", OracleDbType.Varchar2).Value = "SETDOM." + TabPaginaNazev;
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PK());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_CisBytu());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_CisObec());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_ID_VyslSetr());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_ID_VyslSetr_Pred());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_Modul());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_NazObec());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_ObdZar());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_OsobniCislo());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PocClenDom());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PocDom());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_PosNav());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_Poznamka());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_RefRok());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_RefObd());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_SO());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_TazSoubor());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_Vlna());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_VyslHD1());
                cmd.Parameters.Add(Pagina.GetParametrSloupec_VyslHD2());
                objConn.Open();
                // A stop is checked before every pagina, so rows sent before the stop are not
                // undone here.
                foreach (DataRow dr in dtPaginaAccess.Rows)
                {
                    if (Zastavit.IsCancellationRequested)
                    {
                        Adresar.MoveFile(AdresaSouboru, Progress);
                        Zastavit.ThrowIfCancellationRequested();
                    }
                    // PK is sent as text, matching the other overload.
                    cmd.Parameters["pPK"].Value = dr["PK"].ToString();
                    cmd.Parameters["pCisBytu"].Value = dr["CisBytu"];
                    cmd.Parameters["pCisObec"].Value = dr["CisObec"];
                    cmd.Parameters["pID_VyslSetr"].Value = dr["ID_VyslSetr"];
                    cmd.Parameters["pID_VyslSetr_Pred"].Value = dr["ID_VyslSetr_Pred"];
                    cmd.Parameters["pModul"].Value = dr["Modul"];
                    cmd.Parameters["pNazObec"].Value = dr["NazObec"];
                    cmd.Parameters["pObdZar"].Value = dr["ObdZar"];
                    cmd.Parameters["pOsobniCislo"].Value = dr["OsobniCislo"];
                    cmd.Parameters["pPocClenDom"].Value = dr["PocClenDom"];
                    cmd.Parameters["pPocDom"].Value = dr["PocDom"];
                    cmd.Parameters["pPosNav"].Value = dr["PosNav"];
                    cmd.Parameters["pPoznamka"].Value = dr["Poznamka"];
                    cmd.Parameters["pRefRok"].Value = dr["RefRok"];
                    cmd.Parameters["pRefObd"].Value = dr["RefObd"];
                    cmd.Parameters["pSO"].Value = dr["SO"];
                    cmd.Parameters["pTazSoubor"].Value = dr["TazSoubor"];
                    cmd.Parameters["pVlna"].Value = dr["Vlna"];
                    cmd.Parameters["pVyslHD1"].Value = dr["VyslHD1"];
                    cmd.Parameters["pVyslHD2"].Value = dr["VyslHD2"];
                    cmd.ExecuteNonQuery();
                }
                objConn.Close();
            }


            // Contacts with Okres 0 are left out, as in the other overload.
            cmdStr = $@"SELECT VAL(IIF([Pagina]<9999,[Okres] & '0' & [Pagina], [Okres] & [Pagina])) AS PK, PorKont, DatumOdSkutecne, DatumDoSkutecne, DatumOdSystemove, DatumDoSystemove, DatumDalsiSchuzka, ID_VyslSetr, ID_Akce, OsobniCislo, Right(Poznamka,2000) As Poznamka, Dalkove, Zobrazit FROM Kontakt WHERE Uloha=? And Okres<>0;";
            DataTable dtKontaktAccess = Kontakty.GetDt();
            using (OleDbDataAdapter adapter = new OleDbDataAdapter(cmdStr, conStr))
            {
                adapter.SelectCommand.Parameters.AddWithValue("Uloha", Uloha);
                adapter.Fill(dtKontaktAccess);
            }

            // Marked Added so the save below treats every loaded contact as a new row.
            foreach (DataRow dr in dtKontaktAccess.Rows)
            {
                dr.SetAdded();
            }

            // The last stop check comes after the contacts are read and before they are saved,
            // after the old contacts were already deleted.
            if (Zastavit.IsCancellationRequested)
            {
                Adresar.MoveFile(AdresaSouboru, Progress);
                Zastavit.ThrowIfCancellationRequested();
            }
            // Contacts are saved in one call.
            orDbKontakt.UlozData(TabKontaktNazev, ref dtKontaktAccess);

            // Only the pagina helper's connection is closed here; ZpracujSoubor closes all four
            // again at the end.
            orDbPagina.ConnClose();
        }
    }
}
