/*
 * Opens a separate Npgsql connection for each statement, against the database named by SETDOM_PG
 * with the fixed setdom login. Tests use it to seed and read back data without going through the
 * code under test. The static constructor seeds the result codes before the class is first used.
 * NovaUloha draws task numbers from a shared counter, so tests running in parallel get separate
 * tasks and table prefixes.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace co_zpracování.Tests
{
    /// <summary>
    /// Přímý přístup k PostgreSQL se schématem SETDOM (stubs/setdom-db.sh) pro přípravu a kontrolu dat.
    /// </summary>
    static class Databaze
    {
        internal const string Id = "setdom";
        internal const string Heslo = "setdom";

        static readonly string ConnStr = new NpgsqlConnectionStringBuilder(
            Environment.GetEnvironmentVariable("SETDOM_PG") ?? "Host=localhost;Database=setdom") { Username = Id, Password = Heslo }.ConnectionString;
        /// <summary>
        /// The start is random and multiplied by 100, so separate runs against the same database
        /// likely use different numbers. If Next returns 42, the first task is 4201.
        /// </summary>
        static int _citac = new Random().Next(1, 1000000) * 100;

        /// <summary>
        /// ON CONFLICT turns the insert into an update, so repeated test runs do not fail on the
        /// existing rows.
        /// </summary>
        static Databaze()
        {
            // ID_Akce 1 znamená vstup do dotazníku, 2 ne.
            Prikaz("INSERT INTO setdom.ciselnik_vysledku (id, vstupdodotazniku) VALUES (1, 1), (2, 0) ON CONFLICT (id) DO UPDATE SET vstupdodotazniku = EXCLUDED.vstupdodotazniku");
        }

        /// <summary>
        /// Returns the number of affected rows. Pripravit opens the connection, and the using
        /// blocks close it.
        /// </summary>
        internal static int Prikaz(string sql, params object[] hodnoty)
        {
            using (NpgsqlConnection c = new NpgsqlConnection(ConnStr))
            using (NpgsqlCommand cmd = Pripravit(c, sql, hodnoty))
                return cmd.ExecuteNonQuery();
        }

        internal static DataTable Dotaz(string sql, params object[] hodnoty)
        {
            DataTable dt = new DataTable();
            using (NpgsqlConnection c = new NpgsqlConnection(ConnStr))
            using (NpgsqlCommand cmd = Pripravit(c, sql, hodnoty))
            using (NpgsqlDataReader r = cmd.ExecuteReader())
                dt.Load(r);
            return dt;
        }

        /// <summary>
        /// Values are bound in array order to $1, $2 and so on. No NpgsqlDbType is set, so Npgsql
        /// infers the types from the .NET values.
        /// </summary>
        static NpgsqlCommand Pripravit(NpgsqlConnection c, string sql, object[] hodnoty)
        {
            c.Open();
            NpgsqlCommand cmd = new NpgsqlCommand(sql, c);
            foreach (object h in hodnoty)
                cmd.Parameters.Add(new NpgsqlParameter { Value = h });
            return cmd;
        }

        /// <summary>
        /// Založí úlohu s obdobími (například "2023q2", "q") a vrátí její zkratku a prefix tabulek.
        /// </summary>
        internal static (string Uloha, string Prefix) NovaUloha(params (string Obdobi, string Periodicita)[] obdobi)
        {
            // Interlocked keeps parallel calls on distinct numbers. The task and prefix share that
            // number, for example U4201 and P4201.
            int n = Interlocked.Increment(ref _citac);
            string uloha = "U" + n, prefix = "P" + n;
            Prikaz("INSERT INTO setdom.uloha (uloha_id, zkratka_ulohy, prefix_ulohy) VALUES ($1, $2, $3)", n, uloha, prefix);
            foreach (var o in obdobi)
                Prikaz("INSERT INTO setdom.uloha_obdobi (id_uloha, obdobi, periodicita) VALUES ($1, $2, $3)", n, o.Obdobi, o.Periodicita);
            return (uloha, prefix);
        }

        /// <summary>
        /// Only adds an Added row to the in-memory table. Nothing reaches the database until the
        /// caller saves it, as the tests do with UlozData.
        /// </summary>
        internal static void PridatKontakt(DataTable dtKontakty, double pk, short porKont, DateTime datumOdSystemove, byte idAkce)
        {
            DataRow r = dtKontakty.NewRow();
            r["PK"] = pk;
            r["PorKont"] = porKont;
            r["DatumOdSystemove"] = datumOdSystemove;
            r["ID_Akce"] = idAkce;
            dtKontakty.Rows.Add(r);
        }

        internal static List<object> Sloupec(string tabulka, string sloupec)
        {
            List<object> hodnoty = new List<object>();
            // The result is ordered by the column itself, so tests can compare it with a fixed
            // array regardless of insertion order.
            foreach (DataRow r in Dotaz($"SELECT {sloupec} FROM setdom.{tabulka} ORDER BY {sloupec}").Rows)
                hodnoty.Add(r[0]);
            return hodnoty;
        }
    }
}
