using System;
using System.Collections.Generic;
using System.IO;

namespace co_zpracování.Tests
{
    static class Slozky
    {
        // Bez '_' a '.' v názvu: Soubor dělí na části celou cestu, pokud v ní není '\'.
        internal static string Nova()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zpracovani" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }

    /// <summary>Zachytí hlášení Progress hned, bez synchronizačního kontextu.</summary>
    class Hlaseni : IProgress<Status>
    {
        internal readonly List<Status> Zpravy = new List<Status>();

        public void Report(Status value)
        {
            lock (Zpravy) Zpravy.Add(value);
        }
    }
}
