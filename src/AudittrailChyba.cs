using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace co_zpracování
{
	/// <summary>
	/// The error-log counterpart of Audittrail. Names follow the same rules with _AudittrailChyba
	/// in place of _Audittrail, and the rows hold line, file, source and error.
	/// </summary>
	class AudittrailChyba : dbBase
	{
		private string _ConnStr;
		public AudittrailChyba()
		{

		}

		/// <summary>
		/// Konstruktor s uživatelským jménem a heslem
		/// </summary>
		/// <param name="Id">Jméno uživatele</param>
		/// <param name="Psw">Heslo uživatele</param>
		public AudittrailChyba(string Id, string Psw)
		{
			// Only builds the connection. The methods open it when they need it.
			_ConnStr = string.Format("data Source=dbserver.example;User Id={0}; Password={1};", Id, Psw);
			conn = new OracleConnection(_ConnStr);
		}

		/// <summary>
		/// Konstruktor s uživatelským jménem a heslem
		/// </summary>
		/// <param name="Id">Jméno uživatele</param>
		/// <param name="Psw">Heslo uživatele</param>
		public AudittrailChyba(String Databaze, String Id, string Psw)
		{
			_ConnStr = String.Format("data Source={0};User Id={1}; Password={2};",
				Databaze, Id, Psw);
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
		public string TabulkaGetNazev(string uloha, int rok, byte kvartal, RoleEnum PuvodDat)
		{
			string podmZkratkyTabulky = "";
			// Throws for rok outside 1 to 9999. "yy" keeps the leading zero, so 2005 gives "05".
			DateTime d = new DateTime(rok, 1, 1);
			string rokZkratka = d.ToString("yy"); //Převede číslo na dvě poslední číslice roku

			string SQL = "Select prefix_ulohy from setdom.uloha where zkratka_ulohy=:uloha";

			OracleCommand cmd = new OracleCommand(SQL, conn);
			cmd.Parameters.Add(new OracleParameter("uloha", uloha));
			// No matching row gives null, which is reported as a task missing in Oracle. The
			// connection is opened here when it is closed.
			ConnOpen();
			object vysledek = cmd.ExecuteScalar();
			string prefix = vysledek == null ? null : vysledek.ToString();
			if (prefix == null)
			{
				throw new Exception("Úloha není založena v Oraclu");
			}
			cmd.Parameters.Clear();

			//kontrola je spravné periodicity
			string per = GetPeriodicita(uloha, rok, kvartal);

			// With no record for this quarter, the name falls back to earlier records of the same
			// year, exactly as in Audittrail. Both must stay identical so error logs land beside
			// their audit trail.
			if (per == null)
			{
				if (kvartal == 1)
				{
					throw new Exception(
						String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu",
						uloha, rok, kvartal));
				}
				else if (kvartal == 2)
				{
					// Quarter 2 with a "q" or "p" first quarter gets suffix 1, so rok 2023 gives
					// "231".
					per = GetPeriodicita(uloha, rok, 1);
					if (per == "q")
					{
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
					{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu",
						uloha, rok, kvartal)); }
				}
				else if (kvartal == 3)
				{
					// Quarter 3 without its own record is allowed only for a yearly ("r") year.
					per = GetPeriodicita(uloha, rok, 1);
					if (per == "r")
					{
					}
					else
					{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu",
						uloha, rok, kvartal)); }
				}
				else if (kvartal == 4)
				{
					// Quarter 4 shares suffix 3 when quarter 3 is "p". If both are missing, the
					// year must be yearly.
					per = GetPeriodicita(uloha, rok, 3);
					if (per == null)
					{
						per = GetPeriodicita(uloha, rok, 1);
						if (per == "r")
						{
						}
						else
						{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu",
							uloha, rok, kvartal)); }
					}
					else if (per == "p")
					{
						rokZkratka += 3; //Přičte čtvrtletí k roku
					}
					else
					{ throw new Exception(String.Format("Pro úlohu {0} není založeno obdobi {1}q{2} v Oraclu",
						uloha, rok, kvartal)); }

				}
			}
			else
			{
				//V Oraclu uložel podobdobí
				if (per == "q")
				{
					// String append, so 2023 with kvartal 3 gives "233". An unknown periodicity
					// keeps only the year.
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

				default:
					throw new ArgumentException("Špatný původ souboru.");
			}

			// For prefix X, rok 2023, kvartal 1 with "q", and Garant, this gives
			// X231_AudittrailChyba_G.
			return String.Format("{0}{1}_AudittrailChyba{2}", prefix, rokZkratka, podmZkratkyTabulky);
		}
		//Vytvoří prázdnou datatable se sloupci chyb audittrailu
		public static DataTable GetDt()
		{
			DataTable dt = new DataTable();
			dt.TableName = "Audittrail";
			dt.Columns.Add("Radek", Type.GetType("System.Decimal"));
			dt.Columns.Add("Soubor", Type.GetType("System.String"));
			dt.Columns.Add("Zdroj", Type.GetType("System.String"));
			dt.Columns.Add("Chyba", Type.GetType("System.String"));
			return dt;
		}

		/// <summary>
		/// Uloží datatable s daty do databáze
		/// </summary>
		/// <param name="TabNazev">Název tabulky</param>
		/// <param name="dt">DataTable vyplněná daty</param>
		public void UlozData(string TabNazev, ref DataTable dt)
		{
			// The name has to sit in the SQL text, so it is checked by OverNazevTabulky first.
			// Only rows in the Added state are inserted.
			string SQL = String.Format("INSERT INTO SETDOM.{0} (Radek, Soubor, Zdroj, Chyba) VALUES (:pRadek, :pSoubor, :pZdroj, :pChyba)", OverNazevTabulky(TabNazev));
			using (OracleDataAdapter da = new OracleDataAdapter())
			{
				da.InsertCommand = new OracleCommand();
				da.InsertCommand.CommandText = SQL;
				da.InsertCommand.Connection = conn;
				// Parameters bind by position, so this order must match the VALUES list.
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Radek());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Soubor());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Zdroj());
				da.InsertCommand.Parameters.Add(GetParametrSloupec_Chyba());
				da.Update(dt);
			}
		}

		//Povolí v názvu tabulky jen znaky identifikátoru
		private static string OverNazevTabulky(string TabNazev)
		{
			// Null or empty passes unchanged. Anything else may hold only letters, digits, _, $
			// and #.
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
			OracleParameter p = GetParametrSloupec_Soubor();
			p.Value = Hodnota;
			return p;
		}

		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Zdroj
		/// </summary>
		public static OracleParameter GetParametrSloupec_Zdroj()
		{
			return new OracleParameter("pZdroj", OracleDbType.NVarchar2, 0, "Zdroj");
		}
		/// <summary>
		/// Vytvoří OracleParametr pro sloupec Chyba
		/// </summary>
		public static OracleParameter GetParametrSloupec_Chyba()
		{
			return new OracleParameter("pChyba", OracleDbType.NVarchar2, 0, "Chyba");
		}




		//Pro vytvoření uloženo v tomhle souboru
		private OracleParameter GetParametr_NazevTab(string TabNazev)
		{
			OracleParameter p = new OracleParameter("NazevTabulky", OracleDbType.Varchar2, 0, "");
			p.Value = TabNazev;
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
			string TabNazev = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			VytvoritTabulku(TabNazev);
		}


		/// <summary>
		/// Vytvoří tabulku se strukturou pro uložení Audittrailu
		/// </summary>
		/// <param name="TabNazev">Jméno tabulky</param>
		public void VytvoritTabulku(string TabNazev)
		{
			using (OracleCommand cmd = new OracleCommand())
			{
				cmd.CommandType = CommandType.StoredProcedure;
				// A separate procedure from the audit-trail one. The layout it creates must match
				// the four columns inserted above.
				cmd.CommandText = "SETDOM.Audittrail_Chyby_Vytvorit";
				cmd.Parameters.Add(GetParametr_NazevTab(TabNazev));
				cmd.Connection = conn;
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
			string jmTab = TabulkaGetNazev(uloha, rok, kvartal, PuvodDat);
			SmazatData(jmTab, soubor);
		}

		public void SmazatData(string TabNazev, string soubor)
		{


			// Deletes one file's error rows through a stored procedure. The name comes from the
			// same rules, so a missing task or period throws before anything is deleted.
			using (OracleCommand cmd = new OracleCommand())
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "SETDOM.Smazat_Audittrail_Chyby_Soubor";
				cmd.Parameters.Add(GetParametr_NazevTab(TabNazev));
				// Audittrail's parameter has the same name, type and value as this class's own
				// GetParametrSloupec_Soubor.
				cmd.Parameters.Add(Audittrail.GetParametrSloupec_Soubor(soubor));
				cmd.Connection = conn;
				ConnOpen();
				cmd.ExecuteNonQuery();
			}
		}

	}
}
