using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace co_zpracování
{
	class Pagina : dbBase
	{
		string connStr;

		/// <summary>
		/// Pro použití ve výrobě - od Apolla.
		/// </summary>
		public Pagina() { }

		/// <summary>
		/// Pokud nestačí připojení v rámci Apolla tak lze použít takhle.
		/// </summary>
		/// <param name="Id">Uživatel</param>
		/// <param name="Psw">Heslo</param>
		public Pagina(string Id, string Psw)
		{
			// The credentials go into the connection string as given. A value containing ';' would
			// change the parsed connection settings.
			connStr = $"data Source=dbserver.example;User Id={Id}; Password={Psw};";
			conn = new OracleConnection(connStr);
		}

		/// <summary>
		/// Úplně obecné říkání o databázi.
		/// </summary>
		/// <param name="Databaze">Databáze</param>
		/// <param name="Id">Uživatel</param>
		/// <param name="Psw">Heslo</param>
		public Pagina(string Databaze, string Id, string Psw)
		{
			// This is the same as the two-argument form, except that the data source is supplied
			// by the caller.
			connStr = $"data Source={Databaze};User Id={Id}; Password={Psw};";
			conn = new OracleConnection(connStr);
		}

		/// <summary>
		/// Na základě názvu úlohy, roku, kvartálu, prefixu tvoří reálný název tabulky.
		/// </summary>
		/// <param name="uloha">Název úlohy.</param>
		/// <param name="rok">Rok.</param>
		/// <param name="kvartal">Kvartál (1-4).</param>
		/// <param name="PuvodDat">Tazatel/Garant/SpravceCR.</param>
		public string TabulkaGetNazev(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
		{
			string prefix = "";
			// Only the year is used from this date; "yy" keeps its last two digits, for example
			// 2023 gives "23". The year must be 1 to 9999, or the DateTime constructor throws.
			DateTime datum = new DateTime(rok, 1, 1);
			string sRok = datum.ToString("yy");

			string sqlStr = "Select prefix_ulohy from setdom.uloha where zkratka_ulohy=:uloha";


			OracleCommand sqlComm = new OracleCommand(sqlStr, conn);
			sqlComm.Parameters.Add(new OracleParameter("uloha", uloha));

			// A missing row in setdom.uloha makes ExecuteScalar return null, and that is reported
			// as a task not set up in Oracle.
			ConnOpen();
			string sUloha = sqlComm.ExecuteScalar()?.ToString();
			if (sUloha == null)
			{
				throw new Exception("Úloha není založena v Oraclu");
			}
			// The parameters are cleared so this command object holds no stale binding after the
			// lookup.
			sqlComm.Parameters.Clear();


			// A null periodicity means no period is defined for this exact quarter. The switch
			// below then looks back to an earlier quarter of the same year and reuses its table,
			// or throws if none fits.
			string periodicita = GetPeriodicita(uloha, rok, kvartal);
			if (periodicita == null)
			{
				//pokud je konktétní období v předchozím kvartále chybou je vyloučeno, protože to by nebylo měřeno, a výpis tazatel by mě nenačetl (pokud měří čtvrtletně, tak musí být definován kvartál!)
				//že budou definována předchozí i aktuální je myslím nerealné, protože budou vždy zřízena pouze aktuální - není důvod definovat obojí (vyjímka je GAPA - můžu chtít tabulku starou i novou)
				switch (kvartal)
				{
					case 1:
						//v prvním kvartálu je vždy vyžadováno uvedení existujícího období - buď pro q, p, r
						throw new Exception($"Pro úlohu {uloha} není založeno obdobi {rok}q{kvartal} v Oraclu");
					case 2:
						// For quarter 2 the code falls back to quarter 1. Both "q" and "p" then
						// point to the quarter 1 table (prefix "1"), and "r" points to the yearly
						// table with no prefix.
						periodicita = GetPeriodicita(uloha, rok, 1);
						if (periodicita == "q")
						{
							prefix = "1";
						}
						else if (periodicita == "p")
						{
							prefix = "1"; //start kvartálu, protože je stejné (obsahuje stejná data) ve všech 4 kvartálech (tazatel si předvyplní data za 1+2+3+4q)
						}
						else if (periodicita == "r") //není prefix - akorát výjimka z obecného modelu - prostě chci, aby načetlo data celoroční i sedaleúto dobu.
						{
						}
						else
						{
							throw new Exception($"Pro úlohu {uloha} není založeno obdobi {rok}q{kvartal} v Oraclu");
						}
						break;
					case 3:
						// For quarter 3 the only accepted fallback is a yearly "r" period defined
						// in quarter 1. Every other case throws.
						periodicita = GetPeriodicita(uloha, rok, 1);

						if (periodicita == "r") //není prefix - akorát výjimka z obecného modelu - prostě chci, aby načetlo data celoroční i sedaleúto dobu.
						{
						}
						else
						{
							throw new Exception($"Pro úlohu {uloha} není založeno obdobi {rok}q{kvartal} v Oraclu");
						}
						break;
					case 4:
						//nemusí jít o výjimku - ale je to doporučení
						//předešlé kvartály beru tak, aby případně byly brány předešlé - stejné jako v prvním
						periodicita = GetPeriodicita(uloha, rok, 3); //předešlý kvartál
						if (periodicita == null)
						{
							//pokud nebylo tak jsem mohl použít 1q
							periodicita = GetPeriodicita(uloha, rok, 1);

							if (periodicita == "r") //není prefix - akorát výjimka z obecného modelu - prostě chci, aby načetlo data celoroční i sedaleúto dobu.
							{
							}
							else
							{
								throw new Exception($"Pro úlohu {uloha} není založeno obdobi {rok}q{kvartal} v Oraclu");
							}
						}
						else if (periodicita == "p")
						{
							prefix = "3";
						}
						else
						{
							throw new Exception($"Pro úlohu {uloha} není založeno obdobi {rok}q{kvartal} v Oraclu");
						}
						break;
				}
			}
			else
			{
				// When this quarter has its own period, "q" and "p" use the quarter number as the
				// prefix and "r" uses none. Any other periodicity value also leaves the prefix
				// empty.
				if (periodicita == "q")
				{
					prefix = $"{kvartal}";
				}
				else if (periodicita == "p")
				{
					prefix = $"{kvartal}"; //v p je stejný prefix i ve 4q, multivlna je brána podle míst, kde zůstaly data!
				}
				else if (periodicita == "r")
				{

				}

			}


			string SuffixTabulky = "";
			switch (PuvodDat)
			{
				case RoleEnum.Tazatel:
					SuffixTabulky = "_T";
					break;
				case RoleEnum.Garant:
					SuffixTabulky = "_G";
					break;
				// SprávceČR maps to the table name with no role suffix.
				case RoleEnum.SprávceČR:
					SuffixTabulky = ""; //ve správci ČR není nutné načítat data ze serveru, protože jsou již nataháno do Access
					break;
				default:
					//sem by se kód z logiky neměl nikdy dostat a proto je vyhozena vyjímka.
					throw new ArgumentException("Špatný původ souboru.");
			}
			// The name is the task prefix, the two-digit year, the period prefix and the role
			// suffix. For example, prefix "AB", year 2023, quarter 2 with periodicity "q" and role
			// Tazatel give "AB232_Pagina_T". With periodicity "r" the period part is empty, giving
			// "AB23_Pagina_T".
			return $"{sUloha}{sRok}{prefix}_Pagina{SuffixTabulky}";
		}

		#region sloupce v tabulce

		/// <summary>
		/// Získá DataTable s definicí tabulky.
		/// </summary>
		/// <returns>DataTable s definicí sloupců.</returns>
		public static DataTable GetDt()
		{
			// The column names here are the source column names the insert parameters read from.
			// Renaming one breaks its binding in UlozData.
			DataTable dt = new DataTable();
			dt.TableName = "Pagina";
			dt.Columns.Add("PK", Type.GetType("System.Double"));
			dt.Columns.Add("CisBytu", Type.GetType("System.Byte"));
			dt.Columns.Add("CisObec", Type.GetType("System.Int32"));
			dt.Columns.Add("ID_VyslSetr", Type.GetType("System.Byte"));
			dt.Columns.Add("ID_VyslSetr_Pred", Type.GetType("System.Byte"));
			dt.Columns.Add("Modul", Type.GetType("System.String"));
			dt.Columns.Add("NazObec", Type.GetType("System.String"));
			dt.Columns.Add("ObdZar", Type.GetType("System.Int16"));
			dt.Columns.Add("OsobniCislo", Type.GetType("System.Int32"));
			dt.Columns.Add("PocClenDom", Type.GetType("System.String"));
			dt.Columns.Add("PocDom", Type.GetType("System.Byte"));
			dt.Columns.Add("PosNav", Type.GetType("System.DateTime"));
			dt.Columns.Add("Poznamka", Type.GetType("System.String"));
			dt.Columns.Add("RefRok", Type.GetType("System.Int16"));
			dt.Columns.Add("RefObd", Type.GetType("System.Int16"));
			dt.Columns.Add("SO", Type.GetType("System.Int16"));
			dt.Columns.Add("TazSoubor", Type.GetType("System.String"));
			dt.Columns.Add("Vlna", Type.GetType("System.Byte"));
			dt.Columns.Add("VyslHD1", Type.GetType("System.Byte"));
			dt.Columns.Add("VyslHD2", Type.GetType("System.Byte"));

			return dt;
		}

		/// <summary>
		/// Přidá oracle data z db table do databáze
		/// </summary>
		/// <param name="dt">dT = db table</param>
		public void UlozData(string TabNazev, ref DataTable dt)
		{
			// The table name is pasted straight into the SQL text, because Oracle cannot bind
			// identifiers. A non-empty name must therefore be one identifier made only of word
			// characters, $ or #.
			if (!string.IsNullOrEmpty(TabNazev) && !Regex.IsMatch(TabNazev, @"^[\w$#]+$"))
				throw new ArgumentException("Neplatný název tabulky.");

			// The column list and the parameter order below must stay in step with GetDt and the
			// GetParametrSloupec_* methods. Each parameter's source column name binds it to the
			// matching DataTable column.
			string sqlInsert = $"INSERT INTO SETDOM.{TabNazev} (PK, CisBytu, CisObec, ID_VyslSetr, ID_VyslSetr_Pred, Modul, NazObec, ObdZar, OsobniCislo, PocClenDom, PocDom, PosNav, Poznamka, RefRok, RefObd, SO, TazSoubor, Vlna, VyslHD1, VyslHD2) VALUES (:pPK, :pCisBytu, :pCisObec, :pID_VyslSetr, :pID_VyslSetr_Pred, :pModul, :pNazObec, :pObdZar, :pOsobniCislo, :pPocClenDom, :pPocDom, :pPosNav, :pPoznamka, :pRefRok, :pRefObd, :pSO, :pTazSoubor, :pVlna, :pVyslHD1, :pVyslHD2)";

			using (OracleDataAdapter oda = new OracleDataAdapter())
			{
				oda.InsertCommand = new OracleCommand();
				oda.InsertCommand.CommandText = sqlInsert;
				oda.InsertCommand.Connection = conn;

				oda.InsertCommand.Parameters.Add(GetParametrSloupec_PK());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_CisBytu());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_CisObec());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_ID_VyslSetr());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_ID_VyslSetr_Pred());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_Modul());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_NazObec());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_ObdZar());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_OsobniCislo());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_PocClenDom());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_PocDom());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_PosNav());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_Poznamka());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_RefRok());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_RefObd());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_SO());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_TazSoubor());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_Vlna());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_VyslHD1());
				oda.InsertCommand.Parameters.Add(GetParametrSloupec_VyslHD2());

				// Update runs the insert once for every row in the Added state. Rows with any
				// other state are not inserted by this adapter, because it has no update or delete
				// command.
				oda.Update(dt);
			}
		}

		/// <summary>
		/// Definice pro parametr PK.
		/// </summary>
		/// <returns>Vrací definici sloupce PK.</returns>
		public static OracleParameter GetParametrSloupec_PK()
		{
			// Size 0 with a source column lets the adapter take the value from each row at update
			// time.
			return new OracleParameter("pPK", OracleDbType.NVarchar2, 0, "PK");
		}

		/// <summary>
		/// Definice pro parametr CisBytu.
		/// </summary>
		/// <returns>Vrací definici sloupce CisBytu.</returns>
		public static OracleParameter GetParametrSloupec_CisBytu()
		{
			return new OracleParameter("pCisBytu", OracleDbType.Byte, 0, "CisBytu");
		}

		/// <summary>
		/// Definice pro parametr CisObec.
		/// </summary>
		/// <returns>Vrací definici sloupce CisObec.</returns>
		public static OracleParameter GetParametrSloupec_CisObec()
		{
			return new OracleParameter("pCisObec", OracleDbType.Int32, 0, "CisObec");
		}

		/// <summary>
		/// Definice pro parametr ID_VyslSetr.
		/// </summary>
		/// <returns>Vrací definici sloupce ID_VyslSetr.</returns>
		public static OracleParameter GetParametrSloupec_ID_VyslSetr()
		{
			return new OracleParameter("pID_VyslSetr", OracleDbType.Byte, 0, "ID_VyslSetr");
		}

		/// <summary>
		/// Definice pro parametr ID_VyslSetr_Pred.
		/// </summary>
		/// <returns>Vrací definici sloupce ID_VyslSetr_Pred.</returns>
		public static OracleParameter GetParametrSloupec_ID_VyslSetr_Pred()
		{
			return new OracleParameter("pID_VyslSetr_Pred", OracleDbType.Byte, 0, "ID_VyslSetr_Pred");
		}

		/// <summary>
		/// Definice pro parametr Modul.
		/// </summary>
		/// <returns>Vrací definici sloupce Modul.</returns>
		public static OracleParameter GetParametrSloupec_Modul()
		{
			return new OracleParameter("pModul", OracleDbType.NVarchar2, 0, "Modul");
		}

		/// <summary>
		/// Definice pro parametr NazObec.
		/// </summary>
		/// <returns>Vrací definici sloupce NazObec.</returns>
		public static OracleParameter GetParametrSloupec_NazObec()
		{
			return new OracleParameter("pNazObec", OracleDbType.NVarchar2, 0, "NazObec");
		}

		/// <summary>
		/// Definice pro parametr ObdZar.
		/// </summary>
		/// <returns>Vrací definici sloupce ObdZar.</returns>
		public static OracleParameter GetParametrSloupec_ObdZar()
		{
			return new OracleParameter("pObdZar", OracleDbType.Int16, 0, "ObdZar");
		}

		/// <summary>
		/// Definice pro parametr OsobniCislo.
		/// </summary>
		/// <returns>Vrací definici sloupce OsobniCislo.</returns>
		public static OracleParameter GetParametrSloupec_OsobniCislo()
		{
			return new OracleParameter("pOsobniCislo", OracleDbType.Int32, 0, "OsobniCislo");
		}

		/// <summary>
		/// Definice pro parametr PocClenDom.
		/// </summary>
		/// <returns>Vrací definici sloupce PocClenDom.</returns>
		public static OracleParameter GetParametrSloupec_PocClenDom()
		{
			return new OracleParameter("pPocClenDom", OracleDbType.Varchar2, 0, "PocClenDom");
		}

		/// <summary>
		/// Definice pro parametr PocDom.
		/// </summary>
		/// <returns>Vrací definici sloupce PocDom.</returns>
		public static OracleParameter GetParametrSloupec_PocDom()
		{
			return new OracleParameter("pPocDom", OracleDbType.Byte, 0, "PocDom");
		}

		/// <summary>
		/// Definice pro parametr PosNav.
		/// </summary>
		/// <returns>Vrací definici sloupce PosNav.</returns>
		public static OracleParameter GetParametrSloupec_PosNav()
		{
			return new OracleParameter("pPosNav", OracleDbType.Date, 0, "PosNav");
		}

		/// <summary>
		/// Definice pro parametr Poznamka.
		/// </summary>
		/// <returns>Vrací definici sloupce Poznamka.</returns>
		public static OracleParameter GetParametrSloupec_Poznamka()
		{
			return new OracleParameter("pPoznamka", OracleDbType.NVarchar2, 0, "Poznamka");
		}

		/// <summary>
		/// Definice pro parametr RefRok.
		/// </summary>
		/// <returns>Vrací definici sloupce RefRok.</returns>
		public static OracleParameter GetParametrSloupec_RefRok()
		{
			return new OracleParameter("pRefRok", OracleDbType.Int16, 0, "RefRok");
		}

		/// <summary>
		/// Definice pro parametr RefObd.
		/// </summary>
		/// <returns>Vrací definici sloupce RefObd.</returns>
		public static OracleParameter GetParametrSloupec_RefObd()
		{
			return new OracleParameter("pRefObd", OracleDbType.Int16, 0, "RefObd");
		}

		/// <summary>
		/// Definice pro parametr SO.
		/// </summary>
		/// <returns>Vrací definici sloupce SO.</returns>
		public static OracleParameter GetParametrSloupec_SO()
		{
			return new OracleParameter("pSO", OracleDbType.Int16, 0, "SO");
		}

		/// <summary>
		/// Definice pro parametr TazSoubor.
		/// </summary>
		/// <returns>Vrací definici sloupce TazSoubor.</returns>
		public static OracleParameter GetParametrSloupec_TazSoubor()
		{
			return new OracleParameter("pTazSoubor", OracleDbType.Varchar2, 0, "TazSoubor");
		}
		/// <summary>
		/// Definice pro parametr TazSoubor.
		/// </summary>
		/// <returns>Vrací definici sloupce TazSoubor.</returns>
		public static OracleParameter GetParametrSloupec_TazSoubor(string Hodnota)
		{
			// This overload reuses the column definition and fixes a value, so it can be passed to
			// a stored procedure outside any adapter.
			OracleParameter op = GetParametrSloupec_TazSoubor();
			op.Value = Hodnota;
			return op;
		}

		/// <summary>
		/// Definice pro parametr Vlna.
		/// </summary>
		/// <returns>Vrací definici sloupce Vlna.</returns>
		public static OracleParameter GetParametrSloupec_Vlna()
		{
			return new OracleParameter("pVlna", OracleDbType.Byte, 0, "Vlna");
		}

		/// <summary>
		/// Definice pro parametr VyslHD1.
		/// </summary>
		/// <returns>Vrací definici sloupce VyslHD1.</returns>
		public static OracleParameter GetParametrSloupec_VyslHD1()
		{
			return new OracleParameter("pVyslHD1", OracleDbType.Byte, 0, "VyslHD1");
		}

		/// <summary>
		/// Definice pro parametr VyslHD2.
		/// </summary>
		/// <returns>Vrací definici sloupce VyslHD2.</returns>
		public static OracleParameter GetParametrSloupec_VyslHD2()
		{
			return new OracleParameter("pVyslHD2", OracleDbType.Byte, 0, "VyslHD2");
		}

		#endregion

		#region parametry pro proč

		/// <summary>
		/// Parametr - Název tabulky.
		/// </summary>
		/// <param name="TabNazev">Název tabulky.</param>
		/// <returns>Název tabulky</returns>
		OracleParameter GetParametr_NazevTab(string TabNazev)
		{
			// The procedures receive the table name as a value in this parameter.
			OracleParameter op = new OracleParameter("NazevTabulky", OracleDbType.Varchar2, 0, "");
			op.Value = TabNazev;
			return op;
		}

		/// <summary>
		/// Parametr - Kraj.
		/// </summary>
		/// <param name="kraj">Kraj.</param>
		/// <returns>Kraj</returns>
		OracleParameter GetParametr_Kraj(Kraje kraj)
		{
			OracleParameter op = new OracleParameter("kraj", OracleDbType.Byte, 0, "");
			// The Kraje value is passed as the region code in a Byte parameter.
			op.Value = kraj;
			return op;
		}

		#endregion

		#region vytvoření proč

		/// <summary>
		/// Vytvoří tabulku po připojení plus i s dalšími informacemi a omezeními.
		/// </summary>
		public void VytvoritTabulku(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
		{

			// The name is resolved with the same period fallback rules as in TabulkaGetNazev.
			// Creating a table for a quarter that borrows an earlier quarter's table targets that
			// earlier name.
			string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			VytvoritTabulku(TabNazev);

		}

		/// <summary>
		/// Vytvoří tabulku po připojení plus i s dalšími informacemi a omezeními.
		/// </summary>
		/// <param name="TabNazev">Název tabulky.</param>
		public void VytvoritTabulku(string TabNazev)
		{
			//kód striktně oračí!
			
			using (OracleCommand oraComm = new OracleCommand())
			{
				// Table creation is done by a stored procedure in the SETDOM schema, which
				// receives only the name.
				oraComm.CommandType = CommandType.StoredProcedure;
				oraComm.CommandText = "SETDOM.Pagina_Vytvorit";

				//parametry
				oraComm.Parameters.Add(GetParametr_NazevTab(TabNazev)); 

				oraComm.Connection = conn;

				// The connection is opened for the call. It is closed afterwards unless
				// ConnNechatOtevrene asks to keep it open for further calls.
				ConnOpen();
				oraComm.ExecuteNonQuery();
				if (!ConnNechatOtevrene) ConnClose();

			}
		}

		#endregion

		#region smazání procedur

		/// <summary>
		/// Pokud nejsou data v Oraclu potřeba, lze smazat data z přesně dané ulohy, období a role tazatele/garanta.
		/// </summary>
		/// <param name="uloha">Úloha.</param>
		/// <param name="rok">Rok dat v TazSoubor.</param>
		/// <param name="kvartal">Kvartál dat v TazSoubor.</param>
		/// <param name="PuvodDat">Role, které mají být data smazána (Tazatel/Garant).</param>
		/// <param name="TazSoubor">TazSoubor obsahující data určená ke smazání (buď je parametr použit pro přesnější specifikaci nebo jako zástupný symbol *, pokud se mají vymazat všechna data z dané tabulky).</param>
		public void SmazatData(string uloha, int rok, byte kvartal, RoleEnum PuvodDat, string TazSoubor)
		{
			// The target table follows the same fallback rules, so deleting for a quarter without
			// its own period deletes from the shared earlier table.
			string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			SmazatData(TabNazev, TazSoubor);
		}

		/// <summary>
		/// Zavolá proceduru, která smaže data z Oraclu.
		/// Procedura SmazatData.
		/// </summary>
		/// <param name="TabNazev">Název tabulky.</param>
		/// <param name="TazSoubor">TazSoubor (kvůli správci ORACLE Nadstavbu).</param>
		public void SmazatData(string TabNazev, string TazSoubor)
		{
			//kód striktně oračí!

			using (OracleCommand oraComm = new OracleCommand())
			{
				oraComm.CommandType = CommandType.StoredProcedure;
				oraComm.CommandText = "SETDOM.Smazat_Pagina_TazSoubor";

				//parametry
				oraComm.Parameters.Add(GetParametr_NazevTab(TabNazev));
				// Per the parameter doc, TazSoubor either selects one source file's rows or is "*"
				// to mean all rows.
				oraComm.Parameters.Add(GetParametrSloupec_TazSoubor(TazSoubor));
				
				oraComm.Connection = conn;

				ConnOpen();
				oraComm.ExecuteNonQuery(); //Nikdy to nevnrací nic dalšího protože pouze mažu data.
				if (!ConnNechatOtevrene) ConnClose();

			}
		}


		#region Smaže všechna data týkající se dané úlohy a období  a pocházející od tazatelů v daném kraji

		/// <summary>
		/// Odstraní všechna data týkající se dané úlohy a období z databáze pocházející od tazatelů v daném kraji
		/// </summary>
		/// <param name="uloha">Název úlohy</param>
		/// <param name="rok">Rok</param>
		/// <param name="kvartal">Kvartál</param>
		/// <param name="kraj">Kraj</param>
		public void SmazatData(string uloha, int rok, byte kvartal, RoleEnum PuvodDat, Kraje kraj)
		{
			// Only rows from this region are removed from the resolved table.
			string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			SmazatData(TabNazev, kraj);
		}

		/// <summary>
		/// Zavolá proceduru, která smaže data z Oraclu.
		/// Procedura SmazatData.
		/// </summary>
		/// <param name="TabNazev">Název tabulky.</param>
		/// <param name="kraj">Kraj (1-14).</param>
		public void SmazatData(string TabNazev, Kraje kraj)
		{
			//kód striktně oračí!

			using (OracleCommand oraComm = new OracleCommand())
			{
				oraComm.CommandType = CommandType.StoredProcedure;
				oraComm.CommandText = "SETDOM.Smazat_Pagina_Kraj";

				//parametry
				oraComm.Parameters.Add(GetParametr_NazevTab(TabNazev));
				// Per the doc, the region is expected in the range 1 to 14.
				oraComm.Parameters.Add(GetParametr_Kraj(kraj));

				oraComm.Connection = conn;

				ConnOpen();
				oraComm.ExecuteNonQuery(); //Nikdy to nevnrací nic dalšího protože pouze mažu data.
				if (!ConnNechatOtevrene) ConnClose();

			}
		}

		#endregion

		#region Smaže všechna data týkající se dané úlohy a období

		/// <summary>
		/// Odstraní všechna data týkající se dané úlohy a období.
		/// </summary>
		/// <param name="uloha">Název úlohy</param>
		/// <param name="rok">Rok</param>
		/// <param name="kvartal">Kvartál</param>
		public void SmazatData(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
		{
			// This removes all rows from the resolved table, regardless of source file or region.
			string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			SmazatData(TabNazev);
		}

		/// <summary>
		/// Zavolá proceduru, která smaže data z Oraclu.
		/// Procedura SmazatData.
		/// </summary>
		/// <param name="TabNazev">Název tabulky.</param>
		public void SmazatData(string TabNazev)
		{
			//kód striktně oračí!

			using (OracleCommand oraComm = new OracleCommand())
			{
				oraComm.CommandType = CommandType.StoredProcedure;
				oraComm.CommandText = "SETDOM.Smazat_Pagina";

				//parametry
				oraComm.Parameters.Add(GetParametr_NazevTab(TabNazev)); 
				

				oraComm.Connection = conn;

				ConnOpen();
				oraComm.ExecuteNonQuery(); //Nikdy to nevnrací nic dalšího protože pouze mažu data.
				if (!ConnNechatOtevrene) ConnClose();

			}
		}

		#endregion

		#endregion

	}
}
