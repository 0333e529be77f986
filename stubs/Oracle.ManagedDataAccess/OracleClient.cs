// Stand-in for the ODP.NET client (Oracle.ManagedDataAccess), which can't be had here. It holds only
// the members that src/ calls and hands every call on to Npgsql and the PostgreSQL server that the
// environment variable SETDOM_PG names (unset: Host=localhost;Database=setdom), where
// stubs/setdom.sql holds the SETDOM schema. The data Source of the code's connection strings is not
// resolved; User Id and Password log in to PostgreSQL. On a machine with Oracle the real ODP.NET
// package takes its place.
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Byte, Date, Decimal, Double, Int16, Int32, IntervalDS, NVarchar2, Varchar2 }

    /// <summary>
    /// Keeps the login and the state; each execution takes its own pooled Npgsql connection, so
    /// several tasks can use one OracleConnection at once.
    /// </summary>
    public class OracleConnection : IDisposable
    {
        private readonly string _pgConnStr;

        public ConnectionState State { get; private set; } = ConnectionState.Closed;

        public OracleConnection() { }

        public OracleConnection(string connStr)
        {
            DbConnectionStringBuilder ora = new DbConnectionStringBuilder { ConnectionString = connStr };
            NpgsqlConnectionStringBuilder pg = new NpgsqlConnectionStringBuilder(
                Environment.GetEnvironmentVariable("SETDOM_PG") ?? "Host=localhost;Database=setdom");
            pg.Username = ora.TryGetValue("User Id", out object id) ? Convert.ToString(id) : null;
            pg.Password = ora.TryGetValue("Password", out object heslo) ? Convert.ToString(heslo) : null;
            _pgConnStr = pg.ConnectionString;
        }

        public void Open()
        {
            using (Pripojit()) { }
            State = ConnectionState.Open;
        }

        public void Close()
        {
            State = ConnectionState.Closed;
        }

        public void Dispose()
        {
            Close();
        }

        internal NpgsqlConnection Pripojit()
        {
            NpgsqlConnection c = new NpgsqlConnection(_pgConnStr);
            c.Open();
            return c;
        }
    }

    public class OracleCommand : IDisposable
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleConnection Connection { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public OracleCommand() { }
        public OracleCommand(string commandText) { CommandText = commandText; }
        public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }

        public int ExecuteNonQuery()
        {
            return Spustit(cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>Null when there is no row.</summary>
        public object ExecuteScalar()
        {
            return Spustit(cmd => cmd.ExecuteScalar());
        }

        public void Dispose() { }

        internal T Spustit<T>(Func<NpgsqlCommand, T> akce)
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Connection must be open for this operation");
            using (NpgsqlConnection c = Connection.Pripojit())
            using (NpgsqlCommand cmd = new NpgsqlCommand(PrikazProPostgres(), c))
            {
                foreach (OracleParameter p in Parameters)
                    cmd.Parameters.Add(p.ProNpgsql());
                return akce(cmd);
            }
        }

        // Placeholders are bound by position, in the order the parameters were added; a stored
        // procedure SETDOM.Name is the function setdom.name.
        private string PrikazProPostgres()
        {
            if (CommandType == CommandType.StoredProcedure)
                return $"SELECT {CommandText.ToLowerInvariant()}({string.Join(", ", Enumerable.Range(1, Parameters.Count).Select(i => "$" + i))})";
            int poradi = 0;
            return Regex.Replace(CommandText, @"(?<![:\w]):\w+", m => "$" + (++poradi));
        }
    }

    public class OracleParameter
    {
        private readonly OracleDbType? _typ;

        public string ParameterName { get; set; }
        public string SourceColumn { get; set; }
        public object Value { get; set; }

        public OracleParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public OracleParameter(string name, OracleDbType type, int size, string sourceColumn)
        {
            ParameterName = name;
            _typ = type;
            SourceColumn = sourceColumn;
        }

        internal NpgsqlParameter ProNpgsql()
        {
            object v = Value ?? DBNull.Value;
            if (_typ == null)
                return new NpgsqlParameter { Value = v };
            NpgsqlDbType typ;
            Func<object, object> prevod;
            switch (_typ.Value)
            {
                case OracleDbType.Byte:
                case OracleDbType.Int16: typ = NpgsqlDbType.Smallint; prevod = x => Convert.ToInt16(x); break;
                case OracleDbType.Int32: typ = NpgsqlDbType.Integer; prevod = x => Convert.ToInt32(x); break;
                case OracleDbType.Double: typ = NpgsqlDbType.Double; prevod = x => Convert.ToDouble(x); break;
                case OracleDbType.Decimal: typ = NpgsqlDbType.Numeric; prevod = x => Convert.ToDecimal(x); break;
                case OracleDbType.Date: typ = NpgsqlDbType.Timestamp; prevod = x => Convert.ToDateTime(x); break;
                case OracleDbType.IntervalDS: typ = NpgsqlDbType.Interval; prevod = x => (TimeSpan)x; break;
                default: typ = NpgsqlDbType.Text; prevod = x => Convert.ToString(x, CultureInfo.InvariantCulture); break;
            }
            return new NpgsqlParameter { NpgsqlDbType = typ, Value = v == DBNull.Value ? v : prevod(v) };
        }
    }

    public class OracleParameterCollection : IEnumerable<OracleParameter>
    {
        private readonly List<OracleParameter> _seznam = new List<OracleParameter>();

        public int Count { get { return _seznam.Count; } }

        public OracleParameter this[int index] { get { return _seznam[index]; } }

        public OracleParameter this[string name]
        {
            get { return _seznam.First(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public OracleParameter Add(OracleParameter parameter)
        {
            _seznam.Add(parameter);
            return parameter;
        }

        public OracleParameter Add(string name, OracleDbType type)
        {
            return Add(new OracleParameter(name, type, 0, ""));
        }

        public void Clear()
        {
            _seznam.Clear();
        }

        public IEnumerator<OracleParameter> GetEnumerator() { return _seznam.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand _select;

        public OracleCommand InsertCommand { get; set; }

        public OracleDataAdapter() { }

        public OracleDataAdapter(string select, OracleConnection connection)
        {
            _select = new OracleCommand(select, connection);
        }

        public int Fill(DataTable dt)
        {
            return SOtevrenym(_select.Connection, () => _select.Spustit(cmd => new NpgsqlDataAdapter(cmd).Fill(dt)));
        }

        /// <summary>
        /// Inserts every Added row through InsertCommand, each parameter taking its value from its
        /// source column, and accepts the row; other rows are left alone.
        /// </summary>
        public int Update(DataTable dt)
        {
            return SOtevrenym(InsertCommand.Connection, () =>
            {
                int pocet = 0;
                foreach (DataRow r in dt.Select(null, null, DataViewRowState.Added))
                {
                    foreach (OracleParameter p in InsertCommand.Parameters.Where(p => !string.IsNullOrEmpty(p.SourceColumn)))
                        p.Value = r[p.SourceColumn];
                    InsertCommand.ExecuteNonQuery();
                    r.AcceptChanges();
                    pocet++;
                }
                return pocet;
            });
        }

        public void Dispose() { }

        // Like ODP.NET, a closed connection is opened for the call and closed again after it.
        private static int SOtevrenym(OracleConnection conn, Func<int> akce)
        {
            bool otevrit = conn.State == ConnectionState.Closed;
            if (otevrit) conn.Open();
            try { return akce(); }
            finally { if (otevrit) conn.Close(); }
        }
    }
}
