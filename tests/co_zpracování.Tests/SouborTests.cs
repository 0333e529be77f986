/*
 * Exercises Soubor's package handling on fresh temp folders: choosing the next package, unpacking
 * a password-protected zip, and moving a package after success or failure. Balik writes a package
 * whose content is its own timestamp, so a move can be checked by reading the file. Log writes the
 * .slot file beside a package. The tests expect HledejSoubor to look in the unprocessed folder
 * first, skip packages that have a log, and fall back to the source folder.
 */
using Ionic.Zip;
using System;
using System.IO;
using Xunit;

namespace co_zpracování.Tests
{
    /// <summary>
    /// Hledání balíku v Cyklu, rozbalení a přesuny při START a při chybě.
    /// </summary>
    public class SouborTests
    {
        readonly Soubor _s = new Soubor(Slozky.Nova(), Slozky.Nova(), Slozky.Nova(), Slozky.Nova());
        readonly Hlaseni _hlaseni = new Hlaseni();

        static string Balik(string slozka, string cas, string pripona, string tazSoubor = "11T01")
        {
            // The name follows ISD_period_x_file_timestamp.extension, for example
            // ISD_2023q2_x_11T01_20230401000000.slo.
            string cesta = Path.Combine(slozka, $"ISD_2023q2_x_{tazSoubor}_{cas}.{pripona}");
            File.WriteAllText(cesta, cas);
            return cesta;
        }

        static void Log(string balik)
        {
            // ChangeExtension swaps .slo for .slot, so ..._20230401000000.slo gets
            // ..._20230401000000.slot.
            File.WriteAllText(Path.ChangeExtension(balik, ".slot"), "chyba");
        }

        [Fact]
        public void HledejSouborPoradiPriponANejnovejsi()
        {
            // The 20230403 .slo wins over the older 20230401 .slo.
            string slo = Balik(_s.AdrNezprac, "20230403000000", "slo");
            Balik(_s.AdrNezprac, "20230401000000", "slo");
            Assert.Equal(slo, _s.HledejSoubor());
            // The .slog from 20230402 wins over the newer .slo from 20230403, so the extension
            // ranks before the timestamp.
            string slog = Balik(_s.AdrNezprac, "20230402000000", "slog");
            Assert.Equal(slog, _s.HledejSoubor());
            Balik(_s.AdrNezprac, "20230405000000", "slog");
            // The .slogcr from 20230401 then beats the .slog from 20230405, giving the order
            // .slogcr, .slog, .slo, with the newest winning within each extension.
            string slogcr = Balik(_s.AdrNezprac, "20230401000000", "slogcr");
            Assert.Equal(slogcr, _s.HledejSoubor());
            Assert.Equal(RoleEnum.SprávceČR, new Soubor { AdrZdroj = slogcr }.GetRole());
        }

        [Fact]
        public void HledejSouborPreskociBalikSLogem()
        {
            string slo = Balik(_s.AdrNezprac, "20230401000000", "slo");
            // The .slog has a log, so it is expected to be passed over even though .slog outranks
            // .slo.
            Log(Balik(_s.AdrNezprac, "20230402000000", "slog"));
            // novější balíky s logem, ať jsou v seznamu kdekoli
            foreach (string cas in new[] { "20230403000000", "20230404000000", "20230405000000", "20230406000000" })
                Log(Balik(_s.AdrNezprac, cas, "slo"));
            // The oldest .slo is the only unprocessed package without a log, so it is chosen.
            Assert.Equal(slo, _s.HledejSoubor());

            // všechny mají log: bere se nejnovější ze zdroje
            Log(slo);
            // Once every unprocessed package has a log, the newer of these two source packages,
            // 20230402, is expected.
            Balik(_s.AdrZdroj, "20230401000000", "slo");
            string zdroj = Balik(_s.AdrZdroj, "20230402000000", "slo");
            Assert.Equal(zdroj, _s.HledejSoubor());
        }

        [Fact]
        public void HledejSouborSPrazdnymiNezpracovanymiHledaVeZdroji()
        {
            // Both folders are empty, so the search throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => _s.HledejSoubor());
            string zdroj = Balik(_s.AdrZdroj, "20230401000000", "slo");
            Assert.Equal(zdroj, _s.HledejSoubor());
        }

        // START: ZpracujSoubor rozbalí balík do pracovní složky a po zpracování jej přesune do zpracovaných.
        [Fact]
        public void RozbaleniADokonceni()
        {
            // '\' v cestě: Soubor pak odděluje složku jako ve Windows.
            Soubor s = new Soubor(Slozky.Nova() + "\\zdroj", Slozky.Nova() + "\\temp", Slozky.Nova(), Slozky.Nova());
            // Only the source folder is created here. The test expects Dokonceno to build
            // AdrZprac/2023q2/ISD from the file name.
            Directory.CreateDirectory(s.AdrZdroj);
            string balik = Path.Combine(s.AdrZdroj, "ISD_2023q2_x_11T01_20230401120000.slo");
            using (ZipFile zip = new ZipFile())
            {
                zip.Password = "eds_slo";
                zip.AddEntry("ISD.adt", "2023-04-01 10:00:00,Start Session");
                zip.Save(balik);
            }
            // Split('.')[0] drops the extension, leaving ISD_2023q2_x_11T01_20230401120000 as the
            // unpack folder.
            string adresaSouboru = Path.Combine(s.AdrTemp, Path.GetFileName(balik).Split('.')[0]);

            // The password matches the one the zip was saved with.
            s.Unzip(balik, adresaSouboru, "eds_slo");
            Assert.Equal("2023-04-01 10:00:00,Start Session", File.ReadAllText(Path.Combine(adresaSouboru, "ISD.adt")));

            s.Dokonceno(balik, _hlaseni);
            Assert.False(File.Exists(balik));
            Assert.True(File.Exists(Path.Combine(s.AdrZprac, "2023q2", "ISD", Path.GetFileName(balik))));
            Assert.Equal("green", Assert.Single(_hlaseni.Zpravy).color);
        }

        [Fact]
        public void NedokoncenoChybaPresuneBalikAPripiseLog()
        {
            string balik = Balik(_s.AdrZdroj, "20230401000000", "slo");
            string vNezprac = Path.Combine(_s.AdrNezprac, Path.GetFileName(balik));
            // An older copy already sits in the unprocessed folder. Its content is later expected
            // to be the timestamp, so the first move overwrites it.
            File.WriteAllText(vNezprac, "starší kopie");

            _s.NedokončenoChyba(balik, _hlaseni, new Exception("první"));
            // The second failure is on the package already in the unprocessed folder. It stays
            // there, and a second line is appended to its log.
            _s.NedokončenoChyba(vNezprac, _hlaseni, new Exception("druhá"));

            Assert.False(File.Exists(balik));
            Assert.Equal("20230401000000", File.ReadAllText(vNezprac));
            string[] log = File.ReadAllLines(Path.ChangeExtension(vNezprac, ".slot"));
            Assert.Equal(2, log.Length);
            Assert.EndsWith("nastala chyba: první", log[0]);
            Assert.EndsWith("nastala chyba: druhá", log[1]);
            Assert.All(_hlaseni.Zpravy, z => Assert.Equal("red", z.color));

            string dalsi = Balik(_s.AdrZdroj, "20230402000000", "slo");
            // The only unprocessed package now has a log, so the new source package is chosen.
            Assert.Equal(dalsi, _s.HledejSoubor());
        }
    }
}
