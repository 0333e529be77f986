/*
 * Feeds audit-trail text through Zpracovani.ZpracujAdt into freshly created tables of a new task
 * in the PostgreSQL test database, then checks what lands in the audit-trail and error tables. The
 * constructor registers a task with one quarterly period, resolves the audit-trail, error and
 * contact table names for quarter 2 of 2023 as Tazatel, and creates those tables. For each run,
 * Zpracuj writes the text to disk, takes a snapshot of the questionnaire-entry contacts, deletes
 * earlier rows for the same file name and starts processing. Radky reads a table back keyed by its
 * radek column, so assertions can address rows by their source line number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace co_zpracování.Tests
{
    /// <summary>
    /// Smyčka ZpracujSoubor přes audittraily: tabulky, kontakty, SmazatData a ZpracujAdt.
    /// </summary>
    public class AudittrailTests
    {
        /// <summary>
        /// The name stored in the soubor column and used by SmazatData to pick rows. It differs
        /// from the file actually written, ISD.adt, and the tests expect rows tagged with this
        /// value.
        /// </summary>
        const string AdtSoubor = "ISD_11T01.adt";
        readonly Audittrail _audittrail = new Audittrail(Databaze.Id, Databaze.Heslo);
        readonly AudittrailChyba _chyby = new AudittrailChyba(Databaze.Id, Databaze.Heslo);
        readonly Kontakty _kontakty = new Kontakty(Databaze.Id, Databaze.Heslo);
        readonly string _tabAudittrail, _tabChyby, _tabKontakty;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own temp folder and
        /// its own new task tables.
        /// </summary>
        readonly string _slozka = Slozky.Nova();
        readonly Hlaseni _hlaseni = new Hlaseni();

        public AudittrailTests()
        {
            // The task's only period is 2023q2, so the lookups below for 2023, quarter 2 resolve
            // to tables for that period.
            string uloha = Databaze.NovaUloha(("2023q2", "q")).Uloha;
            _audittrail.ConnOpen();
            _tabAudittrail = _audittrail.TabulkaGetNazev(uloha, 2023, 2, RoleEnum.Tazatel);
            _audittrail.ConnClose();
            _chyby.ConnOpen();
            _tabChyby = _chyby.TabulkaGetNazev(uloha, 2023, 2, RoleEnum.Tazatel);
            _chyby.ConnClose();
            _kontakty.ConnOpen();
            _tabKontakty = _kontakty.TabulkaGetNazev(uloha, 2023, 2, RoleEnum.Tazatel);
            _kontakty.ConnClose();
            _audittrail.VytvoritTabulku(_tabAudittrail);
            _chyby.VytvoritTabulku(_tabChyby);
            _kontakty.VytvoritTabulku(_tabKontakty);
        }

        Task Zpracuj(string adt, CancellationToken zastavit, Soubor adresar = null, string adresaSouboru = "")
        {
            string cesta = Path.Combine(_slozka, "ISD.adt");
            // Written in code page 1250. The first test expects "Jiří" to come back intact in the
            // hodnota column.
            File.WriteAllText(cesta, adt, Encoding.GetEncoding(1250));
            // The contacts are read before processing starts, so a test must save its contacts
            // before calling Zpracuj for them to count.
            DataTable dtKontakty = _kontakty.VstupDoDotazniku(_tabKontakty);
            // Rows for AdtSoubor are cleared before each run. This lets a test process the same
            // text twice and still find each line number only once.
            _audittrail.SmazatData(_tabAudittrail, AdtSoubor);
            _chyby.SmazatData(_tabChyby, AdtSoubor);
            return Zpracovani.ZpracujAdt(cesta, AdtSoubor, _audittrail, _tabAudittrail, _chyby, _tabChyby, _kontakty, _tabKontakty,
                zastavit, dtKontakty, _hlaseni, adresar ?? new Soubor(), adresaSouboru);
        }

        Dictionary<int, DataRow> Radky(string tabulka)
        {
            // ToDictionary throws on a repeated radek value, so a duplicated line from a repeated
            // run fails the test here instead of passing silently.
            return Databaze.Dotaz($"SELECT * FROM setdom.{tabulka}").Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r["radek"]));
        }

        [Fact]
        public async Task SezeniSeUloziSKlicemKontaktemACasy()
        {
            DataTable dtKontakty = Kontakty.GetDt();
            // The contact for PK 120345 with PorKont 2 is at 9:59:40, 20 s before the session
            // start at 10:00:00. PorKont 3 comes 30 s after the start. The only contact for 120346
            // is at 10:59:20, which is 40 s before the second session.
            Databaze.PridatKontakt(dtKontakty, 120345, 1, new DateTime(2023, 4, 1, 9, 0, 0), 1);
            Databaze.PridatKontakt(dtKontakty, 120345, 2, new DateTime(2023, 4, 1, 9, 59, 40), 1);
            Databaze.PridatKontakt(dtKontakty, 120345, 3, new DateTime(2023, 4, 1, 10, 0, 30), 1);
            Databaze.PridatKontakt(dtKontakty, 120346, 1, new DateTime(2023, 4, 1, 10, 59, 20), 1);
            _kontakty.UlozData(_tabKontakty, ref dtKontakty);

            // Both keys contain a space, "12 345", but the assertions expect pk 120345 and 120346.
            await Zpracuj(
                "2023-04-01 10:00:00,Start Session\r\n" +
                "2023-04-01 10:00:05,Enter Form:7,Key:12 345\r\n" +
                "2023-04-01 10:00:10,Enter Field:JMENO,Value:Jiří\r\n" +
                "2023-04-01 10:00:25,Leave Field:JMENO,Value:12:30:05\r\n" +
                "2023-04-01 10:00:30,Leave Form:7\r\n" +
                "2023-04-01 10:00:40,End Session\r\n" +
                "2023-04-01 11:00:00,Start Session\r\n" +
                "2023-04-01 11:00:02,Enter Form:8,Key:12 346\r\n", CancellationToken.None);

            Dictionary<int, DataRow> r = Radky(_tabAudittrail);
            Assert.Equal(8, r.Count);
            Assert.Empty(Radky(_tabChyby));
            Assert.All(r.Values, x => Assert.Equal(AdtSoubor, x["soubor"]));
            Assert.Equal(new[] { "Start Session", "Enter Form", "Enter Field", "Leave Field", "Leave Form", "End Session" },
                Enumerable.Range(1, 6).Select(i => r[i]["akce"]));
            // Start Session doplněný po Enter Form; PorKont nejnovějšího kontaktu do 30 s před sezením
            Assert.Equal((120345m, 2m, 7m), ((decimal)r[1]["pk"], (decimal)r[1]["porkont"], (decimal)r[1]["id_form"]));
            Assert.Equal((120345m, 2m), ((decimal)r[2]["pk"], (decimal)r[2]["porkont"]));
            // Start Session gets zero. Enter Form, at 10:00:05, gets 5 s.
            Assert.Equal(TimeSpan.Zero, r[1]["rozdilcasu"]);
            Assert.Equal(TimeSpan.FromSeconds(5), r[2]["rozdilcasu"]);
            Assert.Equal(("JMENO", "Jiří"), (r[3]["field"], r[3]["hodnota"]));
            // The Leave Field value 12:30:05 stays text, and hodnota_puvodni carries Jiří from the
            // Enter Field before it. field_cas is 10:00:25 − 10:00:10 = 15 s.
            Assert.Equal(("12:30:05", "Jiří", TimeSpan.FromSeconds(15)), (r[4]["hodnota"], r[4]["hodnota_puvodni"], r[4]["field_cas"]));
            Assert.Equal(DBNull.Value, r[3]["field_cas"]);
            // kontakt 40 s před sezením se nebere
            Assert.Equal((120346m, 8m, DBNull.Value), (r[7]["pk"], r[7]["id_form"], r[7]["porkont"]));
        }

        [Fact]
        public async Task ChybneRadkyDoAudittrailChybaAOpakovaneZpracovaniNahradiRadky()
        {
            // The lines are, in order: End Session with no session open, a quoted field, an
            // unknown action, Leave Field with no Enter Field, an unknown key Foo, and a valid
            // Action:Save.
            string adt =
                "2023-04-01 10:00:00,End Session\r\n" +
                "2023-04-01 10:00:01,\"a\"b,c\r\n" +
                "2023-04-01 10:00:02,Bogus:1\r\n" +
                "2023-04-01 10:00:03,Leave Field:X\r\n" +
                "2023-04-01 10:00:04,Leave Field:Y,Foo:1\r\n" +
                "2023-04-01 10:00:05,Action:Save\r\n";
            await Zpracuj(adt, CancellationToken.None);
            // A second run of the same text. Because Zpracuj clears rows for AdtSoubor first, the
            // key sets asserted below must still hold.
            await Zpracuj(adt, CancellationToken.None);

            Dictionary<int, DataRow> chyby = Radky(_tabChyby);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, chyby.Keys.OrderBy(k => k));
            Assert.Equal("2023-04-01 10:00:02,Bogus:1", chyby[3]["zdroj"]);
            Assert.Equal("2023-04-01 10:00:01,\"a\"b,c", chyby[2]["zdroj"]);
            Assert.Contains("StartSession", (string)chyby[1]["chyba"]);
            Assert.Contains("EnterField", (string)chyby[4]["chyba"]);
            Assert.Equal(2, ((string)chyby[5]["chyba"]).Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length);
            Dictionary<int, DataRow> radky = Radky(_tabAudittrail);
            Assert.Equal(new[] { 1, 4, 6 }, radky.Keys.OrderBy(k => k));
            Assert.Equal("Save", radky[6]["akce"]);
        }

        // STOP: balík se přesune do nezpracovaných, nic se neuloží.
        [Fact]
        public async Task ZastavenoPresuneBalikANicNeulozi()
        {
            Soubor adresar = new Soubor(Slozky.Nova(), Slozky.Nova(), Slozky.Nova(), Slozky.Nova());
            string balik = Path.Combine(adresar.AdrZdroj, "ISD_2023q2_x_11T01_20230401120000.slo");
            File.WriteAllText(balik, "zip");
            CancellationTokenSource zastavit = new CancellationTokenSource();
            // The token is already cancelled before processing starts.
            zastavit.Cancel();

            // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                Zpracuj("2023-04-01 10:00:00,Start Session\r\n", zastavit.Token, adresar, balik));

            Assert.False(File.Exists(balik));
            Assert.True(File.Exists(Path.Combine(adresar.AdrNezprac, Path.GetFileName(balik))));
            // Exactly one report is expected, and it is blue.
            Assert.Equal("blue", Assert.Single(_hlaseni.Zpravy).color);
            Assert.Empty(Radky(_tabAudittrail));
            Assert.Empty(Radky(_tabChyby));
        }
    }
}
