/*
 * Locates, parses and moves the work files of a processing run that uses three folders: a source
 * folder (AdrZdroj), a folder of unfinished files (AdrNezprac) and a folder of finished ones
 * (AdrZprac). The static name helpers split a file name on '_' and '.' and read fixed positions
 * from it, so the search methods can rank candidates by the timestamp in the name and try .slogcr
 * before .slog before .slo. HledejSoubor looks in the unfinished folder for the newest file with
 * no .slot log beside it and falls back to ProhledejZdroj, which takes the newest file from the
 * source folder or throws. Dokonceno files a processed file under its period and task in the
 * finished folder, while MoveFile and NedokončenoChyba put it in the unfinished folder;
 * NedokončenoChyba also appends to the .slot log that later makes HledejSoubor skip that file. Zip
 * and Unzip wrap Ionic.Zip archives in the source folder, and Testt raises PropertyChanged for
 * data binding.
 */
using System;
using System.Data.OleDb;
using System.IO;
using System.ComponentModel;
using Ionic.Zip;
using System.Linq;

namespace co_zpracování
{
    /// <summary>
    /// Instance methods read the folder properties as they are at call time, so each folder a
    /// method uses must be set before calling it.
    /// </summary>
    public class Soubor : INotifyPropertyChanged
    {
        private string _Testt;
        /// <summary>
        /// The setter raises PropertyChanged only when the new value differs from the stored one,
        /// so assigning the same string twice notifies once.
        /// </summary>
        public string Testt
        {
            get { return _Testt; }
            set
            {
                if (value != _Testt)
                {
                    _Testt = value;
                    OnPropertyChanged("Testt");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed; Testt
        /// passes its name explicitly, so either way listeners receive "Testt".
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local first so a subscriber removed on another thread
            // between the null check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Folder paths: AdrZdroj is searched and holds archives, AdrNezprac receives unfinished
        /// files and .slot logs, AdrZprac receives finished files, and AdrTemp is only created by
        /// the three-argument Unzip.
        /// </summary>
        public string AdrZdroj { get; set; }
        public string AdrTemp { get; set; }
        public string AdrZprac { get; set; }
        public string AdrNezprac { get; set; }
        public string AdrSouboru { get; set; }

        /// <summary>
        /// Leaves every folder null, so methods that combine paths with a folder or list its files
        /// throw until the needed property is assigned.
        /// </summary>
        public Soubor()
        {
            AdrZdroj = null;
            AdrTemp = null;
            AdrZprac = null;
            AdrNezprac = null;
            AdrSouboru = "";
        }

        public Soubor(string AdrZdroj)
        {
            this.AdrZdroj = AdrZdroj;
            AdrTemp = null;
            AdrZprac = null;
            AdrNezprac = null;
            AdrSouboru = "";
        }

        /// <summary>
        /// Only this constructor sets all four folders; the other two leave AdrTemp, AdrZprac and
        /// AdrNezprac null.
        /// </summary>
        public Soubor(string AdrZdroj, string AdrTemp, string AdrZprac, string AdrNezprac)
        {
            this.AdrZdroj = AdrZdroj;
            this.AdrTemp = AdrTemp;
            this.AdrZprac = AdrZprac;
            this.AdrNezprac = AdrNezprac;
            AdrSouboru = "";
        }

        /// <summary>
        /// Returns the newest file in AdrZdroj by the timestamp embedded in its name, searching one
        /// extension tier at a time and moving to the next only when a tier has no files at all.
        /// </summary>
        public string ProhledejZdroj()
        {
            string path;
            string[] CrFiles = Directory.GetFiles(AdrZdroj, "*.slogcr");

            if (CrFiles.Length > 0)
            {
                path = CrFiles[0];
                foreach (var file in CrFiles)
                {
                    // The comparison is strict, so when two files carry the same timestamp the one
                    // listed earlier by Directory.GetFiles stays chosen; a name without a parsable
                    // timestamp makes GetDatum throw.
                    if (GetDatum(file) > GetDatum(path))
                        path = file;
                }
                return path;
            }
            else
            {
                string[] GFiles = Directory.GetFiles(AdrZdroj, "*.slog");

                if (GFiles.Length > 0)
                {
                    path = GFiles[0];
                    foreach (var file in GFiles)
                    {
                        if (GetDatum(file) > GetDatum(path))
                            path = file;
                    }
                    return path;
                }
                else
                {
                    string[] TFiles = Directory.GetFiles(AdrZdroj, "*.slo");

                    if (TFiles.Length > 0)
                    {
                        path = TFiles[0];
                        foreach (var file in TFiles)
                        {
                            if (GetDatum(file) > GetDatum(path))
                                path = file;
                        }
                        return path;
                    }
                    else
                    {
                        // Reached only when none of the three patterns matches, and HledejSoubor
                        // lets this exception reach its own caller.
                        throw new FileNotFoundException("Nebyl nalezen žádný soubor ke zpracování.");
                    }
                }
            }
        }

        /// <summary>
        /// Same tiered newest-file search as ProhledejZdroj but in AdrNezprac, and it ignores .slot
        /// logs, so it can return a file that has already failed.
        /// </summary>
        public string ProhledejNezprac()
        {
            string path;
            string[] CrFiles = Directory.GetFiles(AdrNezprac, "*.slogcr");

            if (CrFiles.Length > 0)
            {
                path = CrFiles[0];
                foreach (var file in CrFiles)
                {
                    if (GetDatum(file) > GetDatum(path))
                        path = file;
                }
                return path;
            }
            else
            {
                string[] GFiles = Directory.GetFiles(AdrNezprac, "*.slog");

                if (GFiles.Length > 0)
                {
                    path = GFiles[0];
                    foreach (var file in GFiles)
                    {
                        if (GetDatum(file) > GetDatum(path))
                            path = file;
                    }
                    return path;
                }
                else
                {
                    string[] TFiles = Directory.GetFiles(AdrNezprac, "*.slo");

                    if (TFiles.Length > 0)
                    {
                        path = TFiles[0];
                        foreach (var file in TFiles)
                        {
                            if (GetDatum(file) > GetDatum(path))
                                path = file;
                        }
                        return path;
                    }
                    else
                    {
                        throw new FileNotFoundException("Nebyl nalezen žádný soubor ke zpracování.");
                    }
                }
            }
        }

        /// <summary>
        /// Picks the next file to process: within each tier of AdrNezprac it takes the newest file
        /// whose base name has no .slot log, moves down a tier when the tier is empty or every file
        /// in it is logged, and calls ProhledejZdroj when no tier yields a candidate.
        /// </summary>
        public string HledejSoubor()
        {
            string path;
            string[] GFiles = Directory.GetFiles(AdrNezprac, "*.slogcr");

            if (GFiles.Length > 0)
            {
                //hledám soubor s nejnovějším datumem vzniku
                path = GFiles[0];
                // Example: for a (logged), then b and c (unlogged, c newer than b), a is skipped
                // because it has a log, b replaces a because a is logged, and c replaces b because
                // it is newer, so c is returned.
                foreach (var file in GFiles)
                {
                    // The candidate starts as the first entry whether or not it has a log. A file
                    // without a log replaces it when it is newer or when the candidate has a log,
                    // so it has a log after the loop only when every file has one.
                    if ((GetDatum(file) > GetDatum(path) || File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot")))) && !File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(file) + ".slot"))))
                        path = file;
                }

                //kontrola, zda soubor není již zpracováván, pokud ano, vrací další soubor ze seznamu
                if (File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot"))))
                {
                    // Reached only when every .slogcr file in AdrNezprac has a log.
                    string[] GFiles2 = Directory.GetFiles(AdrNezprac, "*.slog");

                    if (GFiles2.Length > 0)
                    {
                        path = GFiles2[0];
                        foreach (var file in GFiles2)
                        {
                            if ((GetDatum(file) > GetDatum(path) || File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot")))) && !File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(file) + ".slot"))))
                                path = file;
                        }

                        //kontrola, zda soubor není již zpracováván, pokud ano, vrací další soubor ze seznamu
                        if (File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot"))))
                        {
                            string[] GFiles3 = Directory.GetFiles(AdrNezprac, "*.slo");

                            if (GFiles3.Length > 0)
                            {
                                path = GFiles3[0];
                                foreach (var file in GFiles3)
                                {
                                    if ((GetDatum(file) > GetDatum(path) || File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot")))) && !File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(file) + ".slot"))))
                                        path = file;
                                }

                                //kontrola, zda soubor není již zpracováván, pokud ano, vrací další soubor ze seznamu
                                if (File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot"))))
                                {
                                    // The source folder is searched without any log check, and if
                                    // it is empty too the FileNotFoundException from
                                    // ProhledejZdroj propagates.
                                    path = ProhledejZdroj();
                                }
                                return path;
                            }
                            else
                            {
                                path = ProhledejZdroj();
                                return path;
                            }
                        }
                        return path;
                    }
                    else
                    {
                        string[] GFiles3 = Directory.GetFiles(AdrNezprac, "*.slo");

                        if (GFiles3.Length > 0)
                        {
                            path = GFiles3[0];
                            foreach (var file in GFiles3)
                            {
                                if ((GetDatum(file) > GetDatum(path) || File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot")))) && !File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(file) + ".slot"))))
                                    path = file;
                            }

                            //kontrola, zda soubor není již zpracováván, pokud ano, vrací další soubor ze seznamu
                            if (File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot"))))
                            {
                                path = ProhledejZdroj();
                            }
                            return path;
                        }
                        else
                        {
                            path = ProhledejZdroj();
                            return path;
                        }
                    }
                }
                else
                {
                    // An unlogged .slogcr file is returned without looking at the other tiers.
                    return path;
                }
            }
            else
            {
                // With no .slogcr files at all, the search starts at the .slog tier and otherwise
                // follows the same fallback order.
                string[] GFiles2 = Directory.GetFiles(AdrNezprac, "*.slog");

                if (GFiles2.Length > 0)
                {
                    path = GFiles2[0];
                    foreach (var file in GFiles2)
                    {
                        if ((GetDatum(file) > GetDatum(path) || File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot")))) && !File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(file) + ".slot"))))
                            path = file;
                    }

                    //kontrola, zda soubor není již zpracováván, pokud ano, vrací další soubor ze seznamu
                    if (File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot"))))
                    {
                        string[] GFiles3 = Directory.GetFiles(AdrNezprac, "*.slo");

                        if (GFiles3.Length > 0)
                        {
                            path = GFiles3[0];
                            foreach (string file in GFiles3)
                            {
                                if ((GetDatum(file) > GetDatum(path) || File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot")))) && !File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(file) + ".slot"))))
                                    path = file;
                            }

                            //kontrola, zda soubor není již zpracováván, pokud ano, vrací další soubor ze seznamu
                            if (File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot"))))
                            {
                                path = ProhledejZdroj();
                            }
                            return path;
                        }
                        else
                        {
                            path = ProhledejZdroj();
                            return path;
                        }
                    }
                    return path;
                }
                else
                {
                    string[] GFiles3 = Directory.GetFiles(AdrNezprac, "*.slo");

                    if (GFiles3.Length > 0)
                    {
                        path = GFiles3[0];
                        foreach (var file in GFiles3)
                        {
                            if ((GetDatum(file) > GetDatum(path) || File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot")))) && !File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(file) + ".slot"))))
                                path = file;
                        }

                        //kontrola, zda soubor není již zpracováván, pokud ano, vrací další soubor ze seznamu
                        if (File.Exists(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(path) + ".slot"))))
                        {
                            path = ProhledejZdroj();
                        }
                        return path;
                    }
                    else
                    {
                        path = ProhledejZdroj();
                        return path;
                    }
                }
            }
        }

        /// <summary>
        /// Splits a name such as A_B_C_D_E.slog into A, B, C, D, E and slog; the getters below
        /// index this array, so a name with fewer parts throws IndexOutOfRangeException.
        /// </summary>
        public static string[] GetSlozkyUlohy(string soubor)
        {
            // A path containing a backslash is first cut down to its file name so separators and
            // dots in folder names do not add parts.
            if (soubor.Contains("\\"))
                return GetSoubor(soubor).Split('_', '.');
            else
                return soubor.Split('_', '.');
        }

        /// <summary>
        /// Fourth part of the name; GetKraj reads its first two characters.
        /// </summary>
        public static string GetTazSoubor(string soubor)
        {
            string[] slozky = GetSlozkyUlohy(soubor);
            return slozky[3];
        }
        public static string GetUloha(string soubor)
        {
            string[] slozky = GetSlozkyUlohy(soubor);
            return slozky[0];
        }
        public static string GetObdobi(string soubor)
        {
            string[] slozky = GetSlozkyUlohy(soubor);
            return slozky[1];
        }
        /// <summary>
        /// The year is the first four characters of the second part; for a second part of 1234x5
        /// this gives 1234.
        /// </summary>
        public static int GetRok(string soubor)
        {
            string[] slozky = GetSlozkyUlohy(soubor);
            return Convert.ToInt32(slozky[1].Substring(0, 4));
        }
        /// <summary>
        /// The sixth character of the second part, so 1234x5 gives 5; a shorter part throws
        /// ArgumentOutOfRangeException and a non-digit throws FormatException.
        /// </summary>
        public static byte GetKvartal(string soubor)
        {
            string[] slozky = GetSlozkyUlohy(soubor);
            return Convert.ToByte(slozky[1].Substring(5, 1));
        }

        public static string GetSoubor(string adresář)
        {
            return Path.GetFileName(adresář);
        }

        /// <summary>
        /// Parses AdrZdroj itself as a file name, so this overload only works when AdrZdroj holds a
        /// name in the underscore pattern.
        /// </summary>
        public RoleEnum GetRole()
        {
            return GetRole(AdrZdroj);
        }

        /// <summary>
        /// Reads the extension from the sixth part; any extension other than the three listed
        /// throws a plain Exception naming it.
        /// </summary>
        public static RoleEnum GetRole(string soubor)
        {
            string Prípona = GetSlozkyUlohy(soubor)[5];
            switch (Prípona)
            {
                case "slo":
                    return RoleEnum.Tazatel;
                case "slog":
                    return RoleEnum.Garant;
                case "slogcr":
                    return RoleEnum.SprávceČR;
                default:
                    throw new Exception(string.Format("Přípona souboru {0} není definována.", Prípona));
            }
        }

        /// <summary>
        /// The fifth part must be exactly fourteen digits in yyyyMMddHHmmss form, or ParseExact
        /// throws FormatException.
        /// </summary>
        public static DateTime GetDatum(string soubor)
        {
            string[] parts = GetSlozkyUlohy(soubor);
            string datum = parts[4];
            // A null provider makes ParseExact use the current culture, which does not matter for
            // this all-digit format.
            return DateTime.ParseExact(datum, "yyyyMMddHHmmss", null);
        }

        /// <summary>
        /// The two-letter prefix is matched case-insensitively against the names of Kraje; an
        /// unknown prefix makes Enum.Parse throw ArgumentException.
        /// </summary>
        public static Kraje GetKraj(string soubor)
        {
            string zkratkaKraju = GetTazSoubor(soubor).Substring(0, 2);
            return (Kraje)Enum.Parse(typeof(Kraje), zkratkaKraju, true);
        }

        /// <summary>
        /// Builds a new archive holding the single file AdrZdroj\fileName and saves it as
        /// AdrZdroj\zipName.
        /// </summary>
        public void Zip(string fileName, string zipName)
        {
            using (ZipFile zip = new ZipFile())
            {
                zip.AddFile(Path.Combine(AdrZdroj, fileName));
                zip.Save(Path.Combine(AdrZdroj, zipName));
            }
        }

        public void Unzip(string zipName)
        {
            using (ZipFile zip = ZipFile.Read(Path.Combine(AdrZdroj, zipName)))
            {
                // The target folder is the text before the first dot, so a.b.zip extracts into
                // AdrZdroj\a, and existing files there are overwritten.
                string[] parts = zipName.Split('.');
                zip.ExtractAll(Path.Combine(AdrZdroj, parts[0]), ExtractExistingFileAction.OverwriteSilently);
            }
        }

        public void Unzip(string zipName, string password)
        {
            using (ZipFile zip = ZipFile.Read(Path.Combine(AdrZdroj, zipName)))
            {
                string[] parts = zipName.Split('.');
                zip.Password = password;
                zip.ExtractAll(Path.Combine(AdrZdroj, parts[0]), ExtractExistingFileAction.OverwriteSilently);
            }
        }

        /// <summary>
        /// Creates AdrTemp when it does not exist, then extracts into fileAdress, which is
        /// independent of AdrTemp; AdrTemp must be non-null or CreateDirectory throws.
        /// </summary>
        public void Unzip(string zipName, string fileAdress, string password)
        {
            if (!Directory.Exists(AdrTemp))
            {
                Directory.CreateDirectory(AdrTemp);
            }
            using (ZipFile zip = ZipFile.Read(Path.Combine(AdrZdroj, zipName)))
            {
                zip.Password = password;
                zip.ExtractAll(fileAdress, ExtractExistingFileAction.OverwriteSilently);
            }
        }

        /// <summary>
        /// Moves a file into AdrNezprac under its own name and reports the move in blue, leaving no
        /// .slot log, so HledejSoubor can pick it again.
        /// </summary>
        public void MoveFile(string AdresaSouboru, IProgress<Status> Progress)
        {
            // Creating the parent folder of the target path ensures AdrNezprac exists and does
            // nothing when it already does.
            new FileInfo(Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru))).Directory.Create();
            // The two-argument File.Move does not overwrite, so this throws IOException if
            // AdrNezprac already holds a file of that name.
            File.Move(AdresaSouboru, Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru)));
            Progress.Report(new Status(string.Format("{0} - přerušuji zpracování, přesouvám do {1}.", GetSoubor(AdresaSouboru), AdrNezprac), "blue"));
        }

        public void Dokonceno(string AdresaSouboru, IProgress<Status> Progress)
        {

            new FileInfo(Path.Combine(AdrZprac, GetSlozkyUlohy(AdresaSouboru)[1], GetUloha(AdresaSouboru), GetSoubor(AdresaSouboru))).Directory.Create();
            File.Move(AdresaSouboru, Path.Combine(AdrZprac, GetSlozkyUlohy(AdresaSouboru)[1], GetUloha(AdresaSouboru), GetSoubor(AdresaSouboru)));
            Progress.Report(new Status(string.Format("{0} - zpracování dokončeno, přesouvám do {1}.", GetSoubor(AdresaSouboru), AdrZprac), "green"));
        }

        /// <summary>
        /// Puts a failed file into AdrNezprac, appends a timestamped error line to its .slot log
        /// and reports the error in red; the log is what makes HledejSoubor skip the file later.
        /// </summary>
        public void NedokončenoChyba(string AdresaSouboru, IProgress<Status> Progress, Exception ex)
        {
            new FileInfo(Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru))).Directory.Create();
            if (File.Exists(Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru))))
            {
                // Nothing is moved when the file already sits at the target path, as when it was
                // taken from AdrNezprac, or when the path is empty; the log is still written in
                // both cases.
                if ((AdresaSouboru != Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru))) && AdresaSouboru != "")
                {
                    // The older copy is deleted first because File.Move cannot replace an existing
                    // file.
                    File.Delete(Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru)));
                    File.Move(AdresaSouboru, Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru)));
                }
            }
            else
            {
                if ((AdresaSouboru != Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru))) && AdresaSouboru != "")
                    File.Move(AdresaSouboru, Path.Combine(AdrNezprac, GetSoubor(AdresaSouboru)));
            }

            // The log is named from the base name without extension, so x.slog and x.slo share one
            // log, and opening in append mode creates it or adds a line to earlier failures.
            using (StreamWriter sw = new StreamWriter(Path.Combine(AdrNezprac, string.Format(Path.GetFileNameWithoutExtension(AdresaSouboru) + ".slot")), true))
            {
                sw.WriteLine(string.Format("({0}) nastala chyba: {1}", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), ex.Message));
            }
            Progress.Report(new Status(string.Format("{0} - při zpracování došlo k chybě ({2}), přesouvám do {1}.", GetSoubor(AdresaSouboru), AdrNezprac, ex.Message), "red"));
        }
    }
}
