// Part of the SQL Server stand-in (see Program.cs): stored procedures made by CREATE PROCEDURE,
// listed in dbo.sysobjects and dbo.syscolumns as SQL Server lists them, and run statement by
// statement with their parameters bound.
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using static SqlServerStandIn.SqlEngine;

namespace SqlServerStandIn;

sealed class Procedure
{
    /// <summary>
    /// Procedures live in this static dictionary, shared by every session of the process. A
    /// ROLLBACK does not remove a procedure created inside the transaction, unlike SQL Server,
    /// where CREATE PROCEDURE is undone with the transaction.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Procedure> All = new ConcurrentDictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);

    /// <summary>syscolumns.xtype and prec of each type name.</summary>
    private static readonly Dictionary<string, (byte XType, short Prec)> Types = new Dictionary<string, (byte, short)>(StringComparer.OrdinalIgnoreCase)
    {
        ["INT"] = (56, 10), ["BIGINT"] = (127, 19), ["SMALLINT"] = (52, 5), ["TINYINT"] = (48, 3), ["BIT"] = (104, 1),
        ["FLOAT"] = (62, 53), ["REAL"] = (59, 24), ["DECIMAL"] = (106, 18), ["NUMERIC"] = (108, 18), ["MONEY"] = (60, 19),
        ["DATETIME"] = (61, 23), ["UNIQUEIDENTIFIER"] = (36, 0), ["NVARCHAR"] = (231, 1), ["NCHAR"] = (239, 1),
        ["VARCHAR"] = (167, 1), ["CHAR"] = (175, 1), ["VARBINARY"] = (165, 1), ["BINARY"] = (173, 1),
    };

    private readonly List<(string Name, string Type, bool Output)> parameters = new List<(string, string, bool)>();
    private List<List<Token>> body;

    public static Procedure Get(string name)
    {
        if (!All.TryGetValue(Unqualified(name), out Procedure procedure))
            throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
        return procedure;
    }

    private static string Unqualified(string name)
    {
        // The schema is dropped, so dbo.P and any other P are the same procedure here, unlike SQL
        // Server, which keeps them apart.
        return name.Split('.').Last().Trim('[', ']', '"');
    }

    /// <summary>CREATE [OR ALTER] PROC[EDURE]: the rest of the batch is the procedure.</summary>
    public static bool IsCreate(List<Token> statement)
    {
        int i = statement.Count > 3 && statement[1].Upper == "OR" && statement[2].Upper == "ALTER" ? 3 : 1;
        return statement.Count > i && statement[0].Upper == "CREATE" && statement[i].Upper is "PROC" or "PROCEDURE";
    }

    /// <summary>CREATE [OR ALTER] PROC[EDURE] name [(] @a TYPE [OUT[PUT]], ... [)] AS [BEGIN] statements [END]</summary>
    public static void Create(SqliteConnection db, List<Token> statement)
    {
        var procedure = new Procedure();
        bool alter = statement[1].Upper == "OR";
        int i = alter ? 4 : 2;
        string name = "";

        for (; statement[i].Kind != Kind.Variable && statement[i].Text != "(" && statement[i].Upper != "AS"; i++)
            name += statement[i].Text;
        name = Unqualified(name);

        while (statement[i].Upper != "AS")
        {
            if (statement[i].Kind != Kind.Variable)
            {
                i++;
                continue;
            }

            // The type runs to the next top-level ',' or ')', OUTPUT or AS.
            int start = ++i, depth = 0;
            for (; depth > 0 || (statement[i].Text != "," && statement[i].Text != ")" && statement[i].Upper is not ("OUTPUT" or "OUT" or "AS")); i++)
                depth += statement[i].Text == "(" ? 1 : statement[i].Text == ")" ? -1 : 0;

            procedure.parameters.Add((statement[start - 1].Text, Join(statement.GetRange(start, i - start), 0), statement[i].Upper is "OUTPUT" or "OUT"));
        }

        List<Token> body = statement.GetRange(i + 1, statement.Count - i - 1);
        if (body.Count > 1 && body[0].Upper == "BEGIN" && body[^1].Upper == "END")
            body = body.GetRange(1, body.Count - 2);
        procedure.body = Split(body);

        using SqliteCommand command = db.CreateCommand();
        command.Parameters.AddWithValue("@name", name);

        if (alter && All.TryRemove(name, out _))
        {
            command.CommandText = "DELETE FROM syscolumns WHERE id IN (SELECT id FROM sysobjects WHERE name = @name); DELETE FROM sysobjects WHERE name = @name";
            command.ExecuteNonQuery();
        }

        if (!All.TryAdd(name, procedure))
            throw new InvalidOperationException("There is already an object named '" + name + "' in the database.");

        command.CommandText = "INSERT INTO sysobjects (name, xtype) VALUES (@name, 'P'); SELECT last_insert_rowid()";
        long id = (long)command.ExecuteScalar();

        for (int colid = 1; colid <= procedure.parameters.Count; colid++)
        {
            var (parameter, type, output) = procedure.parameters[colid - 1];
            var size = System.Text.RegularExpressions.Regex.Match(type, @"^(\w+)\s*(?:\(\s*(\w+))?");
            var (xtype, prec) = Types.TryGetValue(size.Groups[1].Value, out var known) ? known : ((byte)0, (short)0);

            // Sized types keep their size as prec; MAX is -1.
            if (size.Groups[2].Success)
                prec = short.TryParse(size.Groups[2].Value, out short n) ? n : (short)-1;

            command.CommandText = "INSERT INTO syscolumns (id, name, colid, xtype, prec, isoutparam) VALUES (@id, @parameter, @colid, @xtype, @prec, @output)";
            command.Parameters.Clear();
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@parameter", parameter);
            command.Parameters.AddWithValue("@colid", colid);
            command.Parameters.AddWithValue("@xtype", xtype);
            command.Parameters.AddWithValue("@prec", prec);
            command.Parameters.AddWithValue("@output", output ? 1 : 0);
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Runs the body; returns the RETURN value, 0 without one.</summary>
    public int Run(SqlEngine engine, List<Variable> passed, List<Result> results)
    {
        var variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, type, _) in parameters)
        {
            // A declared default value is not recognised, so a parameter that has one must still
            // be passed. SQL Server would use the default instead.
            Variable given = passed.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Procedure or function expects parameter '" + name + "', which was not supplied.");
            variables[name] = new Variable { Name = name, Type = TdsType.FromDeclared(type), Value = given.Value };
        }

        object returned = null;
        foreach (List<Token> statement in body)
        {
            if (engine.RunInProcedure(statement, variables, results, out returned))
                break;
        }

        foreach (Variable output in passed.Where(p => p.IsOutput))
            output.Value = variables[output.Name].Value;

        return Convert.ToInt32(returned ?? 0);
    }
}
