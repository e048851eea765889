// Part of the SQL Server stand-in: runs T-SQL on PostgreSQL. It translates only what the project's
// SQL and schema use: [name], N'...', ISNULL, `default` arguments of a function call, sys.tables, the
// DECLARE/SET/IF batch of GetNonUploadData, the column types of CREATE TABLE and inline table functions.
// Text columns become citext, so strings compare case-insensitively (LIKE too) as on SQL Server, and
// column names come back as the schema or the query writes them.
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public enum ColumnKind { Text, Int, Bit, Float, DateTime, Decimal }

public sealed record Column(string Name, ColumnKind Kind, int Size, int Scale);

public sealed record ResultSet(List<Column> Columns, List<object[]> Rows);

public sealed class Executor : IDisposable
{
    /// <summary>The spelling of each name the schema writes, by its lower-case form.</summary>
    private static readonly ConcurrentDictionary<string, string> SchemaNames = new();
    private readonly NpgsqlConnection conn;
    private NpgsqlTransaction transaction;

    public Executor(string connectionString)
    {
        conn = new NpgsqlConnection(connectionString);
        conn.Open();
    }

    public void Dispose() => conn.Dispose();

    public void Begin() => transaction ??= conn.BeginTransaction();

    public void Commit()
    {
        var t = transaction;
        transaction = null;
        t?.Commit();
    }

    public void Rollback()
    {
        var t = transaction;
        transaction = null;
        t?.Rollback();
    }

    public void RunNative(string sql)
    {
        new NpgsqlCommand(sql, conn, transaction).ExecuteNonQuery();
        conn.ReloadTypes();
    }

    /// <summary>Runs a script whose batches are separated by GO lines.</summary>
    public void RunScript(string script)
    {
        foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            if (batch.Trim().Length > 0)
                RunScript(batch, new());
    }

    /// <summary>Runs one T-SQL batch with its parameters: the result sets and the rows affected (-1 for none).</summary>
    public (List<ResultSet>, long) RunScript(string sql, List<(string name, object value, NpgsqlDbType? type)> values)
    {
        var names = new Dictionary<string, string>();
        var parameters = values.Select(v => Parameter(v.name, v.value, v.type)).ToList();
        string rest = sql;
        while (true)
        {
            rest = Regex.Replace(rest, @"^(\s|;|--[^\n]*)*", "");
            // Only the first variable is read and its declared type is dropped, so the value keeps
            // the type it was computed with; SQL Server allows several variables per DECLARE and
            // converts assigned values to the declared type.
            var m = Regex.Match(rest, @"^DECLARE\s+@(\w+)\s+\w+(\s*\([^)]*\))?(\s*=\s*(?<v>[^;\r\n]+))?", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                SetVariable(parameters, m.Groups[1].Value, m.Groups["v"].Success ? Scalar(m.Groups["v"].Value, names, parameters) : DBNull.Value);
                rest = rest[m.Length..];
                continue;
            }
            m = Regex.Match(rest, @"^SET\s+@(\w+)\s*=\s*", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int end = rest[m.Length] == '(' ? GroupEnd(rest, m.Length) : IndexOfAny(rest, m.Length, ";\r\n");
                SetVariable(parameters, m.Groups[1].Value, Scalar(rest[m.Length..end], names, parameters));
                rest = rest[end..];
                continue;
            }
            m = Regex.Match(rest, @"^IF\s*(?=\()", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                int end = GroupEnd(rest, m.Length);
                bool holds = Convert.ToInt32(Scalar("CASE WHEN " + rest[m.Length..end] + " THEN 1 ELSE 0 END", names, parameters)) == 1;
                rest = rest[end..].TrimStart();
                // A false condition skips only the text up to the next semicolon, with no handling
                // of BEGIN…END or ELSE; in T-SQL, IF governs the next statement or block,
                // semicolon or not.
                if (!holds)
                    rest = rest[IndexOfAny(rest, 0, ";")..];
                continue;
            }
            break;
        }
        if (rest.Trim().Length == 0)
            return (new List<ResultSet>(), -1);
        if (Regex.IsMatch(rest, @"^CREATE\s+FUNCTION\b", RegexOptions.IgnoreCase))
            return Execute(CreateFunction(rest), parameters, names);
        bool ddl = Regex.IsMatch(rest, @"^(CREATE|ALTER)\b", RegexOptions.IgnoreCase);
        string translated = Translate(rest, ddl ? null : names, ddl);
        return Execute(translated, parameters, names);
    }

    private static NpgsqlParameter Parameter(string name, object value, NpgsqlDbType? type)
    {
        // Strings and NULLs go untyped, so PostgreSQL takes the type of the column they meet (citext).
        return new NpgsqlParameter(name, type ?? NpgsqlDbType.Unknown) { Value = value ?? DBNull.Value };
    }

    private static void SetVariable(List<NpgsqlParameter> parameters, string name, object value)
    {
        parameters.RemoveAll(p => p.ParameterName.Equals(name, StringComparison.OrdinalIgnoreCase));
        parameters.Add(value is string or DBNull ? Parameter(name, value, null) : new NpgsqlParameter(name, value));
    }

    private object Scalar(string expression, Dictionary<string, string> names, List<NpgsqlParameter> parameters)
    {
        using var cmd = new NpgsqlCommand("SELECT " + Translate(expression, names, false), conn, transaction);
        cmd.Parameters.AddRange(parameters.Select(p => p.Clone()).ToArray());
        return cmd.ExecuteScalar() ?? DBNull.Value;
    }

    private (List<ResultSet>, long) Execute(string sql, List<NpgsqlParameter> parameters, Dictionary<string, string> names)
    {
        using var cmd = new NpgsqlCommand(sql, conn, transaction);
        foreach (var p in parameters)
            if (Regex.IsMatch(sql, "@" + Regex.Escape(p.ParameterName) + @"\b", RegexOptions.IgnoreCase))
                cmd.Parameters.Add(p.Clone());
        var sets = new List<ResultSet>();
        using var reader = cmd.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            var schema = reader.GetColumnSchema();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var columns = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                name = names.GetValueOrDefault(name.ToLowerInvariant()) ?? SchemaNames.GetValueOrDefault(name.ToLowerInvariant()) ?? name;
                Type t = reader.GetFieldType(i);
                // PostgreSQL's COUNT gives bigint, which goes out as an 8-byte integer, where SQL
                // Server's COUNT gives int.
                columns.Add(t == typeof(int) ? new Column(name, ColumnKind.Int, 4, 0)
                    : t == typeof(long) ? new Column(name, ColumnKind.Int, 8, 0)
                    : t == typeof(short) ? new Column(name, ColumnKind.Int, 2, 0)
                    : t == typeof(bool) ? new Column(name, ColumnKind.Bit, 1, 0)
                    : t == typeof(double) || t == typeof(float) ? new Column(name, ColumnKind.Float, 8, 0)
                    : t == typeof(DateTime) ? new Column(name, ColumnKind.DateTime, 8, 0)
                    : t == typeof(decimal) ? new Column(name, ColumnKind.Decimal, 17, schema[i].NumericScale
                        ?? rows.Select(r => r[i] is decimal d ? (int)((decimal.GetBits(d)[3] >> 16) & 0xFF) : 0).DefaultIfEmpty(0).Max())
                    : new Column(name, ColumnKind.Text, 0, 0));
            }
            sets.Add(new ResultSet(columns, rows));
        } while (reader.NextResult());
        return (sets, reader.RecordsAffected);
    }

    private static int GroupEnd(string text, int open)
    {
        int depth = 0;
        for (int i = open; i < text.Length; i++)
        {
            if (text[i] == '\'')
                i = text.IndexOf('\'', i + 1) is var q && q < 0 ? text.Length - 1 : q;
            else if (text[i] == '(')
                depth++;
            else if (text[i] == ')' && --depth == 0)
                return i + 1;
        }
        throw new FormatException("Unbalanced parentheses in: " + text);
    }

    private static int IndexOfAny(string text, int start, string chars)
    {
        int i = text.IndexOfAny(chars.ToCharArray(), start);
        return i < 0 ? text.Length : i;
    }

    /// <summary>An inline table function (RETURNS TABLE AS RETURN (SELECT * FROM table ...)) as a PostgreSQL SQL function.</summary>
    private static string CreateFunction(string sql)
    {
        var m = Regex.Match(sql, @"^CREATE\s+FUNCTION\s+(?:dbo\.)?(?<name>\w+)\s*\((?<args>.*?)\)\s*RETURNS\s+TABLE\s+AS\s+RETURN\s*(?<body>\(.*\))\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success)
            throw new NotSupportedException("Only inline table functions are supported");
        string name = m.Groups["name"].Value;
        SchemaNames[name.ToLowerInvariant()] = name;
        var args = Regex.Matches(m.Groups["args"].Value, @"@(?<p>\w+)\s+(?<t>\w+(\s*\([^)]*\))?)(\s*=\s*(?<d>[^,]+))?")
            .Select(a => a.Groups["p"].Value + " " + Translate(a.Groups["t"].Value, null, true)
                + (a.Groups["d"].Success ? " DEFAULT " + Translate(a.Groups["d"].Value, null, false) : ""));
        string body = m.Groups["body"].Value.Trim();
        body = body[1..^1];
        // The result is the row type of the first FROM table, so the body must select that table's
        // whole row; a SQL Server inline table function may return any select list.
        string table = Regex.Match(body, @"\bFROM\s+(?:dbo\.)?(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        return $"CREATE FUNCTION {name}({string.Join(", ", args)}) RETURNS SETOF {table} LANGUAGE sql STABLE AS $fn$ {Translate(body, null, false, name)} $fn$";
    }

    /// <summary>
    /// Text types lose their length, so nothing is refused as too long as on SQL Server; datetime
    /// keeps microseconds rather than steps of 1/300 second; tinyint takes negatives and values
    /// over 255.
    /// </summary>
    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nvarchar"] = "citext", ["varchar"] = "citext", ["nchar"] = "citext", ["char"] = "citext", ["ntext"] = "citext", ["text"] = "citext",
        ["datetime"] = "timestamp", ["datetime2"] = "timestamp", ["smalldatetime"] = "timestamp", ["bit"] = "boolean", ["tinyint"] = "smallint",
    };

    /// <summary>
    /// Translates T-SQL text to PostgreSQL. The names it meets are recorded in <paramref name="names"/>
    /// (the query's own) or, when that is null, as the schema's.
    /// </summary>
    public static string Translate(string sql, Dictionary<string, string> names, bool ddl, string function = null)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < sql.Length;)
        {
            char c = sql[i];
            if (c == '\'' || c == '"')
            {
                int end = i + 1;
                while (end < sql.Length && !(sql[end] == c && (end + 1 >= sql.Length || sql[end + 1] != c)))
                    end += sql[end] == c ? 2 : 1;
                sb.Append(sql, i, Math.Min(end + 1, sql.Length) - i);
                i = end + 1;
            }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                int end = IndexOfAny(sql, i, "\n");
                sb.Append(sql, i, end - i);
                i = end;
            }
            else if (c == '@' && function != null && i + 1 < sql.Length && char.IsLetter(sql[i + 1]))
            {
                sb.Append(function).Append('.');
                i++;
            }
            else if (c == '@' || char.IsDigit(c))
            {
                int end = i + 1;
                while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_' || sql[end] == '@'))
                    end++;
                sb.Append(sql, i, end - i);
                i = end;
            }
            else if (c == '[' || char.IsLetter(c) || c == '_')
            {
                int end = i + 1;
                string word;
                if (c == '[')
                {
                    end = sql.IndexOf(']', i);
                    word = sql[(i + 1)..end];
                    end++;
                }
                else
                {
                    while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_'))
                        end++;
                    word = sql[i..end];
                }
                i = end;
                if ((word == "N" || word == "n") && i < sql.Length && sql[i] == '\'')
                    continue;
                string lower = word.ToLowerInvariant();
                if (names != null)
                    names.TryAdd(lower, word);
                else
                    SchemaNames[lower] = word;
                // ISNULL becomes coalesce, typed from all arguments rather than from the first as
                // in SQL Server; GETDATE becomes localtimestamp, fixed at the PostgreSQL
                // transaction's start rather than read per statement; the word default becomes
                // NULL, not the declared default SQL Server supplies.
                if (lower == "isnull")
                    sb.Append("coalesce");
                else if (lower == "getdate")
                    sb.Append("localtimestamp");
                else if (lower == "default" && !ddl)
                    sb.Append("NULL");
                else if (lower == "dbo" && i < sql.Length && sql[i] == '.')
                    i++;
                else if (ddl && Types.TryGetValue(word, out var type))
                {
                    sb.Append(type);
                    var size = Regex.Match(sql[i..], @"^\s*\(\s*(\d+|max)\s*\)", RegexOptions.IgnoreCase);
                    if (type == "citext" && size.Success)
                        i += size.Length;
                }
                else
                    sb.Append(word.Contains(' ') ? "\"" + lower + "\"" : word);
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }
}
