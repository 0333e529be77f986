/*
 * Holds an Oracle connection built from credentials, and imports the Pagina and Kontakt rows of
 * one task from a Kontakty.mdb Access database into period tables in Oracle. ZpracujPaginy takes
 * the year, quarter, task, role and region from the given folder through Soubor, lets Pagina and
 * Kontakty name and create their tables, and deletes old contact rows as the role requires. It
 * then upserts Pagina rows one at a time through a stored procedure and hands the Kontakt rows to
 * Kontakty.UlozData. GetPeriodicita runs on the instance connection, which ConnOpen and ConnClose
 * manage.
 */
using Oracle.ManagedDataAccess.Client;

using System;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace co_zpracování
{
    internal class dbBase
    {
        /// <summary>
        /// The parameterless constructor leaves this connection without a connection string, so one
        /// must be set before ConnOpen can open it.
        /// </summary>
        protected OracleConnection conn = new OracleConnection();

        private string _ConnStr;

        private bool _ConnNechatOtevrene;

        public bool ConnNechatOtevrene
        {
            get
            {
                return _ConnNechatOtevrene;
            }
            set
            {
                _ConnNechatOtevrene = value;
            }
        }

        public dbBase()
        {
            _ConnNechatOtevrene = false;
        }

        public dbBase(string Id, string Psw)
        {
            // This gives the same string as GetConnStr(Id, Psw), apart from spacing.
            _ConnStr = string.Format("data Source=orahost.example;User Id={0}; Password={1};", Id, Psw);
            conn = new OracleConnection(_ConnStr);
            _ConnNechatOtevrene = false;
        }

        public dbBase(string Databaze, string Id, string Psw)
        {
            _ConnStr = string.Format("data Source={0};User Id={1}; Password={2};", Databaze, Id, Psw);
            conn = new OracleConnection(_ConnStr);
            _ConnNechatOtevrene = false;
        }

        /// <summary>
        /// Builds the period key from year and quarter, for example 2023 and 2 give "2023q2", and
        /// compares it with LOWER(obdobi), so a stored "2023Q2" also matches. The connection is not
        /// opened here, so the caller must call ConnOpen first. Any failure returns null instead of
        /// throwing, including a closed connection and a missing row, where ExecuteScalar returns
        /// null and ToString throws.
        /// </summary>
        public string GetPeriodicita(string uloha, int rok, byte kvartal)
        {
            string SelectSTRING = @"SELECT periodicita FROM setdom.uloha_obdobi uo join setdom.uloha u on uo.id_uloha=u.uloha_id where u.zkratka_ulohy= :uloha AND LOWER(obdobi) = :obdobi";

            OracleCommand cmd = new OracleCommand(SelectSTRING, conn);
            // ODP.NET binds parameters by position by default, so the order of these Add calls
            // must match :uloha then :obdobi in the SQL.
            cmd.Parameters.Add(new OracleParameter("uloha", uloha));
            cmd.Parameters.Add(new OracleParameter("obdobi", $"{rok}q{kvartal}"));

            try
            {
                return cmd.ExecuteScalar().ToString();
            }
            catch
            {
                return null;
            }
        }

        public static void ZpracujPaginy(string soubor, string id, string password)
        {
            Pagina p = new Pagina(id, password);
            Kontakty k = new Kontakty(id, password);

            int rok = Soubor.GetRok(soubor);
            byte kvartal = Soubor.GetKvartal(soubor);
            string uloha = Soubor.GetUloha(soubor);
            RoleEnum role = Soubor.GetRole(soubor);
            Kraje kraj = Soubor.GetKraj(soubor);

            string tazSoubor = Soubor.GetTazSoubor(soubor);

            string tabulkaPagina = p.TabulkaGetNazev(uloha, rok, kvartal, role);
            string tabulkaKontakty = k.TabulkaGetNazev(uloha, rok, kvartal, role);

            p.VytvoritTabulku(tabulkaPagina);
            k.VytvoritTabulku(tabulkaKontakty);

            // The role picks which old contact rows are removed: by interviewer file (using the
            // Pagina table) for Tazatel, by region for Garant, and the whole table for SprávceČR.
            // Any other role throws after both tables have been created but before any data is
            // read.
            switch (role)
            {
                case RoleEnum.Tazatel:
                    k.SmazatData(tabulkaKontakty, tabulkaPagina, tazSoubor);
                    break;

                case RoleEnum.Garant:
                    k.SmazatData(tabulkaKontakty, kraj);
                    break;

                case RoleEnum.SprávceČR:
                    k.SmazatData(tabulkaKontakty);
                    break;

                default:
                    throw new Exception("Špatný původ souboru.");
            }

            // soubor is treated as a folder that contains Kontakty.mdb.
            string souborKontakty = Path.Combine(soubor, "Kontakty.mdb");
            string connString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=\"{0}\";" + "Jet OLEDB:Database Password=YOUR_DB_PASSWORD;", souborKontakty);

            // PK joins Okres and Pagina and VAL turns the text into a number. When Pagina is below
            // 9999 a '0' goes between them, so Okres 3701 and Pagina 123 give 37010123, while
            // Pagina 12345 gives 370112345. Right keeps only the last 2000 characters of Poznamka.
            string SelectString_Pagina = @"SELECT VAL(IIF([Pagina]<9999,[Okres] & '0' & [Pagina], [Okres] & [Pagina])) AS PK, " +
                "CisBytu, CisObec, ID_VyslSetr, ID_VyslSetr_Pred, Modul, NazObec, ObdZar, OsobniCislo, PocClenDom, PocDom, PosNav, Right(Poznamka,2000) As Poznamka, RefRok, RefObd, SO, TazSoubor, Vlna, VyslHD1, VyslHD2 " +
                "FROM SETDOM.Pagina WHERE Uloha=?;";

            // Pagina.GetDt supplies the table that Fill loads the rows into.
            DataTable dtMACR = Pagina.GetDt();

            using (OleDbDataAdapter accessDataAdapter = new OleDbDataAdapter(SelectString_Pagina, connString))
            {
                // OleDb binds the ? placeholder by position, so the parameter name has no effect.
                accessDataAdapter.SelectCommand.Parameters.AddWithValue("Uloha", uloha);
                accessDataAdapter.Fill(dtMACR);
            }

            using (OracleConnection connOracle = new OracleConnection(dbBase.GetConnStr(id, password)))
            {
                using (OracleCommand cmd = new OracleCommand("SETDOM.Pagina_UPSERT_P", connOracle))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.Add("pNazevTabulky", OracleDbType.Varchar2);
                    // Parameter 0 is the target table name. The loop sets it again for every row.
                    cmd.Parameters[0].Value = tabulkaPagina;

                    // The rows below set these parameters by name, so each getter must return a
                    // parameter named "p" plus its column name.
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

                    // A single open connection serves every row. Each ExecuteNonQuery is a
                    // separate call with no explicit transaction, so rows sent before an exception
                    // stay written.
                    connOracle.Open();

                    foreach (DataRow dr in dtMACR.Rows)
                    {
                        cmd.Parameters[0].Value = tabulkaPagina;

                        // PK goes to the procedure as text, not as the number VAL produced.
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
                }
                connOracle.Close();
            }

            // Okres<>0 leaves out contact rows that have a zero district.
            SelectString_Pagina = @"SELECT VAL(IIF([Pagina]<9999,[Okres] & '0' & [Pagina], [Okres] & [Pagina])) AS PK, " +
                "PorKont, DatumOdSkutecne, DatumDoSkutecne, DatumOdSystemove, DatumDoSystemove, DatumDalsiSchuzka, ID_VyslSetr, ID_Akce, OsobniCislo, Right(Poznamka,2000) As Poznamka, Dalkove, Zobrazit " +
                "FROM SETDOM.Kontakt WHERE Uloha=? And Okres<>0;";

            DataTable dtKontakty = Kontakty.GetDt();

            using (OleDbDataAdapter accessDataAdapter = new OleDbDataAdapter(SelectString_Pagina, connString))
            {
                accessDataAdapter.SelectCommand.Parameters.AddWithValue("Uloha", uloha);
                accessDataAdapter.Fill(dtKontakty);
            }

            // Fill leaves loaded rows Unchanged. Marking them Added makes change tracking treat
            // each row as a new insert.
            foreach (DataRow dr in dtKontakty.Rows)
            {
                dr.SetAdded();
            }

            k.UlozData(tabulkaKontakty, ref dtKontakty);

            p.ConnClose();
        }

        /// <summary>
        /// The one-argument-pair overload below fills in the fixed host.
        /// </summary>
        public static string GetConnStr(string Databaze, string Id, string Psw)
        {
            return String.Format("Data Source={0};User Id={1};Password={2};", Databaze, Id, Psw);
        }

        public static string GetConnStr(string Id, string Psw)
        {
            return dbBase.GetConnStr("orahost.example", Id, Psw);
        }

        public void ConnOpen()
        {
            // Only a Closed connection is opened, so calling this again while open is harmless;
            // other states such as Broken are left as they are.
            if (conn.State == ConnectionState.Closed)
                conn.Open();
        }

        public void ConnClose()
        {
            // Only an Open connection is closed, so calling this again is harmless.
            if (conn.State == ConnectionState.Open)
                conn.Close();
        }
    }
}
