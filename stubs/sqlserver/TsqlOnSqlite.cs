// STAND-IN for the old system's SQL Server: runs the T-SQL the Selmetix reader sends against the
// stand-in's own SQLite database (see Program.cs). It rewrites the few T-SQL forms those statements
// use into SQLite's dialect, serves sys.tables/sys.columns/sys.types/sys.partitions from SQLite's own
// catalogue, and types each result column the way SQL Server would (CAST, CONVERT, ISNULL, COUNT,
// SUM, declared column types), so the rows come back as bigint, int, bit, datetime, decimal or nvarchar.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Talroria.Stubs.SqlServer;

public sealed class TsqlOnSqlite : IDisposable
{
    private readonly SqliteConnection _c;
    private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    public TsqlOnSqlite(string path)
    {
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite }.ToString());
        _c.Open();
    }

    public void Dispose() => _c.Dispose();

    public (List<(string Name, SqlType Type)> Columns, List<object?[]> Rows) Query(string tsql, IReadOnlyDictionary<string, (object? Value, string Type)> pars)
    {
        if (Regex.IsMatch(tsql, @"\bsys\.|\bOBJECT_ID\s*\(", I)) Catalog();
        using var cmd = _c.CreateCommand();
        cmd.CommandText = Translate(tsql);
        foreach (var (name, (value, _)) in pars) cmd.Parameters.AddWithValue(name.StartsWith('@') ? name : "@" + name, value ?? DBNull.Value);
        using var rd = cmd.ExecuteReader();
        var cols = Shape(tsql, pars, rd);
        var rows = new List<object?[]>();
        while (rd.Read())
        {
            var row = new object?[rd.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = rd.IsDBNull(i) ? null : rd.GetValue(i);
            rows.Add(row);
        }
        return (cols, rows);
    }

    // ---- the catalogue views ----

    private static readonly Dictionary<string, int> TypeIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bigint"] = 127, ["int"] = 56, ["smallint"] = 52, ["tinyint"] = 48, ["bit"] = 104, ["datetime"] = 61, ["date"] = 40, ["datetime2"] = 42,
        ["decimal"] = 106, ["numeric"] = 108, ["money"] = 60, ["float"] = 62, ["real"] = 59, ["nvarchar"] = 231, ["varchar"] = 167,
        ["nchar"] = 239, ["char"] = 175, ["ntext"] = 99, ["text"] = 35,
    };

    private void Exec(string sql, params (string, object)[] ps)
    {
        using var cmd = _c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    private List<string> UserTables()
    {
        var names = new List<string>();
        using var cmd = _c.CreateCommand();
        cmd.CommandText = "SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) names.Add(rd.GetString(0));
        return names;
    }

    private List<(string Name, string Type, bool NotNull)> TableColumns(string schema, string table)
    {
        var cols = new List<(string, string, bool)>();
        using var cmd = _c.CreateCommand();
        cmd.CommandText = $"PRAGMA {schema}.table_info(\"{table.Replace("\"", "\"\"")}\")";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) cols.Add((rd.GetString(1), rd.GetString(2), rd.GetInt64(3) != 0));
        return cols;
    }

    /// <summary>sys.tables, sys.columns, sys.types and sys.partitions as temporary tables, filled from SQLite's catalogue.</summary>
    private void Catalog()
    {
        // These tables carry only a few of the columns that SQL Server's sys.tables, sys.columns,
        // sys.types and sys.partitions have.
        Exec("DROP TABLE IF EXISTS temp.sys_tables; DROP TABLE IF EXISTS temp.sys_columns; DROP TABLE IF EXISTS temp.sys_types; DROP TABLE IF EXISTS temp.sys_partitions; " +
             "CREATE TEMP TABLE sys_tables (object_id int, name nvarchar(128)); " +
             "CREATE TEMP TABLE sys_columns (object_id int, column_id int, name nvarchar(128), user_type_id int, is_nullable bit); " +
             "CREATE TEMP TABLE sys_types (user_type_id int, name nvarchar(128)); " +
             "CREATE TEMP TABLE sys_partitions (object_id int, index_id int, rows bigint)");
        foreach (var (name, id) in TypeIds) Exec("INSERT INTO sys_types VALUES (@i, @n)", ("@i", id), ("@n", name));
        var tables = UserTables();
        for (int t = 0; t < tables.Count; t++)
        {
            // Object ids are 1000 plus the table's place in name order, so they shift when a table
            // is added or dropped, while SQL Server keeps an object's object_id fixed.
            int objectId = 1000 + t;
            string q = "\"" + tables[t].Replace("\"", "\"\"") + "\"";
            Exec("INSERT INTO sys_tables VALUES (@o, @n)", ("@o", objectId), ("@n", tables[t]));
            // Each table gets one partition row with index_id 1, whereas SQL Server lists a row
            // per partition of each index and uses index_id 0 for a heap.
            Exec($"INSERT INTO sys_partitions SELECT @o, 1, COUNT(*) FROM main.{q}", ("@o", objectId));
            var cols = TableColumns("main", tables[t]);
            for (int c = 0; c < cols.Count; c++)
            {
                string baseType = cols[c].Type.Split('(')[0].Trim();
                Exec("INSERT INTO sys_columns VALUES (@o, @c, @n, @u, @b)", ("@o", objectId), ("@c", c + 1), ("@n", cols[c].Name),
                    ("@u", TypeIds.TryGetValue(baseType, out int u) ? u : 231), ("@b", cols[c].NotNull ? 0 : 1));
            }
        }
    }

    // ---- T-SQL to SQLite ----

    public static string Translate(string tsql)
    {
        string s = Regex.Replace(tsql, @"\[([^\]]*)\]", m => "\"" + m.Groups[1].Value + "\"");
        s = Regex.Replace(s, @"\bsys\.(tables|columns|types|partitions)\b", "sys_$1", I);
        s = Regex.Replace(s, @"\bOBJECT_ID\(\s*(@\w+)\s*\)", "(SELECT object_id FROM sys_tables WHERE name = $1)", I);
        s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", I);
        s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "datetime('now', 'localtime')", I);
        // Only DATEADD by day with a literal count is rewritten here, and other dateparts pass
        // through untranslated, though SQL Server accepts them all.
        s = Regex.Replace(s, @"\bDATEADD\s*\(\s*day\s*,\s*(-?\d+)\s*,\s*([^()]+?)\s*\)", m =>
            $"datetime({m.Groups[2].Value}, '{(m.Groups[1].Value.StartsWith('-') ? "" : "+")}{m.Groups[1].Value} days')", I);
        s = ConvertToCast(s);
        s = Regex.Replace(s, @"\bAS\s+(bigint|int|bit)\s*\)", "AS INTEGER)", I);
        // Decimal casts become SQLite REAL, so such values are floating-point here until the
        // writer rounds them to the scale, unlike SQL Server's exact decimal.
        s = Regex.Replace(s, @"\bAS\s+(decimal|numeric)\s*\(\s*\d+\s*,\s*\d+\s*\)\s*\)", "AS REAL)", I);
        s = Regex.Replace(s, @"\bAS\s+(datetime|date|n?varchar\s*\(\s*\d+\s*\))\s*\)", "AS TEXT)", I);
        // TOP is rewritten only when it opens the statement, so a TOP inside a subquery is left as
        // it is, unlike SQL Server, which honours it there too.
        var top = Regex.Match(s, @"^\s*SELECT\s+TOP\s+(\d+)\s+", I);
        if (top.Success) s = "SELECT " + s[top.Length..] + " LIMIT " + top.Groups[1].Value;
        return s;
    }

    /// <summary>CONVERT(type, x) becomes CAST(x AS type).</summary>
    private static string ConvertToCast(string s)
    {
        for (var m = Regex.Match(s, @"\bCONVERT\s*\(", I); m.Success; m = Regex.Match(s, @"\bCONVERT\s*\(", I))
        {
            int open = m.Index + m.Length - 1, close = Close(s, open);
            var args = SplitTop(s[(open + 1)..close], ',');
            s = s[..m.Index] + "CAST(" + string.Join(",", args.Skip(1)).Trim() + " AS " + args[0].Trim() + ")" + s[(close + 1)..];
        }
        return s;
    }

    // ---- result types ----

    private List<(string Name, SqlType Type)> Shape(string tsql, IReadOnlyDictionary<string, (object? Value, string Type)> pars, SqliteDataReader rd)
    {
        var columns = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
        var tables = UserTables().Select(t => ("main", t)).Concat(new[] { "sys_tables", "sys_columns", "sys_types", "sys_partitions" }.Select(t => ("temp", t)));
        foreach (var (schema, t) in tables)
            if (Regex.IsMatch(tsql, @"\b" + Regex.Escape(t.StartsWith("sys_") ? "sys." + t[4..] : t) + @"\b", I))
                foreach (var c in TableColumns(schema, t)) columns.TryAdd(c.Name, SqlType.Parse(c.Type));

        var ctx = new Typing(columns, pars);
        var lists = SelectLists(tsql);
        for (int pass = 0; pass < 2; pass++)
            foreach (var list in Enumerable.Reverse(lists))
                foreach (var item in list)
                    if (SplitAlias(item) is (var expr, { } alias)) ctx.Aliases[alias] = ctx.Infer(expr);

        var result = new List<(string, SqlType)>();
        var top = lists.Count > 0 ? lists[0] : new List<string>();
        if (top.Count != rd.FieldCount || top.Any(x => x.Trim().EndsWith('*')))
        {
            for (int i = 0; i < rd.FieldCount; i++) result.Add((rd.GetName(i), SqlType.Parse(rd.GetDataTypeName(i))));
            return result;
        }
        foreach (var item in top)
        {
            var (expr, alias) = SplitAlias(item);
            string name = alias ?? (Regex.IsMatch(expr.Trim(), @"^[\w.""]+$") ? Unquote(expr.Trim().Split('.')[^1]) : "");
            result.Add((name, ctx.Infer(expr)));
        }
        return result;
    }

    private sealed class Typing
    {
        private readonly Dictionary<string, SqlType> _columns;
        private readonly IReadOnlyDictionary<string, (object? Value, string Type)> _pars;
        public readonly Dictionary<string, SqlType> Aliases = new(StringComparer.OrdinalIgnoreCase);
        public Typing(Dictionary<string, SqlType> columns, IReadOnlyDictionary<string, (object? Value, string Type)> pars) { _columns = columns; _pars = pars; }

        public SqlType Infer(string e)
        {
            e = e.Trim();
            if (e.StartsWith('(') && Close(e, 0) == e.Length - 1)
            {
                string inner = e[1..^1].Trim();
                if (Regex.IsMatch(inner, @"^SELECT\b", I)) return SelectLists(inner) is { Count: > 0 } l && l[0].Count > 0 ? Infer(SplitAlias(l[0][0]).Expr) : SqlType.Int;
                return Infer(inner);
            }
            var parts = SplitOperators(e);
            if (parts.Count > 1)
            {
                var types = parts.Select(Infer).ToList();
                // Any decimal operand gives decimal(38, largest operand scale), while SQL Server
                // derives precision and scale per operator, for example adding the scales for
                // multiplication.
                if (types.Any(t => t.Kind == "decimal")) return SqlType.Decimal(38, types.Max(t => t.Scale));
                if (types.Any(t => t.Kind == "bigint")) return SqlType.BigInt;
                if (types.All(t => t.IsNumeric)) return SqlType.Int;
                return types[0];
            }
            var call = Regex.Match(e, @"^(\w+)\s*\(", I);
            if (call.Success && Close(e, call.Length - 1) == e.Length - 1)
            {
                var args = SplitTop(e[call.Length..^1], ',');
                string a0 = Regex.Replace(args[0], @"^\s*DISTINCT\s+", "", I);
                switch (call.Groups[1].Value.ToUpperInvariant())
                {
                    case "CAST":
                        var asAt = Regex.Matches(a0, @"\s+AS\s+", I).Last();
                        return SqlType.Parse(a0[(asAt.Index + asAt.Length)..]);
                    case "CONVERT": return SqlType.Parse(a0);
                    case "ISNULL": case "IFNULL": case "COALESCE": case "MIN": case "MAX": case "ABS": case "ROUND": return Infer(a0);
                    case "COUNT": return SqlType.Int;
                    case "COUNT_BIG": return SqlType.BigInt;
                    case "SUM":
                        var t = Infer(a0);
                        return t.Kind == "decimal" ? SqlType.Decimal(38, t.Scale) : t;
                    case "GETDATE": case "DATEADD": return SqlType.DateTime;
                    case "OBJECT_ID": return SqlType.Int;
                    default: return SqlType.NVarChar;
                }
            }
            if (e.StartsWith('\'') || e.StartsWith("N'", StringComparison.OrdinalIgnoreCase)) return SqlType.NVarChar;
            if (Regex.IsMatch(e, @"^-?\d+$")) return SqlType.Int;
            if (Regex.IsMatch(e, @"^-?\d*\.\d+$")) return SqlType.Decimal(Math.Max(1, e.Count(char.IsDigit)), e.Length - e.IndexOf('.') - 1);
            if (e.StartsWith('@')) return _pars.TryGetValue(e, out var p) ? SqlType.Parse(p.Type) : SqlType.NVarChar;
            string col = Unquote(e.Split('.')[^1]);
            return _columns.TryGetValue(col, out var ct) ? ct : Aliases.TryGetValue(col, out var at) ? at : SqlType.NVarChar;
        }
    }

    private static string Unquote(string s) => s.Trim().Trim('"', '[', ']');

    /// <summary>The index of the bracket closing the one at <paramref name="open"/> (quotes respected).</summary>
    private static int Close(string s, int open)
    {
        int depth = 0;
        bool quoted = false;
        for (int i = open; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '\'') quoted = !quoted;
            if (quoted) continue;
            if (ch == '(') depth++;
            else if (ch == ')' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>Splits on a separator outside brackets and quotes.</summary>
    private static List<string> SplitTop(string s, char sep)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '\'') quoted = !quoted;
            if (quoted) continue;
            if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (ch == sep && depth == 0) { parts.Add(s[start..i]); start = i + 1; }
        }
        parts.Add(s[start..]);
        return parts;
    }

    /// <summary>Operands of a top-level arithmetic expression (a leading sign is not an operator).</summary>
    private static List<string> SplitOperators(string s)
    {
        var parts = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '\'') quoted = !quoted;
            if (quoted) continue;
            if (ch == '(') depth++;
            else if (ch == ')') depth--;
            else if (depth == 0 && ch is '+' or '-' or '*' or '/' && s[start..i].Trim().Length > 0) { parts.Add(s[start..i]); start = i + 1; }
        }
        parts.Add(s[start..]);
        return parts;
    }

    /// <summary>A select item split into its expression and its alias ("x AS a" or "x a"), if any.</summary>
    private static (string Expr, string? Alias) SplitAlias(string item)
    {
        string t = item.Trim();
        var m = Regex.Match(t, @"^(.*\S)\s+AS\s+([\w""\[\]]+)$", I | RegexOptions.Singleline);
        if (m.Success && Close("(" + m.Groups[1].Value + ")", 0) == m.Groups[1].Value.Length + 1) return (m.Groups[1].Value, Unquote(m.Groups[2].Value));
        m = Regex.Match(t, @"^(.*[\w)'""\]])\s+([A-Za-z_]\w*)$", RegexOptions.Singleline);
        if (m.Success && Close("(" + m.Groups[1].Value + ")", 0) == m.Groups[1].Value.Length + 1 && !Regex.IsMatch(m.Groups[1].Value, @"(\bDISTINCT|[-+*/])\s*$", I))
            return (m.Groups[1].Value, m.Groups[2].Value);
        return (t, null);
    }

    /// <summary>The select list of every SELECT in the statement, outermost first, each split into items.</summary>
    private static List<List<string>> SelectLists(string sql)
    {
        var lists = new List<List<string>>();
        foreach (Match m in Regex.Matches(sql, @"\bSELECT\s+(?:TOP\s+\d+\s+)?(?:DISTINCT\s+)?", I))
        {
            int depth = 0, i = m.Index + m.Length, end = sql.Length;
            bool quoted = false;
            for (; i < sql.Length; i++)
            {
                char ch = sql[i];
                if (ch == '\'') quoted = !quoted;
                if (quoted) continue;
                if (ch == '(') depth++;
                else if (ch == ')' && --depth < 0) { end = i; break; }
                else if (depth == 0 && Regex.IsMatch(sql.AsSpan(i).Length > 6 ? sql.Substring(i, 6) : sql[i..], @"^FROM\b", I) && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_'))
                { end = i; break; }
            }
            lists.Add(SplitTop(sql[(m.Index + m.Length)..end], ','));
        }
        return lists;
    }
}
