/*
 * Reads and writes whole text files in the isolated storage of the current user and assembly. Each
 * method opens and disposes its own store, so calls share no state and can come in any order.
 */
using System.IO.IsolatedStorage;
using System.IO;

namespace co_zpracování
{
    static internal class IsolatedStorage
    {
        internal static void ZapisSoubor(string Nazev, string text)
        {
            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null))
            {
                // GetFileNames takes a search pattern, so a name with wildcards can match several
                // files.
                string[] fileNames = isoFile.GetFileNames(Nazev);

                // The old file has to go first, because FileMode.CreateNew below throws an
                // IOException when the file already exists.
                if (fileNames.Length > 0) isoFile.DeleteFile(Nazev);   // pokud název existuje, soubor se smaže

                using (StreamWriter sw = new StreamWriter(new IsolatedStorageFileStream(Nazev, FileMode.CreateNew, isoFile)))
                {
                    sw.Write(text);
                    sw.Close();
                }
            }
        }

        internal static string CtiSoubor(string soubor)
        {
            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null))
            {
                string[] fileNames = isoFile.GetFileNames(soubor);

                // Only exactly one match is read; no match, or a pattern matching several files,
                // ends in FileNotFoundException.
                if (fileNames.Length == 1)   // pokud existuje pouze jeden název
                {
                    string text;
                    using (StreamReader sr = new StreamReader(new IsolatedStorageFileStream(soubor, FileMode.Open, isoFile)))
                    {
                        text = sr.ReadToEnd();
                        sr.Close();
                    }
                    return text;  // Načtení textu ze souboru
                }
                else
                {
                    throw new FileNotFoundException("Soubor" + soubor + "nebyl nalezen.");
                }
            }
        }

        internal static bool ExistujeSoubor(string nazev)
        {
            // GetUserStoreForAssembly opens the same user and assembly scope as the explicit
            // GetStore calls above.
            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForAssembly())
            {
                return isoFile.FileExists(nazev);
            }
        }
    }
}
