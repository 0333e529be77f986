using System;
using Xunit;

namespace co_zpracování.Tests
{
    public class NazvyTabulekTests
    {
        // Každá ze čtyř tříd má vlastní kopii pravidel TabulkaGetNazev.
        [Theory]
        [InlineData("Pagina")]
        [InlineData("Kontakty")]
        [InlineData("Audittrail")]
        [InlineData("AudittrailChyba")]
        public void NazevPodleObdobiARole(string trida)
        {
            var (uloha, prefix) = Databaze.NovaUloha(("2021q1", "q"), ("2021q2", "p"), ("2021q3", "r"),
                ("2022q1", "q"), ("2023q1", "p"), ("2023q3", "p"), ("2024q1", "r"));
            dbBase db;
            Func<string, int, byte, RoleEnum, string> nazev;
            switch (trida)
            {
                case "Pagina": { Pagina t = new Pagina(Databaze.Id, Databaze.Heslo); db = t; nazev = t.TabulkaGetNazev; break; }
                case "Kontakty": { Kontakty t = new Kontakty(Databaze.Id, Databaze.Heslo); db = t; nazev = t.TabulkaGetNazev; break; }
                case "Audittrail": { Audittrail t = new Audittrail(Databaze.Id, Databaze.Heslo); db = t; nazev = t.TabulkaGetNazev; break; }
                default: { AudittrailChyba t = new AudittrailChyba(Databaze.Id, Databaze.Heslo); db = t; nazev = t.TabulkaGetNazev; break; }
            }
            string N(int rok, byte kvartal, RoleEnum role = RoleEnum.Tazatel) => nazev(uloha, rok, kvartal, role);
            string Ocekavany(string obdobi, string suffix = "_T") => $"{prefix}{obdobi}_{trida}{suffix}";
            // bez ConnOpen: nová instance si spojení otevře sama

            // čtvrtletí s vlastním obdobím: q a p přidají čtvrtletí, r jen rok
            Assert.Equal(Ocekavany("211"), N(2021, 1));
            Assert.Equal(Ocekavany("212"), N(2021, 2));
            Assert.Equal(Ocekavany("21"), N(2021, 3));
            // 2. čtvrtletí bez období bere 1. čtvrtletí
            Assert.Equal(Ocekavany("221"), N(2022, 2));
            Assert.Equal(Ocekavany("231"), N(2023, 2));
            Assert.Equal(Ocekavany("24"), N(2024, 2));
            Assert.Throws<Exception>(() => N(2025, 2));
            // 3. čtvrtletí bez období jen pro roční r
            Assert.Equal(Ocekavany("24"), N(2024, 3));
            Assert.Throws<Exception>(() => N(2022, 3));
            // 4. čtvrtletí bez období: p 3. čtvrtletí, jinak roční r 1. čtvrtletí
            Assert.Equal(Ocekavany("233"), N(2023, 4));
            Assert.Equal(Ocekavany("24"), N(2024, 4));
            Assert.Throws<Exception>(() => N(2021, 4));
            Assert.Throws<Exception>(() => N(2022, 4));
            // 1. čtvrtletí bez období, neznámá úloha a jiná role
            Assert.Throws<Exception>(() => N(2025, 1));
            Assert.Throws<Exception>(() => nazev("NEZNAMA", 2021, 1, RoleEnum.Tazatel));
            Assert.Throws<ArgumentException>(() => N(2021, 1, RoleEnum.Supervizor));
            // přípony podle role
            Assert.Equal(Ocekavany("211", "_G"), N(2021, 1, RoleEnum.Garant));
            Assert.Equal(Ocekavany("211", ""), N(2021, 1, RoleEnum.SprávceČR));

            db.ConnClose();
        }
    }
}
