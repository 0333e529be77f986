using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace co_zpracování
{
	/// <summary>
	/// Writes audit-trail rows of processed files into per-task, per-period Oracle tables. It also
	/// creates those tables and deletes one file's rows through SETDOM stored procedures. The
	/// connection comes from dbBase as conn.
	/// </summary>
	class Audittrail : dbBase
	{
		private string _ConnStr;
		public Audittrail()
		{

		}

		/// <summary>
		/// Konstruktor s uživatelským jménem a heslem
		/// </summary>
		/// <param name="Id">Jméno uživatele</param>
		/// <param name="Psw">Heslo uživatele</param>
		public Audittrail(string Id, string Psw)
		{
			// The connection is only built here, not opened. The methods open it when they need it.
			_ConnStr = string.Format("data Source=dbserver.example;User Id={0}; Password={1};", Id, Psw);
			conn = new OracleConnection(_ConnStr);
		}

		/// <summary>
		/// Konstruktor s uživatelským jménem a heslem
		/// </summary>
		/// <param name="Id">Jméno uživatele</param>
		/// <param name="Psw">Heslo uživatele</param>
		public Audittrail(String Databaze, String Id, string Psw)
		{
			// Databaze goes into the connection string as the data source, as given.
			_ConnStr = String.Format("data Source={0};User Id={1}; Password={2};",
				Databaze,Id, Psw);
			conn = new OracleConnection(_ConnStr);
		}

		/// <summary>
		/// Vrací název tabulky pro dané upřesnění
		/// </summary>
		/// <param name="uloha">název úlohy</param>
		/// <param name="rok">rok sestavy</param>
		/// <param name="kvartal">kvartál</param>
		/// <param name="PuvodDat">Původ dat, Tazatel, Garant, Sprava</param>
		/// <returns>Název tabulky pro uložení</returns>
		/// <exception cref="Exception">Má úloha v Oraclu prefix</exception>
		/// <exception cref="Exception">Je zadaná periodicita</exception>
		public string TabulkaGetNazev(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
		{
			string podmZkratkyTabulky = "";
			// Throws ArgumentOutOfRangeException when rok is outside 1 to 9999. For 2005, "yy"
			// gives "05", keeping the leading zero.
			DateTime d = new DateTime(rok, 1, 1);
			string rokZkratka = d.ToString("yy"); //Převede číslo na dvě poslední číslice roku

			string SQL = "Select prefix_ulohy from setdom.uloha where zkratka_ulohy=:uloha";

			OracleCommand cmd = new OracleCommand(SQL, conn);
			cmd.Parameters.Add(new OracleParameter("uloha", uloha));
			// With no matching row ExecuteScalar returns null, and that is reported as a task
			// missing in Oracle. ExecuteScalar needs an open connection, so it is opened here.
			ConnOpen();
			object vysledek = cmd.ExecuteScalar();
			string prefix = vysledek == null ? null : vysledek.ToString();
			if (prefix == null)
			{
				throw new Exception("Úloha není založena v Oraclu.");
			}
			cmd.Parameters.Clear();

			//kontrola je spravné periodicity
			string per = GetPeriodicita(uloha, rok, kvartal);

			// A null periodicity means no period record for this exact quarter. The branches below
			// accept only certain quarters by falling back to an earlier record of the same year.
			if (per == null)
			{
				// The first quarter has no earlier record to fall back on, so a missing record is
				// always an error.
				if (kvartal == 1)
				{
					throw new Exception(
						String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu.",
						uloha, rok, kvartal));
				}
				else if (kvartal == 2)
				{
					// Quarter 2 uses the first quarter's periodicity. "q" or "p" gives suffix 1,
					// not 2. With rok 2023 and prefix X this yields X231_Audittrail.
					per = GetPeriodicita(uloha, rok, 1);
					if (per == "q")
					{
						// rokZkratka is a string, so this appends the digit instead of adding a
						// number: "23" becomes "231".
						rokZkratka += 1; //Přičte kvartál k roku
					}
					else if (per == "p")
					{
						rokZkratka += 1; //Přičte kvartál k roku
					}
					else if (per == "r")
					{
					}
					else
					{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu.",
						uloha, rok, kvartal)); }
				}
				else if (kvartal == 3)
				{
					// Quarter 3 without its own record is accepted only when the year is yearly
					// ("r"). That keeps the bare two-digit year.
					per = GetPeriodicita(uloha, rok, 1);
					if (per == "r")
					{
					}
					else
					{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu.",
						uloha, rok, kvartal)); }
				}
				else if (kvartal == 4)
				{
					// Quarter 4 first checks quarter 3. If quarter 3 is "p", its data shares the
					// suffix 3. If quarter 3 is also missing, the year must be yearly.
					per = GetPeriodicita(uloha, rok, 3);
					if (per == null)
					{
						per = GetPeriodicita(uloha, rok, 1);
						if (per == "r")
						{
						}
						else
						{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu.",
							uloha, rok, kvartal)); }
					}
					else if (per == "p")
					{
						// String append: "23" becomes "233", the same table as quarter 3.
						rokZkratka += 3; //Přičte čtvrtletí k roku
					}
					else
					{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu.",
						uloha, rok, kvartal)); }

				}
			}
			else
			{
				//V Oraclu uložel podobdobí
				if (per == "q")
				{
					// String append of the quarter number: rok 2023 with kvartal 4 gives "234". A
					// periodicity other than q, p or r leaves just the year and does not throw.
					rokZkratka += kvartal; //Přičte kvartál k roku
				}
				else if (per == "p")
				{
					rokZkratka += kvartal; //Přičte kvartál k roku
				}
				else if (per == "r")
				{
				}
			}
			// The suffix separates tables by data origin. SprávceČR gets no suffix, so its table
			// name ends in _Audittrail.
			switch (PuvodDat)
			{
				case RoleEnum.Tazatel:
					podmZkratkyTabulky = "_T";
					break;

				case RoleEnum.Garant:
					podmZkratkyTabulky = "_G";
					break;
				case RoleEnum.SprávceČR:
					podmZkratkyTabulky = "";
					break;

				// Any other role throws before a name is returned, so no table is named for it.
				default:
					throw new ArgumentException("Špatný původ souboru.");
			}

			// For prefix X, rok 2023, kvartal 2 with "q", and Tazatel, this gives
			// X232_Audittrail_T.
			return String.Format("{0}{1}_Audittrail{2}", prefix, rokZkratka, podmZkratkyTabulky);
		}
		//Vytvoří prázdnou datatable se sloupci audittrailu
		public static DataTable GetDt()
		{
			DataTable dt = new DataTable();
			dt.TableName = "Audittrail";
			dt.Columns.Add("Radek", Type.GetType("System.Decimal"));
			dt.Columns.Add("Soubor", Type.GetType("System.String"));
			dt.Columns.Add("PK", Type.GetType("System.Decimal"));
			dt.Columns.Add("PorKont", Type.GetType("System.Decimal"));
			dt.Columns.Add("Datum_Cas", Type.GetType("System.DateTime"));
			dt.Columns.Add("RozdilCasu", Type.GetType("System.TimeSpan"));
			dt.Columns.Add("Akce", Type.GetType("System.String"));
			dt.Columns.Add("ID_Form", Type.GetType("System.Decimal"));
			dt.Columns.Add("Hodnota", Type.GetType("System.String"));
			dt.Columns.Add("Hodnota_puvodni", Type.GetType("System.String"));
			dt.Columns.Add("Field", Type.GetType("System.String"));
			dt.Columns.Add("Status", Type.GetType("System.String"));
			dt.Columns.Add("PricinaAkce", Type.GetType("System.String"));
			dt.Columns.Add("Poznamka", Type.GetType("System.String"));
			dt.Columns.Add("Paralelni_blok", Type.GetType("System.String"));
			dt.Columns.Add("Prikaz", Type.GetType("System.String"));
			dt.Columns.Add("Field_Cas", Type.GetType("System.TimeSpan"));

			return dt;
		}

		/// <summary>
		/// Uloží datatable s daty do databáze
		/// </summary>
		/// <param name="TabNazev">Název tabulky</param>
		/// <param name="dt">DataTable vyplněná daty</param>
		public void UlozData(string TabNazev, ref DataTable dt)
		{
			// The table name has to be put into the SQL text because identifiers cannot be bound.
			// OverNazevTabulky limits it to identifier characters first.
			string SQL = String.Format("INSERT INTO SETDOM.{0} (Radek, Soubor, PK, PorKont, Datum_Cas, RozdilCasu, Akce, ID_Form, Hodnota, Hodnota_puvodni, Field, Status, PricinaAkce, Poznamka, Paralelni_blok, Prikaz, Field_Cas) VALUES (:pRadek, :pSoubor, :pPK, :pPorKont, :pDatum_Cas, :pRozdilCasu, :pAkce, :pID_Form, :pHodnota, :pHodnota_puvodni, :pField, :pStatus, :pPricinaAkce, :pPoznamka, :pParalelni_blok, :pPrikaz, :pField_Cas)", OverNazevTabulky(TabNazev));
			// The adapter runs the insert once for each row in the Added state. Rows that were
			// unchanged, modified or deleted are not inserted by this command.
			using (OracleDataAdapter da = new OracleDataAdapter())
			{
				da.InsertCommand = new OracleCommand();
				da.InsertCommand.CommandText = SQL;
				da.InsertCommand.Connection = conn;
				// ODP.NET binds parameters by position by default, so these Add calls must follow
				// the order of the VALUES list.
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Radek());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Soubor());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_PK());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_PorKont());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Datum_Cas());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_RozdilCasu());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Akce());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_ID_Form());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Hodnota());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Hodnota_puvodni());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Field());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Status());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_PricinaAkce());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Poznamka());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Paralelní_blok());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Prikaz());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Field_Cas());
				// Update opens and closes the connection itself if it is closed. A failing row
				// raises an exception, and rows sent before it stay inserted.
				da.Update(dt);
			}
		}

		//Povolí v názvu tabulky jen znaky identifikátoru
		private static string OverNazevTabulky(string TabNazev)
		{
			// Letters, digits, underscore, $ and # pass. Null or empty is returned as is, and the
			// resulting SQL then fails on the server.
			if (!string.IsNullOrEmpty(TabNazev) && !Regex.IsMatch(TabNazev, @"^[\w$#]+$"))
			{
				throw new ArgumentException("Neplatný název tabulky.");
			}
			return TabNazev;
		}

		//Pro všechny tabulky, které se nemění
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Radek
		/// </summary>
		public static OracleParameter GetParametrSloupec_Radek()
		{
			// Size 0 together with a source column makes the adapter take each row's value from
			// that DataTable column.
			return new OracleParameter("pRadek", OracleDbType.Decimal, 0, "Radek");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Soubor
		/// </summary>
		public static OracleParameter GetParametrSloupec_Soubor()
		{
			return new OracleParameter("pSoubor", OracleDbType.Varchar2, 0, "Soubor");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Soubor
		/// </summary>
		public static OracleParameter GetParametrSloupec_Soubor(string Hodnota)
		{
			// A variant with a fixed value, for stored procedure calls that do not read from a
			// DataTable.
			OracleParameter p = GetParametrSloupec_Soubor();
			p.Value = Hodnota;
			return p;
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec PK
		/// </summary>
		public static OracleParameter GetParametrSloupec_PK()
		{
			return new OracleParameter("pPK", OracleDbType.Decimal, 0, "PK");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec PorKont
		/// </summary>
		public static OracleParameter GetParametrSloupec_PorKont()
		{
			return new OracleParameter("pPorKont", OracleDbType.Decimal, 0, "PorKont");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Datum_Cas
		/// </summary>
		public static OracleParameter GetParametrSloupec_Datum_Cas()
		{
			// OracleDbType.Date stores down to seconds, so any fractional seconds in Datum_Cas are
			// dropped.
			return new OracleParameter("pDatum_Cas", OracleDbType.Date, 0, "Datum_Cas");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec RozdilCasu
		/// </summary>
		public static OracleParameter GetParametrSloupec_RozdilCasu()
		{
			// IntervalDS carries a TimeSpan as a day-to-second interval.
			return new OracleParameter("pRozdilCasu", OracleDbType.IntervalDS, 0, "RozdilCasu");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Akce
		/// </summary>
		public static OracleParameter GetParametrSloupec_Akce()
		{
			return new OracleParameter("pAkce", OracleDbType.Varchar2, 0, "Akce");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec ID_Form
		/// </summary>
		public static OracleParameter GetParametrSloupec_ID_Form()
		{
			return new OracleParameter("pID_Form", OracleDbType.Decimal, 0, "ID_Form");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Hodnota
		/// </summary>
		public static OracleParameter GetParametrSloupec_Hodnota()
		{
			return new OracleParameter("pHodnota", OracleDbType.NVarchar2, 0, "Hodnota");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Hodnota_puvodni
		/// </summary>
		public static OracleParameter GetParametrSloupec_Hodnota_puvodni()
		{
			return new OracleParameter("pHodnota_puvodni", OracleDbType.NVarchar2, 0, "Hodnota_puvodni");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Field
		/// </summary>
		public static OracleParameter GetParametrSloupec_Field()
		{
			return new OracleParameter("pField", OracleDbType.Varchar2, 0, "Field");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Status
		/// </summary>
		public static OracleParameter GetParametrSloupec_Status()
		{
			return new OracleParameter("pStatus", OracleDbType.Varchar2, 0, "Status");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec PricinaAkce
		/// </summary>
		public static OracleParameter GetParametrSloupec_PricinaAkce()
		{
			return new OracleParameter("pPricinaAkce", OracleDbType.Varchar2, 0, "PricinaAkce");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Poznamka
		/// </summary>
		public static OracleParameter GetParametrSloupec_Poznamka()
		{
			return new OracleParameter("pPoznamka", OracleDbType.NVarchar2, 0, "Poznamka");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Paralelní_blok
		/// </summary>
		public static OracleParameter GetParametrSloupec_Paralelní_blok()
		{
			return new OracleParameter("pParalelni_blok", OracleDbType.NVarchar2, 0, "Paralelni_blok");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Prikaz
		/// </summary>
		public static OracleParameter GetParametrSloupec_Prikaz()
		{
			return new OracleParameter("pPrikaz", OracleDbType.NVarchar2, 0, "Prikaz");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Field_Cas
		/// </summary>
		public static OracleParameter GetParametrSloupec_Field_Cas()
		{
			// The source column is Field_Cas, matching GetDt.
			return new OracleParameter("pField_Cas", OracleDbType.IntervalDS, 0, "Field_Cas");
		}




		//Pro vytvoření uloženo v tomhle souboru
		private OracleParameter GetParametr_NazevTab(string TabNazev)
		{
			// The source column is empty because the value is set directly and never read from a
			// row.
			OracleParameter p = new OracleParameter("NazevTabulky", OracleDbType.Varchar2, 0, "");
			p.Value = TabNazev;
			return p;
		}

		private OracleParameter GetParametr_Kraj(Kraje kraj)
		{
			OracleParameter p = new OracleParameter("kraj", OracleDbType.Varchar2, 0, "");
			p.Value = kraj;
			return p;
		}

		/// <summary>
		/// Vytvoří tabulku
		/// </summary>
		/// <param name="uloha">Úloha</param>
		/// <param name="rok">Rok</param>
		/// <param name="kvartal">Kvartal</param>
		/// <param name="PuvodDat">Původ dat, Tazatel, Garant, Sprava</param>
		public void VytvoritTabulku(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
		{
			// The name is derived with the same rules as for storing and deleting, so all three
			// reach the same table.
			string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			VytvoritTabulku(TabNazev);
		}


		/// <summary>
		/// Vytvoří tabulku se strukturou pro uložení Audittrailu
		/// </summary>
		/// <param name="TabNazev">Jméno tabulky</param>
		public void VytvoritTabulku(string TabNazev)
		{
			// The table layout is defined by the stored procedure SETDOM.Audittrail_Vytvorit, not
			// here. Its columns must match the INSERT in UlozData.
			using (OracleCommand cmd = new OracleCommand())
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "SETDOM.Audittrail_Vytvorit";
				cmd.Parameters.Add(GetParametr_NazevTab(TabNazev));
				cmd.Connection = conn;
				// ConnOpen comes from dbBase and runs before execution, because ExecuteNonQuery
				// needs an open connection.
				ConnOpen();
				cmd.ExecuteNonQuery();
			}
		}


		/// <summary>
		/// Smaže data z audittrailu
		/// </summary>
		/// <param name="uloha">Úloha, ze které se mažou data</param>
		/// <param name="rok">Rok, ze kterého se mažou data</param>
		/// <param name="kvartal">Kvartál, ze kterého se mažou data</param>
		/// <param name="soubor">Soubor ze kterého se mažou data</param>
		public void SmazatData(string uloha, int rok, byte kvartal, RoleEnum PuvodDat, string soubor)
		{
			// Throws like TabulkaGetNazev when the task or period is not registered in Oracle, and
			// then nothing is deleted.
			string jmTab = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			SmazatData(jmTab, soubor);
		}

		/// <summary>
		/// Deletes the rows of one file from the named table through a stored procedure. The table
		/// name is passed as a value, so the procedure itself has to handle it.
		/// </summary>
		public void SmazatData(string TabNazev, string soubor)
		{


			using (OracleCommand cmd = new OracleCommand())
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "SETDOM.Smazat_Audittrail_Soubor";
				cmd.Parameters.Add(GetParametr_NazevTab(TabNazev));
				cmd.Parameters.Add(GetParametrSloupec_Soubor(soubor));
				cmd.Connection = conn;
				ConnOpen();
				cmd.ExecuteNonQuery();
			}
		}

	}
}
