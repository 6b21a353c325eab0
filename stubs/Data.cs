// Stand-in for the host platform's data-access layer (context, SQL parameters, DBUtils,
// transaction scope). It hands every statement to the PostgreSQL data center through Npgsql,
// translating the host's portable SQL where PostgreSQL reads it differently.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using Npgsql;
using NpgsqlTypes;
using Kingdee.BOS.App.Data;

namespace Kingdee.BOS
{
    public enum DatabaseType { MS_SQL_Server = 1, Oracle = 2, DM = 5, KingbaseES = 7, Kingbase = KingbaseES }

    public enum ClientType { Silverlight = 1, Html = 2, Windows = 4, Mobile = 8 }

    public class ClientInfo { public string BrowserType { get; set; } }

    public class KDTimeZone { public TimeSpan UtcOffset { get; set; } }

    /// <summary>A data center's context as the management center hands it out.</summary>
    public class Context
    {
        public string DBId { get; set; }
        public string DataCenterName { get; set; }
        public string TenantId { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string UserToken { get; set; }
        public string SessionId { get; set; }
        public string KDPassportId { get; set; }
        public string Gsid { get; set; }
        public string GDCID { get; set; }
        public DatabaseType DatabaseType { get; set; } = DatabaseType.KingbaseES;
        public ClientType ClientType { get; set; } = ClientType.Html;
        public ClientInfo ClientInfo { get; set; } = new ClientInfo();
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public KDTimeZone CurrentUserTimeZone { get; set; } = new KDTimeZone { UtcOffset = TimeSpan.FromHours(8) };
        [Newtonsoft.Json.JsonIgnore]
        public string ConnectionString { get; set; }
        public string GetAreaCacheKey() { return DBId; }
    }

    public class KDException : Exception
    {
        public string Code { get; }
        public KDException(string code, string message) : base(message) { Code = code; }
        public KDException(string code, string message, Exception inner) : base(message, inner) { Code = code; }
    }

    public class KDExceptionUploadDirNotSet : KDException
    {
        public KDExceptionUploadDirNotSet(string code, string message) : base(code, message) { }
    }
}

namespace Kingdee.BOS.App.Data
{
    public enum KDDbType { AnsiString, String, Int32, Int64, DateTime, Binary, Boolean, Decimal, udt_varchartable, udt_inttable }

    public class SqlParam
    {
        public string Name { get; }
        public KDDbType DbType { get; }
        public object Value { get; }
        public SqlParam(string name, KDDbType dbType, object value) { Name = name; DbType = dbType; Value = value; }
    }

    public class SqlObject
    {
        public string Sql { get; }
        public List<SqlParam> Param { get; }
        public SqlObject(string sql, List<SqlParam> param) { Sql = sql; Param = param; }
    }

    /// <summary>
    /// Required joins the open scope's connection and transaction, RequiresNew opens its own;
    /// Complete then Dispose commits, any other end rolls back.
    /// </summary>
    public class KDTransactionScope : IDisposable
    {
        [ThreadStatic] private static List<KDTransactionScope> _open;
        private readonly KDTransactionScope _owner;
        private readonly Dictionary<string, Tuple<NpgsqlConnection, NpgsqlTransaction>> _connections;
        private bool _completed, _doomed, _disposed;

        private static List<KDTransactionScope> Open => _open ?? (_open = new List<KDTransactionScope>());

        public KDTransactionScope(TransactionScopeOption option)
        {
            var outer = Open.LastOrDefault();
            _owner = option == TransactionScopeOption.Required && outer != null ? outer._owner ?? outer : null;
            if (_owner == null) _connections = new Dictionary<string, Tuple<NpgsqlConnection, NpgsqlTransaction>>();
            Open.Add(this);
        }

        internal static Tuple<NpgsqlConnection, NpgsqlTransaction> Current(string connectionString)
        {
            var scope = Open.LastOrDefault();
            if (scope == null) return null;
            var root = scope._owner ?? scope;
            if (!root._connections.TryGetValue(connectionString, out var pair))
            {
                var conn = new NpgsqlConnection(connectionString);
                conn.Open();
                pair = Tuple.Create(conn, conn.BeginTransaction());
                root._connections[connectionString] = pair;
            }
            return pair;
        }

        public void Complete() { _completed = true; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Open.Remove(this);
            if (_owner != null)
            {
                if (!_completed) _owner._doomed = true;
                return;
            }
            foreach (var pair in _connections.Values)
            {
                if (_completed && !_doomed) pair.Item2.Commit(); else pair.Item2.Rollback();
                pair.Item1.Dispose();
            }
        }
    }

    public static class DBUtils
    {
        public static IDataReader ExecuteReader(Context ctx, string sql) => ExecuteReader(ctx, sql, (IEnumerable<SqlParam>)null);
        /// <summary>
        /// The CommandType overloads drop the type and always run the text as plain SQL, unlike the
        /// platform's DBUtils, which runs it with the command type given.
        /// </summary>
        public static IDataReader ExecuteReader(Context ctx, string sql, CommandType type) => ExecuteReader(ctx, sql, (IEnumerable<SqlParam>)null);
        public static IDataReader ExecuteReader(Context ctx, string sql, SqlParam param) => ExecuteReader(ctx, sql, new[] { param });
        public static IDataReader ExecuteReader(Context ctx, string sql, SqlParam param, CommandType type) => ExecuteReader(ctx, sql, new[] { param });

        public static IDataReader ExecuteReader(Context ctx, string sql, IEnumerable<SqlParam> ps)
        {
            var scoped = KDTransactionScope.Current(ctx.ConnectionString);
            var conn = scoped?.Item1 ?? new NpgsqlConnection(ctx.ConnectionString);
            if (scoped == null) conn.Open();
            var cmd = SqlTranslator.CreateCommand(conn, scoped?.Item2, sql, ps);
            return cmd.ExecuteReader(scoped == null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
        }

        public static int Execute(Context ctx, string sql) => Execute(ctx, sql, (IEnumerable<SqlParam>)null);
        public static int Execute(Context ctx, string sql, SqlParam param) => Execute(ctx, sql, new[] { param });

        public static int Execute(Context ctx, string sql, IEnumerable<SqlParam> ps)
        {
            if (string.IsNullOrWhiteSpace(sql)) return 0;
            return Run(ctx, (conn, tran) => SqlTranslator.CreateCommand(conn, tran, sql, ps).ExecuteNonQuery());
        }

        public static T ExecuteScalar<T>(Context ctx, string sql, T defaultValue, params SqlParam[] ps)
        {
            var value = Run(ctx, (conn, tran) => SqlTranslator.CreateCommand(conn, tran, sql, ps).ExecuteScalar());
            if (value == null || value == DBNull.Value) return defaultValue;
            return (T)Convert.ChangeType(value is string s ? s.Trim() : value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static int ExecuteBatch(Context ctx, List<SqlObject> sqlObjects)
        {
            using (var scope = new KDTransactionScope(TransactionScopeOption.Required))
            {
                int count = sqlObjects.Sum(o => Execute(ctx, o.Sql, o.Param));
                scope.Complete();
                return count;
            }
        }

        public static int ExecuteBatch(Context ctx, List<string> sqls, int batchSize)
        {
            return ExecuteBatch(ctx, sqls.Select(s => new SqlObject(s, null)).ToList());
        }

        private static T Run<T>(Context ctx, Func<NpgsqlConnection, NpgsqlTransaction, T> action)
        {
            var scoped = KDTransactionScope.Current(ctx.ConnectionString);
            if (scoped != null) return action(scoped.Item1, scoped.Item2);
            using (var conn = new NpgsqlConnection(ctx.ConnectionString))
            {
                conn.Open();
                return action(conn, null);
            }
        }
    }

    /// <summary>Rewrites the host's portable SQL for PostgreSQL and binds the parameters.</summary>
    internal static class SqlTranslator
    {
        internal static NpgsqlCommand CreateCommand(NpgsqlConnection conn, NpgsqlTransaction tran, string sql, IEnumerable<SqlParam> ps)
        {
            var cmd = new NpgsqlCommand(Translate(sql), conn, tran);
            foreach (var p in ps ?? Enumerable.Empty<SqlParam>())
            {
                var np = new NpgsqlParameter(p.Name.TrimStart('@', ':').ToLowerInvariant(), NpgsqlDbType.Unknown);
                SetValue(np, p);
                cmd.Parameters.Add(np);
            }
            return cmd;
        }

        private static void SetValue(NpgsqlParameter np, SqlParam p)
        {
            object v = p.Value;
            if (v == null || v == DBNull.Value) { np.Value = DBNull.Value; return; }
            switch (p.DbType)
            {
                case KDDbType.Int32: np.NpgsqlDbType = NpgsqlDbType.Integer; np.Value = Convert.ToInt32(v, CultureInfo.InvariantCulture); break;
                case KDDbType.Int64: np.NpgsqlDbType = NpgsqlDbType.Bigint; np.Value = Convert.ToInt64(v, CultureInfo.InvariantCulture); break;
                case KDDbType.DateTime: np.NpgsqlDbType = NpgsqlDbType.Timestamp; np.Value = Convert.ToDateTime(v); break;
                case KDDbType.Binary: np.NpgsqlDbType = NpgsqlDbType.Bytea; np.Value = v; break;
                case KDDbType.Boolean: np.NpgsqlDbType = NpgsqlDbType.Boolean; np.Value = Convert.ToBoolean(v); break;
                case KDDbType.Decimal: np.NpgsqlDbType = NpgsqlDbType.Numeric; np.Value = Convert.ToDecimal(v); break;
                case KDDbType.udt_inttable:
                    np.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Bigint;
                    np.Value = ((IEnumerable)v).Cast<object>().Select(x => Convert.ToInt64(x, CultureInfo.InvariantCulture)).ToArray();
                    break;
                case KDDbType.udt_varchartable:
                    np.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text;
                    np.Value = ((IEnumerable)v).Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray();
                    break;
                default: np.Value = Convert.ToString(v, CultureInfo.InvariantCulture); break;
            }
        }

        internal static string Translate(string sql)
        {
            if (sql.StartsWith("/*dialect*/")) sql = sql.Substring("/*dialect*/".Length);
            var parts = SplitLiterals(sql);
            var code = new StringBuilder();
            foreach (var part in parts) code.Append(part.Item2 ? "\u0001" : part.Item1);
            string s = code.ToString();
            s = Regex.Replace(s, @"(?<![:\w]):(\w+)", "@$1");
            s = Regex.Replace(s, @"@(\w+)", m => "@" + m.Groups[1].Value.ToLowerInvariant());
            s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "NOW()", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bNEWID\s*\(\s*\)", "gen_random_uuid()", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"^(\s*DELETE)\s+(?!FROM\b)", "$1 FROM ", RegexOptions.IgnoreCase);
            s = ReplaceCalls(s, "CONVERT", args => args.Count == 2 ? $"CAST({args[1]} AS {(args[0].Trim().Equals("DATETIME", StringComparison.OrdinalIgnoreCase) ? "TIMESTAMP" : args[0].Trim())})" : null);
            s = ReplaceCalls(s, "TO_CHAR", args => args.Count == 1 ? $"CAST({args[0]} AS VARCHAR)" : null);
            var top = Regex.Match(s, @"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                s = s.Remove(top.Index, top.Length).Insert(top.Index, "SELECT ").TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            }
            if (Regex.IsMatch(s, @"^\s*MERGE\b", RegexOptions.IgnoreCase))
            {
                var target = Regex.Match(s, @"^\s*MERGE\s+INTO\s+\w+\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
                int set = s.IndexOf("UPDATE SET", StringComparison.OrdinalIgnoreCase);
                if (set >= 0 && target.Length > 0)
                {
                    var assignments = Regex.Replace(s.Substring(set + 10), @"(^|,)\s*" + target + @"\.(\w+)\s*=", "$1 $2 =", RegexOptions.IgnoreCase);
                    s = s.Substring(0, set + 10) + assignments;
                }
            }
            var result = new StringBuilder();
            int literal = 0;
            var literals = parts.Where(p => p.Item2).Select(p => p.Item1).ToList();
            foreach (char c in s) { if (c == '\u0001') result.Append(literals[literal++]); else result.Append(c); }
            return result.ToString();
        }

        private static List<Tuple<string, bool>> SplitLiterals(string sql)
        {
            var parts = new List<Tuple<string, bool>>();
            int i = 0;
            while (i < sql.Length)
            {
                int q = sql.IndexOf('\'', i);
                if (q < 0) { parts.Add(Tuple.Create(sql.Substring(i), false)); break; }
                parts.Add(Tuple.Create(sql.Substring(i, q - i), false));
                int end = q + 1;
                while (end < sql.Length && !(sql[end] == '\'' && (end + 1 >= sql.Length || sql[end + 1] != '\''))) end += sql[end] == '\'' ? 2 : 1;
                parts.Add(Tuple.Create(sql.Substring(q, Math.Min(end + 1, sql.Length) - q), true));
                i = end + 1;
            }
            return parts;
        }

        private static string ReplaceCalls(string s, string name, Func<List<string>, string> rewrite)
        {
            var rx = new Regex(@"\b" + name + @"\s*\(", RegexOptions.IgnoreCase);
            int from = 0;
            Match m;
            while ((m = rx.Match(s, from)).Success)
            {
                int depth = 1, i = m.Index + m.Length, start = i;
                var args = new List<string>();
                for (; i < s.Length && depth > 0; i++)
                {
                    if (s[i] == '(') depth++;
                    else if (s[i] == ')') depth--;
                    if ((s[i] == ',' && depth == 1) || depth == 0) { args.Add(s.Substring(start, i - start)); start = i + 1; }
                }
                var replacement = rewrite(args);
                if (replacement == null) { from = m.Index + m.Length; continue; }
                s = s.Substring(0, m.Index) + replacement + s.Substring(i);
                from = m.Index;
            }
            return s;
        }
    }

    public static class DBReaderUtils
    {
        public static int GetInt(IDataReader reader, string name) => reader[name] == DBNull.Value ? 0 : Convert.ToInt32(reader[name]);
    }

    public static class DataReaderExtensions
    {
        public static T GetValue<T>(this IDataReader reader, string name)
        {
            var v = reader[name];
            return v == null || v == DBNull.Value ? default(T) : (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class DbQueryUtils
    {
        public static bool IsSqlServerDb(Context ctx) => ctx.DatabaseType == DatabaseType.MS_SQL_Server;
    }
}

namespace Kingdee.BOS.SQL
{
    public static class TransUtil
    {
        /// <summary>Every statement is translated when it runs, so this leaves it as written.</summary>
        public static string Translate(string sql, int databaseType) => sql;
    }
}
