// Part of the SQL Server stand-in (see Program.cs): runs one session's T-SQL on SQLite. It splits
// a batch into statements, handles SET options and transactions itself, and translates only the
// T-SQL forms that the library, its tests and its example send.
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class Column
{
    public string Name;
    public TdsType Type;
    public bool Nullable = true;
    public string BaseTable;
    public string BaseColumn;
    public bool IsKey;
}

/// <summary>What one statement gives: a result set (Columns set) or a count of rows changed.</summary>
sealed class Result
{
    public List<Column> Columns;
    public List<object[]> Rows = new List<object[]>();
    public long Count = -1;
    public ushort Command;
    public bool KeyInfo;
}

/// <summary>A named value: a parameter or a variable.</summary>
sealed class Variable
{
    public string Name;
    public TdsType Type;
    public object Value;
    public bool IsOutput;
}

sealed class SqlEngine : IDisposable
{
    private const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;

    private readonly SqliteConnection db;
    private readonly List<string> savepoints = new List<string>();
    private bool fmtOnly, keyInfo;

    public bool InTransaction { get; private set; }

    public SqlEngine(string path)
    {
        db = new SqliteConnection("Data Source=" + path);
        db.Open();
    }

    public static void CreateDatabase(string path)
    {
        foreach (string file in new[] { path, path + "-wal", path + "-shm" })
            File.Delete(file);
        using var engine = new SqlEngine(path);
        engine.NonQuery("PRAGMA journal_mode=WAL");
        // The catalogue in which SQL Server lists stored procedures and their parameters.
        engine.NonQuery("CREATE TABLE sysobjects (id INTEGER PRIMARY KEY, name NVARCHAR(128) NOT NULL, xtype NCHAR(2) NOT NULL)");
        engine.NonQuery("CREATE TABLE syscolumns (id INT NOT NULL, name NVARCHAR(128), colid SMALLINT NOT NULL, xtype TINYINT NOT NULL, prec SMALLINT, isoutparam INT NOT NULL)");
    }

    public void Dispose()
    {
        db.Dispose();
    }

    private void NonQuery(string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    #region Transactions

    public void Begin()
    {
        // A second BEGIN while a transaction is open fails in SQLite, whereas SQL Server nests it
        // and counts it in @@TRANCOUNT.
        NonQuery("BEGIN IMMEDIATE");
        InTransaction = true;
        savepoints.Clear();
    }

    public void Commit()
    {
        InTransaction = false;
        NonQuery("COMMIT");
    }

    /// <summary>Rolls back to the savepoint of that name, or else the whole transaction.</summary>
    public void Rollback(string name)
    {
        if (!string.IsNullOrEmpty(name) && savepoints.Contains(name))
        {
            NonQuery("ROLLBACK TO " + Quote(name));
            return;
        }

        InTransaction = false;
        NonQuery("ROLLBACK");
    }

    public void Save(string name)
    {
        NonQuery("SAVEPOINT " + Quote(name));
        savepoints.Add(name);
    }

    /// <summary>A connection taken again from the client's pool starts clean.</summary>
    public void Reset()
    {
        if (InTransaction)
            Rollback(null);
        fmtOnly = keyInfo = false;
    }

    #endregion

    #region Batches

    /// <summary>Runs a batch; each statement's result goes into results as it completes.</summary>
    public void Execute(string sql, Dictionary<string, Variable> variables, List<Result> results)
    {
        foreach (List<Token> statement in Split(Tokenize(sql)))
        {
            Result result = Run(statement, variables);
            if (result != null)
                results.Add(result);
        }
    }

    private Result Run(List<Token> statement, Dictionary<string, Variable> variables)
    {
        string first = statement[0].Upper;
        string second = statement.Count > 1 ? statement[1].Upper : "";

        if (first == "SET" && statement.Count > 1 && statement[1].Kind == Kind.Variable)
        {
            // SET @name = expression
            GetVariable(variables, statement[1].Text).Value = Scalar(Join(statement, 3), variables);
            return null;
        }

        // Every other SET option is accepted and ignored, so SET NOCOUNT ON still leaves the row
        // counts in each Result, unlike SQL Server.
        if (first == "SET")
        {
            bool on = statement.Count > 2 && statement[2].Upper == "ON";
            if (second == "FMTONLY")
                fmtOnly = on;
            else if (second == "NO_BROWSETABLE")
                keyInfo = on;
            return null;
        }

        if (first == "DECLARE")
        {
            // DECLARE @name TYPE [= expression]
            int equals = statement.FindIndex(t => t.Text == "=");
            // Only one variable is declared per statement. In "DECLARE @a INT, @b INT" the text
            // after @a becomes its type and @b is never declared, whereas SQL Server declares
            // both.
            variables[statement[1].Text] = new Variable
            {
                Name = statement[1].Text,
                Type = TdsType.FromDeclared(Join(statement, 2)),
                Value = equals > 0 ? Scalar(Join(statement, equals + 1), variables) : null,
            };
            return null;
        }

        if (Procedure.IsCreate(statement))
        {
            Procedure.Create(db, statement);
            return new Result();
        }

        if (fmtOnly && first != "SELECT")
            return null;

        return Query(Translate(statement), variables, first);
    }

    /// <summary>Runs translated SQL; a statement that gives columns becomes a result set.</summary>
    private Result Query(string sql, Dictionary<string, Variable> variables, string first)
    {
        using SqliteCommand command = Command(sql, variables);
        using SqliteDataReader reader = command.ExecuteReader();
        var result = new Result();

        if (reader.FieldCount == 0)
        {
            result.Command = first switch { "INSERT" => CmdInsert, "UPDATE" => CmdUpdate, "DELETE" => CmdDelete, _ => 0 };
            if (result.Command != 0)
                result.Count = reader.RecordsAffected;
            return result;
        }

        DataTable schema = reader.GetSchemaTable();
        // Under FMTONLY the SELECT still runs in SQLite and only its rows are skipped, whereas SQL
        // Server returns the metadata without running the query.
        while (!fmtOnly && reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            result.Rows.Add(row);
        }

        result.Command = CmdSelect;
        result.Count = result.Rows.Count;
        result.KeyInfo = keyInfo;
        result.Columns = new List<Column>();

        for (int i = 0; i < reader.FieldCount; i++)
        {
            var column = new Column { Name = reader.GetName(i), BaseTable = schema.Rows[i]["BaseTableName"] as string, BaseColumn = schema.Rows[i]["BaseColumnName"] as string };

            var info = string.IsNullOrEmpty(column.BaseTable) ? null : TableColumn(column.BaseTable, column.BaseColumn);
            if (info != null)
            {
                // A table column keeps the type it was declared with.
                column.Type = TdsType.FromDeclared(info.Value.Type);
                // SQL Server's key columns are NOT NULL, which SQLite does not imply.
                column.Nullable = !info.Value.NotNull && !info.Value.IsKey;
                if (!column.Nullable)
                    column.Type = column.Type.NotNull();
                column.IsKey = info.Value.IsKey;
            }
            else
            {
                Match cast = Regex.Match(column.Name, @"^CAST\(.*\s+AS\s+([^)]+(?:\)[^)]*)?)\)$", RegexOptions.IgnoreCase);
                if (variables.TryGetValue(column.Name, out Variable variable))
                    column.Type = variable.Type.ForResult();
                else if (cast.Success)
                    column.Type = TdsType.FromDeclared(cast.Groups[1].Value);
                else
                    column.Type = TdsType.FromValues(result.Rows.Select(row => row[i]));

                // SQL Server gives no name to an expression without an alias.
                if (!Regex.IsMatch(column.Name, @"^[A-Za-z_#][\w#$]*$"))
                    column.Name = "";
                column.BaseTable = null;
            }

            result.Columns.Add(column);
        }

        return result;
    }

    private object Scalar(string expression, Dictionary<string, Variable> variables)
    {
        using SqliteCommand command = Command("SELECT " + Translate(Tokenize(expression)), variables);
        // A subquery that returns several rows yields its first value here, where SQL Server fails
        // the statement with an error.
        object value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    private SqliteCommand Command(string sql, Dictionary<string, Variable> variables)
    {
        SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;

        foreach (Variable variable in variables.Values)
        {
            if (Regex.IsMatch(sql, Regex.Escape(variable.Name) + @"(?![\w@#$])", RegexOptions.IgnoreCase))
                command.Parameters.AddWithValue(variable.Name, ToSqlite(variable.Value));
        }

        return command;
    }

    /// <summary>SQLite keeps dates and GUIDs as text, bits as 0/1 and decimals as numbers.</summary>
    public static object ToSqlite(object value)
    {
        // Decimals and floats pass through double, so a value with more significant digits than a
        // double holds loses them, unlike SQL Server's decimal.
        return value switch
        {
            null => DBNull.Value,
            bool b => b ? 1L : 0L,
            DateTime or Guid => TdsType.ToText(value),
            decimal d => (double)d,
            float f => (double)f,
            _ => value,
        };
    }

    private static Variable GetVariable(Dictionary<string, Variable> variables, string name)
    {
        if (!variables.TryGetValue(name, out Variable variable))
            throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
        return variable;
    }

    /// <summary>The declaration of a table's column; null for one that has none, such as rowid.</summary>
    private (string Type, bool NotNull, bool IsKey)? TableColumn(string table, string column)
    {
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "SELECT type, \"notnull\", pk FROM pragma_table_info(@table) WHERE name = @column";
        command.Parameters.AddWithValue("@table", table);
        command.Parameters.AddWithValue("@column", column);
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
            return null;
        return (reader.GetString(0), reader.GetInt64(1) != 0, reader.GetInt64(2) != 0);
    }

    #endregion

    #region Procedures

    /// <summary>Runs a stored procedure; its output parameters get their new values.</summary>
    public int Call(string name, List<Variable> parameters, List<Result> results)
    {
        return Procedure.Get(name).Run(this, parameters, results);
    }

    /// <summary>Runs one statement of a procedure body; true when it was RETURN.</summary>
    public bool RunInProcedure(List<Token> statement, Dictionary<string, Variable> variables, List<Result> results, out object returned)
    {
        returned = null;

        if (statement[0].Upper == "RETURN")
        {
            if (statement.Count > 1)
                returned = Scalar(Join(statement, 1), variables);
            return true;
        }

        Result result = Run(statement, variables);
        if (result != null)
            results.Add(result);
        return false;
    }

    #endregion

    #region T-SQL

    public enum Kind { Word, Quoted, String, Number, Variable, Symbol }

    public sealed class Token
    {
        public Kind Kind;
        public string Text;
        public bool SpaceBefore;

        public string Upper => Kind == Kind.Word ? Text.ToUpperInvariant() : Text;

        public override string ToString() => (SpaceBefore ? " " : "") + Text;
    }

    private static readonly Regex TokenRegex = new Regex(
        @"(?<space>\s+|--[^\n]*|/\*.*?\*/)|(?<string>N?'(?:[^']|'')*')|(?<quoted>\[[^\]]*\]|""[^""]*"")|(?<number>0x[0-9A-Fa-f]*|\d+(?:\.\d*)?(?:[eE][-+]?\d+)?|\.\d+)|(?<variable>@@?[\w#$@]*)|(?<word>[A-Za-z_#][\w#$]*)|(?<symbol><=|>=|<>|!=|\|\||.)",
        RegexOptions.Singleline | RegexOptions.Compiled);

    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        bool space = false;

        foreach (Match m in TokenRegex.Matches(sql))
        {
            if (m.Groups["space"].Success)
            {
                space = true;
                continue;
            }

            Kind kind = m.Groups["string"].Success ? Kind.String : m.Groups["quoted"].Success ? Kind.Quoted : m.Groups["number"].Success ? Kind.Number
                : m.Groups["variable"].Success ? Kind.Variable : m.Groups["word"].Success ? Kind.Word : Kind.Symbol;
            tokens.Add(new Token { Kind = kind, Text = m.Value, SpaceBefore = space });
            space = false;
        }

        return tokens;
    }

    private static readonly HashSet<string> StatementStarts = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "RETURN", "CREATE", "DROP" };

    /// <summary>
    /// Splits a batch at ';' and where a new statement starts without one, as in
    /// "SELECT ... SET FMTONLY OFF". CREATE PROCEDURE takes the rest of the batch.
    /// </summary>
    public static List<List<Token>> Split(List<Token> tokens)
    {
        var statements = new List<List<Token>>();
        var current = new List<Token>();
        int depth = 0;

        foreach (Token token in tokens)
        {
            string word = token.Upper;
            bool procedure = Procedure.IsCreate(current);

            if (token.Text == "(")
                depth++;
            else if (token.Text == ")")
                depth--;

            bool split = !procedure && depth == 0 && current.Count > 0 && (token.Text == ";" || (token.Kind == Kind.Word && StatementStarts.Contains(word)
                && !(word == "SET" && current[0].Upper == "UPDATE")
                && !(word == "SELECT" && (current[0].Upper is "INSERT" or "WITH" || current[^1].Upper is "UNION" or "ALL" or "EXCEPT" or "INTERSECT"))));

            if (split)
            {
                statements.Add(current);
                current = new List<Token>();
            }

            if (token.Text != ";" || procedure)
                current.Add(token);
        }

        if (current.Count > 0)
            statements.Add(current);

        return statements;
    }

    public static string Join(List<Token> tokens, int start)
    {
        return string.Concat(tokens.Skip(start).Select(t => t.ToString())).Trim();
    }

    private static string Quote(string name)
    {
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>T-SQL forms that SQLite writes otherwise, found before the tokens are translated.</summary>
    private static readonly (Regex, MatchEvaluator)[] Rewrites =
    {
        // OFFSET n ROWS FETCH NEXT m ROWS ONLY
        (new Regex(@"\bOFFSET\s+(\S+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\S+)\s+ROWS?\s+ONLY", RegexOptions.IgnoreCase), m => "LIMIT " + m.Groups[2].Value + " OFFSET " + m.Groups[1].Value),
        // OBJECT_ID('tempdb..##T'): NULL when there is no such table
        (new Regex(@"\bOBJECT_ID\s*\(\s*N?'(?:tempdb\.\.|dbo\.)?([^']*)'\s*\)", RegexOptions.IgnoreCase), m => "(SELECT rowid FROM sqlite_master WHERE name = '" + m.Groups[1].Value + "')"),
        // IDENT_CURRENT('T') is a numeric(38,0)
        (new Regex(@"\bIDENT_CURRENT\s*\(([^)]*)\)", RegexOptions.IgnoreCase), m => "CAST((SELECT seq FROM sqlite_sequence WHERE name = " + m.Groups[1].Value + ") AS DECIMAL(38,0))"),
        (new Regex(@"\b(?:BIG)?INT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+(?:NOT\s+NULL\s+)?PRIMARY\s+KEY(?:\s+CLUSTERED)?", RegexOptions.IgnoreCase), m => "INTEGER PRIMARY KEY AUTOINCREMENT"),
        // PRIMARY KEY CLUSTERED (c) WITH (IGNORE_DUP_KEY = ON, ...): duplicates are skipped
        (new Regex(@"\bPRIMARY\s+KEY\s+(?:NON)?CLUSTERED\s*(\([^)]*\))(?:\s*WITH\s*\(([^)]*)\))?", RegexOptions.IgnoreCase),
            m => "PRIMARY KEY " + m.Groups[1].Value + (Regex.IsMatch(m.Groups[2].Value, @"IGNORE_DUP_KEY\s*=\s*ON", RegexOptions.IgnoreCase) ? " ON CONFLICT IGNORE" : "")),
        // CONVERT(DATETIME, x, 120), as SQLServer.EscapeValue writes a DateTime, in the form datetimes are stored in
        (new Regex(@"\bCONVERT\s*\(\s*DATETIME\s*,\s*(.+?)\s*,\s*120\s*\)", RegexOptions.IgnoreCase), m => "strftime('%Y-%m-%d %H:%M:%f', " + m.Groups[1].Value + ")"),
        (new Regex(@"\bCOLLATE\s+\w+", RegexOptions.IgnoreCase), m => ""),
        (new Regex(@"\(\s*MAX\s*\)", RegexOptions.IgnoreCase), m => "(-1)"),
        // ISNULL(c, 0x) + @p appends to a varbinary value
        (new Regex(@"\bISNULL\s*\(\s*([\w\[\]""]+)\s*,\s*0x\s*\)\s*\+\s*(@\w+)", RegexOptions.IgnoreCase), m => "CAST(IFNULL(" + m.Groups[1].Value + ", X'') || " + m.Groups[2].Value + " AS BLOB)"),
    };

    /// <summary>Writes a T-SQL statement as SQLite SQL.</summary>
    public static string Translate(List<Token> statement)
    {
        string text = Join(statement, 0);
        // Among these rewrites, IDENTITY(seed, increment) loses its numbers, so keys always start
        // at 1 and step by 1. COLLATE clauses are removed, so comparisons use SQLite's binary,
        // case-sensitive collation instead of the one named. IDENT_CURRENT gives NULL for a table
        // that has had no row inserted yet, where SQL Server gives the seed.
        foreach (var (regex, evaluator) in Rewrites)
            text = regex.Replace(text, evaluator);

        List<Token> tokens = Tokenize(text);
        var sql = new StringBuilder();
        // TOP n of each open SELECT, by parenthesis depth; it becomes LIMIT n where that SELECT ends.
        var limits = new Dictionary<int, string>();
        int depth = 0;

        for (int i = 0; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            string word = token.Upper;
            string output = token.Text;

            if (token.Text == "(")
                depth++;
            else if (token.Text == ")")
            {
                if (limits.Remove(depth, out string limit))
                    sql.Append(" LIMIT " + limit);
                depth--;
            }

            if (word == "TOP" && i > 0 && tokens[i - 1].Upper is "SELECT" or "DISTINCT" or "ALL")
            {
                int end = i + 1;
                if (tokens[end].Text == "(")
                    end = tokens.FindIndex(end, t => t.Text == ")");
                limits[depth] = Join(tokens.GetRange(i + 1, end - i), 0);
                i = end;
                continue;
            }

            if (token.Kind == Kind.String && output.StartsWith('N'))
                output = output.Substring(1);
            else if (token.Kind == Kind.Number && output.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                output = "X'" + output.Substring(2) + "'";
            else if (token.Kind == Kind.Quoted && output.StartsWith('['))
                output = Quote(output.Substring(1, output.Length - 2));
            else if (token.Kind == Kind.Word && output.StartsWith('#'))
                output = Quote(output);
            else if (word == "DBO" && i + 2 < tokens.Count && tokens[i + 1].Text == ".")
            {
                tokens[i + 2].SpaceBefore = token.SpaceBefore;
                i++;
                continue;
            }
            else if (word == "ISNULL")
                output = "IFNULL";

            sql.Append(token.SpaceBefore ? " " : "").Append(output);
        }

        if (limits.Remove(0, out string last))
            sql.Append(" LIMIT " + last);

        return sql.ToString();
    }

    #endregion
}
