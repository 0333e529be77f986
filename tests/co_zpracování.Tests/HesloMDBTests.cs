using Xunit;

namespace co_zpracování.Tests
{
    public class HesloMDBTests
    {
        // První start okna, menu Nastavení → Heslo MDB a Test MDB: heslo se uloží zašifrované
        // a přečte se zpět; nový zápis nahradí starý.
        [Fact]
        public void HesloSeUloziZasifrovaneAPrecteZpet()
        {
            IsolatedStorage.ZapisSoubor("MDB", Krypt.Kryptuj("první heslo"));
            IsolatedStorage.ZapisSoubor("MDB", Krypt.Kryptuj("heslo k MDB"));

            Assert.True(IsolatedStorage.ExistujeSoubor("MDB"));
            Assert.DoesNotContain("heslo", IsolatedStorage.CtiSoubor("MDB"));
            Assert.Equal("heslo k MDB", Krypt.Dekryptuj(IsolatedStorage.CtiSoubor("MDB")));
        }
    }
}
