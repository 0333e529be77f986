/*
 * Reads and writes per-period contact tables in the SETDOM schema of an Oracle database through
 * the conn connection inherited from dbBase. TabulkaGetNazev turns a task code, year, quarter and
 * data origin into a table name, using a prefix from setdom.uloha and the period setup from
 * GetPeriodicita. The overloads that take those four values call it and pass the name on to the
 * overloads that take a name. Those run stored procedures that create a table or delete rows,
 * calling ConnOpen first and ConnClose afterwards unless ConnNechatOtevrene is set. UlozData
 * inserts rows shaped like GetDt, and VstupDoDotazniku reads a filtered selection.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace co_zpracování
{
    class Kontakty : dbBase
    {
        /// <summary>
        /// Holds the connection string built by the credential constructors; conn is created from
        /// it and it is not read anywhere else in this class.
        /// </summary>
        private string _ConnStr;

        /// <summary>
        /// Builds no connection string and creates no connection, so the methods here use whatever
        /// conn dbBase holds.
        /// </summary>
        public Kontakty() { }
        public Kontakty(string Id, string Psw)
        {
            // Uses the fixed data source dbserver.example; the three-argument constructor takes
            // the data source as a parameter instead.
            _ConnStr = String.Format("data Source=dbserver.example;User Id={0}; Password={1};", Id, Psw);
            conn = new OracleConnection(_ConnStr);
        }
        public Kontakty(string Databaze, string Id, string Psw)
        {
            _ConnStr = String.Format("data Source={0};User Id={1}; Password={2};", Databaze, Id, Psw);
            conn = new OracleConnection(_ConnStr);
        }

        //cílový název tabulky
        public string TabulkaGetNazev(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
        {
            string puvodDatSuffix = "";
            // Gives the two-digit year, so rok 2023 becomes "23"; a rok outside 1–9999 makes the
            // DateTime constructor throw.
            DateTime rokD = new DateTime(rok, 1, 1);
            string rokS = rokD.ToString("yy");

            string prefixUlohy;
            string sql = "Select prefix_ulohy from setdom.uloha where zkratka_ulohy=:uloha";
            OracleCommand cmd = new OracleCommand(sql, conn);
            cmd.Parameters.Add(new OracleParameter("uloha", uloha));
            ConnOpen();
            // ExecuteScalar returns null when no uloha row matches, and the next line turns that
            // into an exception.
            prefixUlohy = cmd.ExecuteScalar()?.ToString();
            if (prefixUlohy == null) throw new Exception("Úloha není založena v Oraclu");
            cmd.Parameters.Clear();

            string p;
            // Asks for the periodicity of the requested quarter; null means that quarter has no
            // period set up, and the fallbacks below then borrow the setup of an earlier quarter.
            p = GetPeriodicita(uloha, rok, kvartal);
            if (p == null)
            {
                // Quarter 1 always throws here, and later quarters look at quarter 1 (or at
                // quarter 3 for quarter 4); a kvartal outside 1–4 matches no case and leaves rokS
                // as the bare year.
                switch (kvartal)
                {
                    case 1:
                        throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu", uloha, rok, kvartal));
                    case 2:
                        p = GetPeriodicita(uloha, rok, 1);
                        switch (p)
                        {
                            case "q":
                                // This is string concatenation, not addition: "23" becomes "231",
                                // so quarter 2 gets the same name as quarter 1 of a q or p task.
                                rokS += 1;
                                break;
                            case "p":
                                rokS += 1;
                                break;
                            // An r setup adds nothing, so the name carries only the year.
                            case "r":
                                break;
                            default:
                                throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu", uloha, rok, kvartal));
                        }
                        break;
                    // Quarter 3 without its own period resolves only when quarter 1 is set up as
                    // r; any other value throws.
                    case 3:
                        p = GetPeriodicita(uloha, rok, 1);
                        switch (p)
                        {
                            case "r":
                                break;
                            default:
                                throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu", uloha, rok, kvartal));
                        }
                        break;
                    case 4:
                        // Quarter 4 tries quarter 3 first: a p setup there appends "3" and any
                        // other value throws; if quarter 3 is also missing, only an r setup on
                        // quarter 1 is accepted.
                        p = GetPeriodicita(uloha, rok, 3);
                        if (p == null)
                        {
                            p = GetPeriodicita(uloha, rok, 1);
                            switch (p)
                            {
                                case "r":
                                    break;
                                default:
                                    throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu", uloha, rok, kvartal));
                            }
                        }
                        else
                        {
                            switch (p)
                            {
                                case "p":
                                    rokS += 3;
                                    break;
                                default:
                                    throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu", uloha, rok, kvartal));
                            }
                        }
                        break;
                }
            }
            else
            {
                // With a period row present, q and p append the quarter number, while r and any
                // other value add nothing. Example: prefix X, rok 2023, kvartal 2, periodicity q
                // and Garant give "X232_Kontakty_G".
                switch (p)
                {
                    case "q":
                        rokS += kvartal;
                        break;
                    case "p":
                        rokS += kvartal;
                        break;
                    case "r":
                        break;
                }
            }

            // SprávceČR gets no suffix, so its name ends in "_Kontakty"; an unknown role throws
            // after the database lookups have run.
            switch (PuvodDat)
            {
                case RoleEnum.Tazatel:
                    puvodDatSuffix = "_T";
                    break;
                case RoleEnum.Garant:
                    puvodDatSuffix = "_G";
                    break;
                case RoleEnum.SprávceČR:
                    puvodDatSuffix = "";
                    break;
                default:
                    throw new ArgumentException("Špatný původ souboru.");
            }
            return String.Format("{0}{1}_Kontakty{2}", prefixUlohy, rokS, puvodDatSuffix);
        }
        /// <summary>
        /// These column names must match the source columns named in the GetParametrSloupec_
        /// methods, because the adapter fills each parameter from the row column of that name. The
        /// two Boolean columns are bound as OracleDbType.Byte.
        /// </summary>
        public static DataTable GetDt()
        {
            DataTable dt = new DataTable();
            dt.TableName = "Kontakt";

            dt.Columns.Add("PK", System.Type.GetType("System.Double"));
            dt.Columns.Add("PorKont", System.Type.GetType("System.Int16"));
            dt.Columns.Add("DatumOdSkutecne", System.Type.GetType("System.DateTime"));
            dt.Columns.Add("DatumDoSkutecne", System.Type.GetType("System.DateTime"));
            dt.Columns.Add("DatumOdSystemove", System.Type.GetType("System.DateTime"));
            dt.Columns.Add("DatumDoSystemove", System.Type.GetType("System.DateTime"));
            dt.Columns.Add("DatumDalsiSchuzka", System.Type.GetType("System.DateTime"));
            dt.Columns.Add("ID_VyslSetr", System.Type.GetType("System.Byte"));
            dt.Columns.Add("ID_Akce", System.Type.GetType("System.Byte"));
            dt.Columns.Add("OsobniCislo", System.Type.GetType("System.Int32"));
            dt.Columns.Add("Poznamka", System.Type.GetType("System.String"));
            dt.Columns.Add("Dalkove", System.Type.GetType("System.Boolean"));
            dt.Columns.Add("Zobrazit", System.Type.GetType("System.Boolean"));

            return dt;
        }

        //název tabulky smí obsahovat jen znaky identifikátoru Oraclu
        private static string OveritNazevTabulky(string TabNazev)
        {
            // Null or empty names pass through unchanged.
            if (string.IsNullOrEmpty(TabNazev)) return TabNazev;
            // Table names cannot be bind parameters, so they are spliced into the SQL text with
            // String.Format. This pattern admits only letters, digits, _, $ and #, and it rejects
            // dots, so a schema-qualified name throws.
            if (!Regex.IsMatch(TabNazev, @"^[A-Za-z0-9_$#]+$"))
                throw new ArgumentException("Neplatný název tabulky.");
            return TabNazev;
        }

        /// <summary>
        /// Inserts each row of dt whose RowState is Added. The adapter has only an InsertCommand,
        /// so a Modified or Deleted row makes Update throw. After a successful Update the rows are
        /// accepted, so a second call with the same table inserts nothing.
        /// </summary>
        public void UlozData(string TabNazev, ref DataTable dt)
        {
            string sqlInsert = String.Format("INSERT INTO SETDOM.{0} (" + 
                "PK, PorKont, DatumOdSkutecne, DatumDoSkutecne, DatumOdSystemove, DatumDoSystemove, DatumDalsiSchuzka, ID_VyslSetr, ID_Akce, OsobniCislo, Poznamka, Dalkove, Zobrazit" +
                ") VALUES (" +
                ":pPK, :pPorKont, :pDatumOdSkutecne, :pDatumDoSkutecne, :pDatumOdSystemove, :pDatumDoSystemove, :pDatumDalsiSchuzka, :pID_VyslSetr, :pID_Akce, :pOsobniCislo, :pPoznamka, :pDalkove, :pZobrazit)", OveritNazevTabulky(TabNazev));
            using (OracleDataAdapter OradDA = new OracleDataAdapter())
            {
                OradDA.InsertCommand = new OracleCommand();
                OradDA.InsertCommand.CommandText = sqlInsert;
                OradDA.InsertCommand.Connection = conn;

                // ODP.NET binds by position unless BindByName is set, so these Add calls must stay
                // in the same order as the placeholders in sqlInsert.
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_PK());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_PorKont());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_DatumOdSkutecne());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_DatumDoSkutecne());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_DatumOdSystemove());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_DatumDoSystemove());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_DatumDalsiSchuzka());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_ID_VyslSetr());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_ID_Akce());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_OsobniCislo());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_Poznamka());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_Dalkove());
                OradDA.InsertCommand.Parameters.Add(GetParametrSloupec_Zobrazit());
                // Update opens conn itself when it is closed and returns it to that state
                // afterwards.
                OradDA.Update(dt);
            }

        }

        //sloupce
        public static OracleParameter GetParametrSloupec_PK()
        {
            // Size 0 with a source column: during Update the value is taken from the PK column of
            // each row being inserted.
            return new OracleParameter("pPK", OracleDbType.Double, 0, "PK");
        }
        public static OracleParameter GetParametrSloupec_PorKont()
        {
            return new OracleParameter("pPorKont", OracleDbType.Int16, 0, "PorKont");
        }
        public static OracleParameter GetParametrSloupec_DatumOdSkutecne()
        {
            return new OracleParameter("pDatumOdSkutecne", OracleDbType.Date, 0, "DatumOdSkutecne");
        }
        public static OracleParameter GetParametrSloupec_DatumDoSkutecne()
        {
            return new OracleParameter("pDatumDoSkutecne", OracleDbType.Date, 0, "DatumDoSkutecne");
        }
        public static OracleParameter GetParametrSloupec_DatumOdSystemove()
        {
            return new OracleParameter("pDatumOdSystemove", OracleDbType.Date, 0, "DatumOdSystemove");
        }
        public static OracleParameter GetParametrSloupec_DatumDoSystemove()
        {
            return new OracleParameter("pDatumDoSystemove", OracleDbType.Date, 0, "DatumDoSystemove");
        }
        public static OracleParameter GetParametrSloupec_DatumDalsiSchuzka()
        {
            return new OracleParameter("pDatumDalsiSchuzka", OracleDbType.Date, 0, "DatumDalsiSchuzka");
        }
        public static OracleParameter GetParametrSloupec_ID_VyslSetr()
        {
            return new OracleParameter("pID_VyslSetr", OracleDbType.Byte, 0, "ID_VyslSetr");
        }
        public static OracleParameter GetParametrSloupec_ID_Akce()
        {
            return new OracleParameter("pID_Akce", OracleDbType.Byte, 0, "ID_Akce");
        }
        public static OracleParameter GetParametrSloupec_OsobniCislo()
        {
            return new OracleParameter("pOsobniCislo", OracleDbType.Int32, 0, "OsobniCislo");
        }
        public static OracleParameter GetParametrSloupec_Poznamka()
        {
            return new OracleParameter("pPoznamka", OracleDbType.Varchar2, 0, "Poznamka");
        }
        public static OracleParameter GetParametrSloupec_Dalkove()
        {
            return new OracleParameter("pDalkove", OracleDbType.Byte, 0, "Dalkove");
        }
        public static OracleParameter GetParametrSloupec_Zobrazit()
        {
            return new OracleParameter("pZobrazit", OracleDbType.Byte, 0, "Zobrazit");
        }

        //parametry uložených procedur
        private OracleParameter GetParametr_NazevTab(string TabNazev)
        {
            // The empty source column means the value is set directly rather than read from a
            // DataTable row.
            OracleParameter p = new OracleParameter("NazevTabulky", OracleDbType.Varchar2, 0, "");
            p.Value = TabNazev;
            return p;
        }
        private OracleParameter GetParametr_Kraj(Kraje kraj)
        {
            OracleParameter p = new OracleParameter("kraj", OracleDbType.Byte, 0, "");
            // Passes the numeric value of the enum; a value above 255 makes Convert.ToByte throw
            // OverflowException.
            p.Value = Convert.ToByte(kraj);
            return p;
        }

        //témata procedur
        public void VytvoritTabulku(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
        {
            string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
            // The table name comes from TabulkaGetNazev, which opens conn when it is closed.
            VytvoritTabulku(TabNazev);
        }
        public void VytvoritTabulku(string TabNazev)
        {
            using (OracleCommand cmd = new OracleCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "SETDOM.Kontakty_Vytvorit";
                // Parameters bind by position, so their order must follow the parameter list of
                // the procedure.
                cmd.Parameters.Add(GetParametr_NazevTab(TabNazev));
                cmd.Connection = conn;
                ConnOpen();
                cmd.ExecuteNonQuery();
                // conn stays open when ConnNechatOtevrene is set, so the next call can reuse the
                // open connection.
                if (!ConnNechatOtevrene) ConnClose();
            }
        }
        public void SmazatData(string uloha, int rok, byte kvartal, RoleEnum PuvodDat, string TabPaginaNazev, string TazSoubor)
        {
            // TabulkaGetNazev throws when the task or period is not set up, and then no procedure
            // runs.
            string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
            SmazatData(TabNazev, TabPaginaNazev, TazSoubor);
        }
        public void SmazatData(string TabNazev, string TabPaginaNazev, string TazSoubor)
        {
            using (OracleCommand cmd = new OracleCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "SETDOM.Smazat_Kontakty_TazSoubor";

                // Three positional parameters are added in order: the contact table name, the
                // pagina table name and the TazSoubor parameter built by Pagina.
                OracleParameter pKon;
                pKon = new OracleParameter("NazevTabulkyKontakty", OracleDbType.Varchar2, 0, "");
                pKon.Value = TabNazev;
                cmd.Parameters.Add(pKon);

                OracleParameter pPag;
                pPag = new OracleParameter("NazevTabulkyPagina", OracleDbType.Varchar2, 0, "");
                pPag.Value = TabPaginaNazev;
                cmd.Parameters.Add(pPag);

                cmd.Parameters.Add(Pagina.GetParametrSloupec_TazSoubor(TazSoubor));

                cmd.Connection = conn;
                ConnOpen();
                cmd.ExecuteNonQuery();
                if (!ConnNechatOtevrene) ConnClose();
            }
        }
        public void SmazatData(string uloha, int rok, byte kvartal, RoleEnum PuvodDat, Kraje kraj)
        {
            string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
            SmazatData(TabNazev, kraj);
        }
        public void SmazatData(string TabNazev, Kraje kraj)
        {
            using (OracleCommand cmd = new OracleCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.CommandText = "SETDOM.Smazat_Kontakty_Kraj";
                // Unlike the other procedures, this one receives the name qualified with the
                // "SETDOM." prefix.
                cmd.Parameters.Add(GetParametr_NazevTab("SETDOM." + TabNazev));
                cmd.Parameters.Add(GetParametr_Kraj(kraj));
                cmd.Connection = conn;
                ConnOpen();
                cmd.ExecuteNonQuery();
                if (!ConnNechatOtevrene) ConnClose();
            }
        }
        public void SmazatData(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
        {
            string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
            SmazatData(TabNazev);
        }
        public void SmazatData(string TabNazev)
        {
            using (OracleCommand cmd = new OracleCommand())
            {
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                // Gets only the bare table name, with no schema prefix and no filter parameter.
                cmd.CommandText = "SETDOM.Smazat_Kontakty";
                cmd.Parameters.Add(GetParametr_NazevTab(TabNazev));
                cmd.Connection = conn;
                ConnOpen();
                cmd.ExecuteNonQuery();
                if (!ConnNechatOtevrene) ConnClose();
            }
        }

        //ostatní tématické procedury
        public DataTable VstupDoDotazniku(string NazevTabulky)
        {
            // Returns PK, PORKONT and DATUMODSYSTEMOVE for contacts whose ID_AKCE maps to a
            // ciselnik_vysledku row with VSTUPDODOTAZNIKU = 1. The inner join drops any contact
            // that has no matching code row.
            string sqlGetData = String.Format("SELECT setdom.{0}.PK, setdom.{0}.PORKONT, setdom.{0}.DATUMODSYSTEMOVE " +
                "FROM setdom.{0} " +
                "INNER JOIN setdom.ciselnik_vysledku ON setdom.{0}.ID_AKCE = ciselnik_vysledku.ID " +
                "WHERE ciselnik_vysledku.VSTUPDODOTAZNIKU = 1", OveritNazevTabulky(NazevTabulky));
            DataTable ziskanaDT = new DataTable();
            using (OracleDataAdapter OraDA = new OracleDataAdapter(sqlGetData, conn))
            {
                // Fill opens conn when it is closed and closes it again; an empty result still
                // gives the three columns, with no rows.
                OraDA.Fill(ziskanaDT);
            }
            return ziskanaDT;
        }

    }
}
