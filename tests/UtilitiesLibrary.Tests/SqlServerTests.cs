/*
 * Runs SQLServer against the server from SqlServerFixture. The tests cover placeholder parameters,
 * scalar and count helpers, paging, commands, SetValue's string handling, nested transactions,
 * literal escaping, temp tables, stored procedure calls, InsertRow and UploadStream. Each test
 * creates tables under random names so tests sharing the server do not collide, and the tables are
 * left in place. Queries use {0}, {1}... placeholders filled in order from the trailing arguments,
 * while table names are concatenated into the SQL text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using UtilitiesLibrary.Database;
using Xunit;

namespace UtilitiesLibrary.Tests
{
    [Collection("SQL Server")]
    public class SqlServerTests
    {
        private readonly SqlServerFixture server;

        public SqlServerTests(SqlServerFixture server)
        {
            this.server = server;
        }

        private SQLServer Open()
        {
            // The tests run queries without calling Open first; only
            // CommandsSetValuesAndIdentities opens explicitly.
            return new SQLServer("Test", server.ConnectionString);
        }

        /// <summary>A table name no other test uses.</summary>
        private static string NewName(string prefix)
        {
            // Twelve hex chars of a new GUID keep names unique and short.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>A new table with rows 1..count named "N1", "N2"...</summary>
        private static string Table(SQLServer db, int count = 0)
        {
            string name = NewName("T");
            db.Execute("CREATE TABLE " + name + " (Id INT NOT NULL PRIMARY KEY, Name NVARCHAR(50) NULL, Born DATETIME NULL, Score DECIMAL(10,2) NULL, Active BIT NULL)");
            for (int i = 1; i <= count; i++)
                db.Execute("INSERT INTO " + name + " (Id, Name) VALUES ({0}, {1})", i, "N" + i);
            return name;
        }

        private static int[] Ids(IEnumerable<DataRow> rows)
        {
            return rows.Select(r => (int)r["Id"]).ToArray();
        }

        [Fact]
        public void QueriesTakePositionalParameters()
        {
            using (var db = Open())
            {
                string t = Table(db, 3);
                var born = new DateTime(1990, 5, 6, 7, 8, 9);
                // Execute returns the affected row count. The DateTime, decimal and bool passed as
                // placeholders read back as the same values.
                Assert.Equal(1, db.Execute("UPDATE " + t + " SET Born = {0}, Score = {1}, Active = {2} WHERE Id = {3}", born, 12.5m, true, 2));
                // A null argument is stored as SQL NULL, so row 3 loses its name.
                db.Execute("UPDATE " + t + " SET Name = {0} WHERE Id = {1}", null, 3);

                DataTable table = db.Select("SELECT * FROM " + t + " WHERE Id >= {0} AND Name = {1}", 2, "N2");
                DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
                Assert.Equal(new object[] { 2, "N2", born, 12.5m, true }, row.ItemArray);

                // Only N1 and N2 match, since row 3's Name is now NULL.
                Assert.Equal(new[] { 1, 2 }, Ids(db.SelectSecuential("SELECT Id FROM " + t + " WHERE Name LIKE {0}", "N%")));
                // SelectOne gives the first matching row, or null when none match.
                Assert.Equal(3, db.SelectOne("SELECT Id FROM " + t + " WHERE Name IS NULL")["Id"]);
                Assert.Null(db.SelectOne("SELECT Id FROM " + t + " WHERE Id = {0}", 99));

                Assert.Equal("N1", db.GetScalar("SELECT Name FROM " + t + " WHERE Id = {0}", 1));
                // A NULL column comes back from GetScalar as null.
                Assert.Null(db.GetScalar("SELECT Name FROM " + t + " WHERE Id = {0}", 3));
                // GetScalar<T> converts the result, here the int COUNT(*) to long.
                Assert.Equal(3L, db.GetScalar<long>("SELECT COUNT(*) FROM " + t));
                // A NULL Score converts to 0 when read as int.
                Assert.Equal(0, db.GetScalar<int>("SELECT Score FROM " + t + " WHERE Id = 1"));
                // GetCount takes a table name and a WHERE text with its own placeholders; two rows
                // have names.
                Assert.Equal(2, db.GetCount(t, "Name IS NOT NULL AND Id < {0}", 10));
                // A blank condition counts every row, and the extra argument is ignored.
                Assert.Equal(3, db.GetCount(t, "  ", 99));
                Assert.True(db.Exists("SELECT * FROM " + t + " WHERE Born = {0}", born));
                Assert.False(db.Exists("SELECT * FROM " + t + " WHERE Name = {0}", "none"));
            }
        }

        [Fact]
        public void EmptyResultsGiveNoRows()
        {
            using (var db = Open())
            {
                string t = Table(db);
                Assert.Empty(db.SelectSecuential("SELECT * FROM " + t));
                Assert.Empty(db.Select("SELECT * FROM " + t).Rows);
                // An empty result still carries all five columns.
                Assert.Equal(5, db.Select("SELECT * FROM " + t).Columns.Count);
                // Server errors surface as SqlException.
                Assert.Throws<SqlException>(() => db.Select("SELECT * FROM NoSuchTable"));
            }
        }

        [Fact]
        public void PagesCountTheTotalOnce()
        {
            using (var db = Open())
            {
                string t = Table(db, 25);
                string sql = "SELECT Id, Name FROM " + t + " WHERE Id > {0}";

                var page = new SQLServer.RequestPage { Page = 2, ItemsPerPage = 10, CalculateTotalItems = true };
                // Page 2 with 10 per page skips 10 rows, giving Ids 11..20 (Id > 0 keeps all 25).
                // The total is counted into TotalItems.
                Assert.Equal(Enumerable.Range(11, 10), Ids(db.Select(sql, page, 0).Rows.Cast<DataRow>()));
                Assert.Equal(25, page.TotalItems);

                // A known total is not counted again.
                page = new SQLServer.RequestPage { Page = 3, ItemsPerPage = 10, CalculateTotalItems = true, TotalItems = 99 };
                // Page 3 holds only the last five rows, Ids 21..25.
                Assert.Equal(Enumerable.Range(21, 5), Ids(db.SelectSecuential(sql, page, 0)));
                Assert.Equal(99, page.TotalItems);

                page = new SQLServer.RequestPage { Page = 0, ItemsPerPage = 5, ItemsPerPageOffset = 1 };
                // ItemsPerPageOffset adds 1 to the fetch, so Page 0 gives Ids 1..6. With
                // CalculateTotalItems off, TotalItems stays null.
                Assert.Equal(Enumerable.Range(1, 6), Ids(db.Select(sql, page, 0).Rows.Cast<DataRow>()));
                Assert.Null(page.TotalItems);
                // ToString writes page, size, a nonzero offset, then YT or NT for whether the
                // total is asked for.
                Assert.Equal("[0,5,1,NT]", page.ToString());
                // The clause starts with a space so it can be appended to a query; 5 + 1 rows are
                // fetched.
                Assert.Equal(" OFFSET 0 ROWS FETCH NEXT 6 ROWS ONLY", page.GetOffsetXFetchYSQL());
                Assert.Equal("[2,10,YT]", new SQLServer.RequestPage { Page = 2, ItemsPerPage = 10, CalculateTotalItems = true }.ToString());
            }
        }

        [Fact]
        public void CommandsSetValuesAndIdentities()
        {
            var db = Open();
            // A new SQLServer has no open connection until Open.
            Assert.False(db.Connected);
            db.Open();
            Assert.True(db.Connected);

            string t = Table(db);
            SqlCommand command = db.GetCommand("INSERT INTO " + t + " (Id, Name) VALUES (@id, @name)");
            // SetValue accepts the parameter name with or without '@'.
            db.SetValue(command, "id", 1);
            db.SetValue(command, "@name", "  one\ntwo\r\nthree\r ");
            Assert.Equal(1, db.Execute(command));
            // By default SetValue trims strings and turns lone \n line ends into \r\n, so "
            // one\ntwo\r\nthree\r " is stored as "one\r\ntwo\r\nthree".
            Assert.Equal("one\r\ntwo\r\nthree", db.GetScalar("SELECT Name FROM " + t + " WHERE Id = 1"));

            // With both options off, the string is stored exactly as given.
            db.TrimStringsOnSetValue = false;
            db.ConvertUnixAndMacEndLines = false;
            command = db.GetCommand("INSERT INTO " + t + " (Id, Name) VALUES (@id, @name)");
            db.SetValue(command, "id", 2);
            db.SetValue(command, "name", " a\nb ");
            db.Execute(command);
            Assert.Equal(" a\nb ", db.GetScalar("SELECT Name FROM " + t + " WHERE Id = 2"));

            string identity = "I" + t;
            db.Execute("CREATE TABLE " + identity + " (Id INT IDENTITY(1,1) PRIMARY KEY, Name NVARCHAR(10))");
            db.Execute("INSERT INTO " + identity + " (Name) VALUES ({0})", "a");
            db.Execute("INSERT INTO " + identity + " (Name) VALUES ({0})", "b");
            // GetIdentity returns the table's last identity value as a decimal, 2 after two
            // inserts.
            Assert.Equal(2m, db.GetIdentity(identity));

            var table = new DataTable();
            // GetAdapterTable gives an adapter over the whole table, while GetAdapterQuery takes a
            // query with placeholders.
            db.GetAdapterTable(t).Fill(table);
            Assert.Single(table.Rows);
            table = new DataTable();
            db.GetAdapterQuery("SELECT Id FROM " + t + " WHERE Id > {0}", 0).Fill(table);
            Assert.Equal(2, table.Rows.Count);

            db.Dispose();
            // Dispose closes the connection.
            Assert.False(db.Connected);
        }

        [Fact]
        public void NestedTransactionsUseSavepoints()
        {
            using (var db = Open())
            {
                string t = Table(db);

                // Nested BeginTransaction calls add levels. Rolling back the inner level undoes
                // only Id 2, committing the next keeps 3, and the outer commit makes 1 and 3
                // permanent.
                db.BeginTransaction();
                db.Execute("INSERT INTO " + t + " (Id) VALUES (1)");
                db.BeginTransaction();
                db.Execute("INSERT INTO " + t + " (Id) VALUES (2)");
                db.EndTransaction(false);
                db.BeginTransaction();
                db.Execute("INSERT INTO " + t + " (Id) VALUES (3)");
                db.EndTransaction(true);
                db.EndTransaction(true);
                Assert.Equal(new[] { 1, 3 }, Ids(db.Select("SELECT Id FROM " + t).Rows.Cast<DataRow>()));
                Assert.Null(db.Transaction);

                // An inner commit is still undone by the outer rollback, so both the delete and Id
                // 4 vanish.
                db.BeginTransaction();
                db.Execute("DELETE FROM " + t);
                db.BeginTransaction();
                db.Execute("INSERT INTO " + t + " (Id) VALUES (4)");
                db.EndTransaction(true);
                db.EndTransaction(false);
                Assert.Equal(new[] { 1, 3 }, Ids(db.Select("SELECT Id FROM " + t).Rows.Cast<DataRow>()));

                // A transaction that ended under it, here with its connection, is let go level by level.
                db.BeginTransaction();
                db.BeginTransaction();
                db.Connection.Close();
                db.EndTransaction(false);
                db.EndTransaction(false);
                Assert.Null(db.Transaction);
                // Execute still works afterwards, outside any transaction.
                db.Execute("INSERT INTO " + t + " (Id) VALUES (5)");
                Assert.Equal(new[] { 1, 3, 5 }, Ids(db.Select("SELECT Id FROM " + t).Rows.Cast<DataRow>()));
            }
        }

        [Fact]
        public void EscapedValuesAreSqlLiterals()
        {
            var guid = Guid.NewGuid();
            Assert.Equal("NULL", SQLServer.EscapeValue(DBNull.Value));
            // Guids become quoted upper-case text.
            Assert.Equal("'" + guid.ToString().ToUpper() + "'", SQLServer.EscapeValue(guid));
            // DateTime values use CONVERT with style 120 and milliseconds to three digits.
            Assert.Equal("CONVERT(DATETIME, '2024-01-02 03:04:05.006', 120)", SQLServer.EscapeValue(new DateTime(2024, 1, 2, 3, 4, 5, 6)));
            Assert.Equal("'01:02:03'", SQLServer.EscapeValue(new TimeSpan(1, 2, 3)));
            // Numbers are written unquoted with a dot for decimals, and bools as 1 and 0.
            Assert.Equal("-5|7|1.5|0.25|1|0", string.Join("|", new object[] { -5L, (ushort)7, 1.5, 0.25f, true, false }.Select(SQLServer.EscapeValue)));
            // A type with no escape rule throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => SQLServer.EscapeValue(new object()));

            using (var db = Open())
            {
                // The quote inside the text is escaped so the server reads back the same string.
                Assert.Equal("O'Brien", db.GetScalar("SELECT " + SQLServer.EscapeValue("O'Brien")));
                // A byte array becomes a binary literal that reads back as the same bytes.
                Assert.Equal(new byte[] { 0x01, 0xAB }, db.GetScalar("SELECT " + SQLServer.EscapeValue(new byte[] { 0x01, 0xAB })));

                var when = new DateTime(2024, 3, 15, 13, 45, 30, 123);
                string t = NewName("D"), date = SQLServer.EscapeValue(when);
                db.Execute("CREATE TABLE " + t + " (D DATETIME NULL)");
                db.Execute("INSERT INTO " + t + " (D) VALUES (" + date + ")");
                // The escaped date reads back with its milliseconds and also matches in a WHERE
                // clause.
                Assert.Equal(when, db.GetScalar("SELECT D FROM " + t + " WHERE D = " + date));
            }
        }

        [Fact]
        public void TempTablesHoldTheListUntilDispose()
        {
            string unique, plain;
            // 2500 numbers with repeats; i % 1200 gives values 0..1199.
            var numbers = Enumerable.Range(0, 2500).Select(i => i % 1200).ToList();
            var names = new List<string> { "b", null, "a", "b" };
            var disposed = new List<string>();

            using (var db = Open())
            {
                // true keeps distinct items only, so 1200 rows remain. The ## prefix makes it a
                // global temp table.
                unique = db.CreateTempTable(numbers, true);
                // false keeps duplicates. The null item is left out, so "b", "a", "b" give three
                // rows.
                plain = db.CreateTempTable(names, false, "Name", "Latin1_General_CI_AS");

                Assert.StartsWith("##T", unique);
                Assert.Equal(1200, db.GetScalar<int>("SELECT COUNT(*) FROM " + unique));
                Assert.Equal(1199, db.GetScalar<int>("SELECT MAX(Item) FROM " + unique));
                Assert.Equal(new[] { "a", "b", "b" }, db.Select("SELECT Name FROM " + plain + " ORDER BY Name").Rows.Cast<DataRow>().Select(r => r[0]));
                // The same list gives the same table, which is not filled again.
                Assert.Equal(plain, db.CreateTempTable(names, false, "Name"));
                Assert.Equal(3, db.GetCount(plain, ""));

                // A handler added while Dispose runs its handlers still runs during that same
                // Dispose.
                db.AddOnBeforeDispose(() => db.AddOnBeforeDispose(() => disposed.Add("added while disposing")));
            }

            using (var db = Open())
            {
                // After Dispose, neither temp table exists in tempdb.
                Assert.Null(db.GetScalar("SELECT OBJECT_ID('tempdb.." + unique + "')"));
                Assert.Null(db.GetScalar("SELECT OBJECT_ID('tempdb.." + plain + "')"));
            }
            Assert.Equal(new[] { "added while disposing" }, disposed);
        }
        [Fact]
        public void CallPassesParametersAndReadsOutputs()
        {
            using (var db = Open())
            {
                string t = Table(db);
                db.Execute("CREATE PROCEDURE Add" + t + " @id INT, @name NVARCHAR(50), @total INT OUTPUT AS\r\n"
                    + "BEGIN\r\n  INSERT INTO " + t + " (Id, Name) VALUES (@id, @name)\r\n  SET @total = (SELECT COUNT(*) FROM " + t + ")\r\n  RETURN @id * 10\r\nEND");
                db.Execute("CREATE PROCEDURE List" + t + " @from INT AS SELECT Id, Name FROM " + t + " WHERE Id >= @from ORDER BY Id");
                db.Execute("CREATE PROCEDURE Count" + t + " AS RETURN (SELECT COUNT(*) FROM " + t + ")");

                Dictionary<string, object> output;
                // Values fill the procedure's parameters in order. With a return type, output
                // holds each output parameter by name without '@' plus the return value under
                // "return".
                db.Call("Add" + t, SqlDbType.Int, out output, 1, "one", null);
                Assert.Equal(new Dictionary<string, object> { ["total"] = 1, ["return"] = 10 }, output);
                // Without a return type, only the output parameters are reported.
                db.Call("Add" + t, out output, 2, "two", 0);
                Assert.Equal(new Dictionary<string, object> { ["total"] = 2 }, output);

                // A procedure with no output parameters gives null output, and its result set
                // comes back as the DataTable.
                DataTable rows = db.Call("List" + t, out output, 2);
                Assert.Null(output);
                Assert.Equal(new object[] { 2, "two" }, Assert.Single(rows.Rows.Cast<DataRow>()).ItemArray);
                // Given only a return type, Call returns the procedure's return value.
                Assert.Equal(2, db.Call("Count" + t, SqlDbType.Int));

                // Passing more values than the procedure has parameters throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => db.Call("List" + t, 1, 2));
                Assert.Throws<InvalidOperationException>(() => db.Call("Count" + t, 1));
            }
        }

        [Fact]
        public void InsertRowUpdatesAnExistingKeyOrInserts()
        {
            using (var db = Open())
            {
                string t = NewName("R");
                db.Execute("CREATE TABLE " + t + " (Id INT NOT NULL PRIMARY KEY, Name NVARCHAR(50) NOT NULL, Score DECIMAL(10,2) NULL)");
                db.Execute("INSERT INTO " + t + " (Id, Name) VALUES (1, 'one')");

                DataTable table = db.Select("SELECT * FROM " + t + " WHERE Id = {0}", 1);
                DataRow row = table.Rows[0];
                row["Score"] = 2.5m;
                // Id 1 already exists, so InsertRow updates it and returns 1. It also names the
                // DataTable after the table and sets its primary key to Id.
                Assert.Equal(1, db.InsertRow(row, t));
                Assert.Equal(t, table.TableName);
                Assert.Equal("Id", Assert.Single(table.PrimaryKey).ColumnName);

                DataRow added = table.NewRow();
                added["Id"] = 2;
                added["Name"] = "two";
                // Id 2 is new, so the row is inserted, and the unset Score stays NULL.
                Assert.Equal(1, db.InsertRow(added, t));
                Assert.Equal(new object[] { 1, "one", 2.5m, 2, "two", DBNull.Value },
                    db.Select("SELECT * FROM " + t + " ORDER BY Id").Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));

                DataRow invalid = table.NewRow();
                invalid["Id"] = 3;
                // Name is NOT NULL, so the insert fails. InsertRow returns -1 and no row is added.
                Assert.Equal(-1, db.InsertRow(invalid, t));
                Assert.Equal(2, db.GetCount(t, ""));

                // The SQL names the table as the call does.
                string spaced = "[" + NewName("R ") + "]";
                db.Execute("CREATE TABLE " + spaced + " (Id INT NOT NULL PRIMARY KEY)");
                DataRow first = db.Select("SELECT * FROM " + spaced).NewRow();
                first["Id"] = 1;
                Assert.Equal(1, db.InsertRow(first, spaced));
                Assert.Equal(1, db.GetCount(spaced, ""));
            }
        }

        [Fact]
        public void UploadStreamAppendsEveryChunk()
        {
            using (var db = Open())
            {
                string t = NewName("F");
                db.Execute("CREATE TABLE " + t + " (Id INT NOT NULL PRIMARY KEY, Content VARBINARY(MAX) NULL)");
                db.Execute("INSERT INTO " + t + " (Id) VALUES (1), (2)");

                var data = new byte[40000];
                new System.Random(1).NextBytes(data);
                // 40000 bytes and then one more byte are appended to row 1, so the column ends as
                // the data followed by 7.
                Assert.True(db.UploadStream(new MemoryStream(data), new DBStream(db, t, "Content", "Id = {0}", 1)));
                Assert.True(db.UploadStream(new MemoryStream(new byte[] { 7 }), new DBStream(db, t, "Content", "Id = {0}", 1)));

                Assert.Equal(data.Concat(new byte[] { 7 }), (byte[])db.GetScalar("SELECT Content FROM " + t + " WHERE Id = 1"));
                // Row 2's column is left untouched.
                Assert.Null(db.GetScalar("SELECT Content FROM " + t + " WHERE Id = 2"));

                var closed = new MemoryStream(data);
                closed.Dispose();
                // A disposed source stream makes UploadStream return false instead of throwing.
                Assert.False(db.UploadStream(closed, new DBStream(db, t, "Content", "Id = {0}", 2)));
            }
        }
    }
}
