/*
 * Checks Kontakty's three deletion scopes and its questionnaire-entry query against tables named
 * from a new task prefix. Each test creates its tables and fills DataTables, using
 * Databaze.PridatKontakt for the contacts. It saves them through UlozData, calls the method under
 * test, and reads the results back through Databaze.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace co_zpracování.Tests
{
    public class KontaktyTests
    {
        readonly Pagina _pagina = new Pagina(Databaze.Id, Databaze.Heslo);
        readonly Kontakty _kontakty = new Kontakty(Databaze.Id, Databaze.Heslo);

        // ZpracujPaginy: tazatel nahradí kontakty svého souboru, garant svého kraje, správce ČR všechny.
        [Fact]
        public void SmazatDataPodlePuvoduSouboru()
        {
            string prefix = Databaze.NovaUloha().Prefix;
            // The names are built directly from the prefix, bypassing TabulkaGetNazev, so the task
            // needs no periods.
            string tabPagina = prefix + "231_Pagina_T", tabKontakty = prefix + "231_Kontakty_T";
            _pagina.VytvoritTabulku(tabPagina);
            _kontakty.VytvoritTabulku(tabKontakty);

            DataTable dtPagina = Pagina.GetDt();
            DataTable dtKontakty = Kontakty.GetDt();
            // Two contacts come from files 11T01 and 11T02, and one comes from 21T03. Each contact
            // gets a matching pagina row holding its file.
            foreach (var (pk, tazSoubor) in new[] { (110001, "11T01"), (110002, "11T02"), (210003, "21T03") })
            {
                DataRow r = dtPagina.NewRow();
                r["PK"] = pk;
                r["TazSoubor"] = tazSoubor;
                dtPagina.Rows.Add(r);
                Databaze.PridatKontakt(dtKontakty, pk, 1, new DateTime(2023, 4, 1, 9, 0, 0), 1);
            }
            _pagina.UlozData(tabPagina, ref dtPagina);
            _kontakty.UlozData(tabKontakty, ref dtKontakty);

            _kontakty.SmazatData(tabKontakty, tabPagina, "11T01");
            // pk comes back as double. Only the contact of file 11T01 is gone.
            Assert.Equal(new object[] { 110002d, 210003d }, Databaze.Sloupec(tabKontakty, "pk"));
            _kontakty.SmazatData(tabKontakty, Kraje.Praha);
            // The Praha deletion removes 110002 and keeps 210003.
            Assert.Equal(new object[] { 210003d }, Databaze.Sloupec(tabKontakty, "pk"));
            _kontakty.SmazatData(tabKontakty);
            Assert.Empty(Databaze.Sloupec(tabKontakty, "pk"));
        }

        [Fact]
        public void VstupDoDotaznikuJenKontaktyOznaceneVCiselniku()
        {
            string tabKontakty = Databaze.NovaUloha().Prefix + "23_Kontakty";
            _kontakty.VytvoritTabulku(tabKontakty);
            DataTable dtKontakty = Kontakty.GetDt();
            Databaze.PridatKontakt(dtKontakty, 120001, 1, new DateTime(2023, 4, 1, 9, 0, 0), 1);
            // ID_Akce 2 is seeded in Databaze as not entering the questionnaire. So 120001/2 must
            // be left out, and only two rows remain.
            Databaze.PridatKontakt(dtKontakty, 120001, 2, new DateTime(2023, 4, 1, 10, 0, 0), 2);
            Databaze.PridatKontakt(dtKontakty, 120002, 1, new DateTime(2023, 4, 1, 11, 0, 0), 1);
            _kontakty.UlozData(tabKontakty, ref dtKontakty);

            DataTable dt = _kontakty.VstupDoDotazniku(tabKontakty);

            // Only the three columns PK, PORKONT and DATUMODSYSTEMOVE are expected.
            Assert.Equal(3, dt.Columns.Count);
            Assert.Equal(new[] { "120001/1/09:00", "120002/1/11:00" },
                dt.Select("", "PK").Select(r => $"{r["PK"]}/{r["PORKONT"]}/{r["DATUMODSYSTEMOVE"]:HH:mm}"));
        }
    }
}
