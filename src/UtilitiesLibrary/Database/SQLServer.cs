/*
 * Wraps one lazily created SqlConnection with helpers that build parameterized commands, read
 * results into DataTables or streamed DataRows, fetch scalars, run statements, call stored
 * procedures and insert or update single rows. Commands built here are bound to that connection
 * and, while one is active, to the current transaction. Nested BeginTransaction calls become
 * savepoints, which EndTransaction unwinds in reverse order, so each Begin needs exactly one End.
 * Positional "{0}" placeholders in SQL text are rewritten to "@p0", "@p1"… parameters, and
 * FixCommand wraps parameter values into SqlTypes before they run. RequestPage rewrites a query to
 * return one page and can count its total rows first, and Dispose runs registered callbacks, such
 * as dropping temp tables from CreateTempTable, before releasing the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.Serialization;
using System.IO;
using System.Text;
using UtilitiesLibrary.Data;
using System.Threading;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

namespace UtilitiesLibrary.Database
{
    /// <summary>
    /// Instance state (connection, transaction and savepoint stack, stored-procedure parameter
    /// cache, dispose callbacks) lives in plain fields with no locking; the only lock is in
    /// FillSchema, around an adapter that may be shared through the web cache.
    /// </summary>
    public class SQLServer : IDisposable
    {
        /// <summary>
        /// Matches a "\n" not preceded by "\r", or a "\r" not followed by "\n". Replacing each
        /// match with "\r\n" turns "a\nb\rc\r\nd" into "a\r\nb\r\nc\r\nd"; the existing "\r\n" is
        /// left alone because neither lookaround matches inside it.
        /// </summary>
        private static readonly Regex UnixOrMacEndLine = new Regex(@"((?<!\r)\n|\r(?!\n))", RegexOptions.Compiled);

        /// <summary>
        /// Holds the one real SqlTransaction plus the names of the savepoints that nested
        /// BeginTransaction calls created; ListSave.Count is how many levels are open above the
        /// outermost one.
        /// </summary>
        private class InternalTransaction
        {
            public SqlTransaction Transaction { get; set; }
            public List<string> ListSave { get; set; }

            public InternalTransaction()
            {
                ListSave = new List<string>();
            }
        }

        /// <summary>
        /// SetValue adds this prefix to any parameter name that lacks it.
        /// </summary>
        public const string Prefix = "@";

        private const string NameSystem = "System";

        private readonly string name;
        /// <summary>
        /// UTC time of the last read of Connection or of a non-null Transaction; the constructor
        /// also sets it.
        /// </summary>
        private DateTime lastAccess;
        private const int connectionTimeout = 15;

        /// <summary>
        /// Seconds given to each command by getCommand and FixCommand; it defaults to 60 through
        /// the backing field.
        /// </summary>
        public int CommandTimeout
        {
            get { return commandTimeout; }
            set { commandTimeout = value; }
        }

        public string Name
        {
            get { return name; }
        }

        public DateTime LastAccess
        {
            get { return lastAccess; }
        }

        /// <summary>
        /// Creates the SqlConnection on first read but does not open it; Open, getCommand and
        /// Execute open it when it is closed. Every read refreshes LastAccess.
        /// </summary>
        public SqlConnection Connection
        {
            get
            {
                if (connection == null)
                {
                    connection = new SqlConnection(ConnectionString);
                }
                lastAccess = DateTime.UtcNow;

                return connection;
            }
        }

        /// <summary>
        /// Null when no transaction is active. Otherwise it is the outermost SqlTransaction, the
        /// same object at every nesting level, because the inner levels are only savepoints on it.
        /// </summary>
        public SqlTransaction Transaction
        {
            get
            {
                if (transaction == null)
                    return null;

                lastAccess = DateTime.UtcNow;

                return transaction.Transaction;
            }
        }

        public string ConnectionString
        {
            get { return connectionString; }
        }

        /// <summary>
        /// When true (the constructor's default), SetValue trims spaces, CR, LF and tabs from both
        /// ends of string values. Only SetValue applies this; positional parameters from GetCommand
        /// are passed as they are.
        /// </summary>
        public bool TrimStringsOnSetValue
        {
            get;
            set;
        }

        /// <summary>
        /// When true (the constructor's default), SetValue rewrites lone "\n" and "\r" in strings
        /// to "\r\n". It runs after trimming, so line ends removed by the trim are not converted.
        /// </summary>
        public bool ConvertUnixAndMacEndLines
        {
            get;
            set;
        }

        private int commandTimeout = 60;

        /// <summary>
        /// Characters removed from both ends of strings when TrimStringsOnSetValue is on.
        /// </summary>
        private char[] trimChars = new char[] { ' ', '\r', '\n', '\t' };

        private SqlConnection connection;
        private InternalTransaction transaction;

        private readonly string connectionString;

        /// <summary>
        /// Callbacks from AddOnBeforeDispose. Null until the first one is registered, and set back
        /// to null as CallOnBeforeDispose drains it.
        /// </summary>
        private List<Action> onBeforeDispose;

        /// <summary>
        /// Sets the string-handling defaults and the first LastAccess; the public constructor then
        /// supplies the connection string.
        /// </summary>
        private SQLServer(string nombre)
        {
            this.name = nombre;
            this.connectionString = null;
            this.TrimStringsOnSetValue = true;
            this.ConvertUnixAndMacEndLines = true;
            this.lastAccess = DateTime.UtcNow;
        }

        /// <summary>
        /// Releases a connection still held when the object is collected and swallows any exception
        /// so finalization cannot throw. It neither runs the dispose callbacks nor touches the
        /// transaction.
        /// </summary>
        ~SQLServer()
        {
            try
            {
                if (connection != null)
                {
                    connection.Dispose();
                    connection = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The name becomes the prefix of transaction and savepoint names. The connection string is
        /// not used until Connection is first read.
        /// </summary>
        public SQLServer(string nombre, string CadenaDeConexion)
            : this(nombre)
        {
            this.connectionString = CadenaDeConexion;
        }

        #region Trans & Common

        /// <summary>
        /// A Broken connection is closed first because it cannot be opened straight from that
        /// state; a Closed one is then opened. On an already open connection only the wait loop
        /// runs, and it ends at once.
        /// </summary>
        public void Open()
        {
            SqlConnection conn = Connection;

            if (conn.State == ConnectionState.Broken)
                conn.Close();

            if (conn.State == ConnectionState.Closed)
                conn.Open();

            // Polls every 10 ms while the state reports Connecting, so callers get a connection
            // that has finished opening.
            while (conn.State == ConnectionState.Connecting)
                Thread.Sleep(10);
        }

        public void SetValue(SqlCommand command, string name, object value)
        {
            if (!name.StartsWith(Prefix))
                name = Prefix + name;

            if (value is string)
            {
                if (TrimStringsOnSetValue)
                    value = (value as string).Trim(trimChars);

                if (ConvertUnixAndMacEndLines)
                    value = UnixOrMacEndLine.Replace(value as string, "\r\n");
            }

            if (value == null)
                command.Parameters.AddWithValue(name, DBNull.Value).IsNullable = true;
            else
                command.Parameters.AddWithValue(name, value);
        }

        /// <summary>
        /// Starts a level at Serializable isolation.
        /// </summary>
        public void BeginTransaction()
        {
            this.BeginTransaction(IsolationLevel.Serializable);
        }

        /// <summary>
        /// The first call opens the connection and starts a real transaction named Name + ".X".
        /// Each later call while it is active saves a savepoint named Name + "." + current depth:
        /// with Name "db" the first nested call saves "db.0" and the next one "db.1". The isolation
        /// level only takes effect on the outermost call.
        /// </summary>
        public void BeginTransaction(IsolationLevel iso)
        {
            if (this.Transaction == null)
            {
                this.Open();
                this.transaction = new InternalTransaction();
                this.transaction.Transaction = this.Connection.BeginTransaction(iso, this.Name + ".X");
            }
            else
            {
                string nombre = this.Name + "." + this.transaction.ListSave.Count.ToString();
                this.transaction.Transaction.Save(nombre);
                this.transaction.ListSave.Add(nombre);
            }
        }

        /// <summary>
        /// Ending without a flag rolls back the current level.
        /// </summary>
        public void EndTransaction()
        {
            this.EndTransaction(false);
        }

        /// <summary>
        /// Needs an active transaction, otherwise this.transaction is null and the call throws
        /// NullReferenceException. With ok true an inner level only pops its savepoint name and
        /// makes no server call, so its work waits for the outermost commit; the outermost level
        /// commits and forgets the transaction. With ok false an inner level rolls back to its
        /// savepoint and the outermost one rolls back everything. Example: Begin, Begin, End(true),
        /// End(false) discards the inner work as well.
        /// </summary>
        public void EndTransaction(bool ok)
        {
            if (ok)
            {
                if (this.transaction.ListSave.Count == 0)
                {
                    this.transaction.Transaction.Commit();
                    this.transaction.Transaction.Dispose();
                    this.transaction = null;
                }
                else
                {
                    this.transaction.ListSave.RemoveAt(this.transaction.ListSave.Count - 1);
                }
            }
            else
            {
                try
                {
                    if (this.transaction.ListSave.Count == 0)
                    {
                        this.transaction.Transaction.Rollback();
                        this.transaction.Transaction.Dispose();
                        this.transaction = null;
                    }
                    else
                    {
                        // Rolling back to the newest savepoint undoes only the work done since the
                        // matching BeginTransaction; the outer transaction stays open.
                        this.transaction.Transaction.Rollback(this.transaction.ListSave[this.transaction.ListSave.Count - 1]);
                        this.transaction.ListSave.RemoveAt(this.transaction.ListSave.Count - 1);
                    }
                }
                catch (InvalidOperationException)
                {
                    // The transaction has already ended, for example with its connection: this
                    // level is let go all the same, and the outermost one forgets the transaction.
                    if (this.transaction.ListSave.Count == 0)
                        this.transaction = null;
                    else
                        this.transaction.ListSave.RemoveAt(this.transaction.ListSave.Count - 1);
                }
            }
        }
        #endregion

        #region Adaptadores

        /// <summary>
        /// Gives a command with harmless placeholder text, for callers such as AppendTempTable that
        /// set CommandText later.
        /// </summary>
        public SqlCommand GetCommand()
        {
            return getCommand("SELECT 1 AS CommandText_NotSet", null);
        }

        public SqlCommand GetCommand(string SQL)
        {
            return getCommand(SQL, null);
        }

        public SqlCommand GetCommand(string SQL, params object[] pars)
        {
            return getCommand(SQL, pars);
        }

        private SqlCommand getCommand(string SQL, object[] pars)
        {
            string[] parNames = null;

            if (pars != null && pars.Length > 0)
            {
                parNames = new string[pars.Length];

                for (int i = 0; i < parNames.Length; i++)
                    parNames[i] = "@p" + i;

                SQL = string.Format(SQL, parNames);
            }

            if (Connection.State == ConnectionState.Closed)
                Connection.Open();

            SqlCommand command = new SqlCommand(SQL, Connection, Transaction);
            command.CommandTimeout = this.CommandTimeout;

            if (pars != null && pars.Length > 0)
            {
                for (int i = 0; i < parNames.Length; i++)
                {
                    if (pars[i] == null)
                        command.Parameters.AddWithValue(parNames[i], DBNull.Value).IsNullable = true;
                    else
                        command.Parameters.AddWithValue(parNames[i], pars[i]);
                }
            }

            // Applies the timeout again, attaches the transaction if the command lacks one, and
            // wraps parameter values into SqlTypes.
            FixCommand(command);

            return command;
        }

        /// <summary>
        /// The adapter's select reads at most one row of the named table, whose name is
        /// concatenated into the text as given.
        /// </summary>
        public SqlDataAdapter GetAdapterTable(string Tabla)
        {
            return new SqlDataAdapter(GetCommand("SELECT TOP 1 * FROM " + Tabla));
        }

        public SqlDataAdapter GetAdapterQuery(string SQL)
        {
            return new SqlDataAdapter(getCommand(SQL, null));
        }

        public SqlDataAdapter GetAdapterQuery(string SQL, params object[] pars)
        {
            return new SqlDataAdapter(getCommand(SQL, pars));
        }

        /// <summary>
        /// Runs the text with no placeholder formatting, so braces in it are kept, and disposes the
        /// adapter after filling.
        /// </summary>
        public DataTable Select(string Consulta)
        {
            DataTable output = new DataTable();
            SqlDataAdapter sqlAdapter = GetAdapterQuery(Consulta);
            sqlAdapter.Fill(output);
            sqlAdapter.Dispose();
            return output;
        }

        /// <summary>
        /// Same as the paged overload with no page.
        /// </summary>
        public DataTable Select(string sql, params object[] par)
        {
            return Select(sql, null, par);
        }

        public DataTable Select(string sql, RequestPage requestPage, params object[] par)
        {
            SqlCommand comm = this.getCommand(sql, par);
            return Select(comm, requestPage);
        }

        /// <summary>
        /// With a page, and TotalItems not yet set while CalculateTotalItems is on, a clone of the
        /// command, keeping its parameters, runs the count query and stores the result in
        /// TotalItems. Later calls with the same page object then skip counting. The original
        /// command's text is then replaced with the paged form, in the OFFSET/FETCH shape since
        /// GetSQL's mode2008 defaults to false, so the caller's command is changed.
        /// </summary>
        public DataTable Select(SqlCommand command, RequestPage requestPage)
        {
            if (requestPage != null)
            {
                if (!requestPage.TotalItems.HasValue && requestPage.CalculateTotalItems)
                {
                    var clonedCommand = command.Clone();
                    clonedCommand.CommandText = requestPage.GetCount(command.CommandText);
                    // GetScalar disposes the clone after running it; the original command is
                    // untouched by that.
                    requestPage.TotalItems = Convert.ToInt32(GetScalar(clonedCommand));
                }

                var sql = requestPage.GetSQL(command.CommandText);
                command.CommandText = sql;
            }

            return this.Select(command);
        }

        /// <summary>
        /// Fills a new table through a temporary adapter, which is disposed before the table is
        /// returned.
        /// </summary>
        public DataTable Select(SqlCommand command)
        {
            DataTable output = new DataTable();
            var adapter = new SqlDataAdapter(command);
            adapter.Fill(output);
            adapter.Dispose();
            return output;
        }

        /// <summary>
        /// An iterator: nothing runs until enumeration starts, and the reader stays open until
        /// enumeration ends or the enumerator is disposed, holding the connection meanwhile.
        /// ExecuteReader needs an open connection, which commands from getCommand already have. The
        /// schema is built from the reader's field names and types; each row yielded belongs to
        /// that table but is never added to its Rows.
        /// </summary>
        public IEnumerable<DataRow> SelectSecuential(SqlCommand command, bool singleRow)
        {
            var flags = CommandBehavior.SingleResult;

            if (singleRow)
                flags |= CommandBehavior.SingleRow;

            using (SqlDataReader reader = command.ExecuteReader(flags))
            {
                // An empty result yields no rows and builds no schema.
                if (!reader.HasRows)
                    yield break;

                DataTable schema = new DataTable("Table");

                int count = reader.FieldCount;
                for (int i = 0; i < count; i++)
                {
                    var column = new DataColumn(reader.GetName(i))
                    {
                        AllowDBNull = true
                    };

                    Type type = reader.GetFieldType(i);
                    if (type != null)
                        column.DataType = type;

                    // DateTime values in this table are marked as UTC.
                    if (column.DataType == typeof(DateTime))
                        column.DateTimeMode = DataSetDateTime.Utc;

                    schema.Columns.Add(column);
                }

                while (reader.Read())
                {
                    // NewRow gives a detached row: row.Table exposes the columns, but the table's
                    // Rows collection stays empty.
                    DataRow row = schema.NewRow();
                    for (int i = 0; i < count; i++)
                        row[i] = reader.GetValue(i);

                    yield return row;
                }
            }
        }

        public IEnumerable<DataRow> SelectSecuential(SqlCommand command)
        {
            return this.SelectSecuential(command, false);
        }

        /// <summary>
        /// No placeholder formatting is applied to this text.
        /// </summary>
        public IEnumerable<DataRow> SelectSecuential(string sql)
        {
            var command = this.GetCommand(sql);
            return SelectSecuential(command);
        }

        public IEnumerable<DataRow> SelectSecuential(string sql, params object[] par)
        {
            var command = this.GetCommand(sql, par);
            return SelectSecuential(command);
        }

        public IEnumerable<DataRow> SelectSecuential(string sql, RequestPage requestPage, params object[] par)
        {
            var command = this.GetCommand(sql, par);
            return this.SelectSecuential(command, requestPage);
        }

        /// <summary>
        /// Counting and the rewrite of CommandText happen at call time, because this method is not
        /// itself an iterator; only reading the page waits for enumeration.
        /// </summary>
        public IEnumerable<DataRow> SelectSecuential(SqlCommand command, RequestPage requestPage)
        {
            if (requestPage != null)
            {
                if (!requestPage.TotalItems.HasValue && requestPage.CalculateTotalItems)
                {
                    var clonedCommand = command.Clone();
                    clonedCommand.CommandText = requestPage.GetCount(command.CommandText);
                    requestPage.TotalItems = Convert.ToInt32(GetScalar(clonedCommand));
                }

                var sql = requestPage.GetSQL(command.CommandText);
                command.CommandText = sql;
            }

            return this.SelectSecuential(command);
        }

        /// <summary>
        /// Text runs as it is, with no placeholder formatting.
        /// </summary>
        public DataRow SelectOne(string sql)
        {
            return this.SelectOne(this.GetCommand(sql));
        }

        public DataRow SelectOne(string sql, params object[] pars)
        {
            return this.SelectOne(this.GetCommand(sql, pars));
        }

        /// <summary>
        /// Returns the first row or null when there are none. Returning from inside foreach
        /// disposes the enumerator, which closes the reader; the command itself is not disposed
        /// here.
        /// </summary>
        public DataRow SelectOne(SqlCommand command)
        {
            foreach (var row in this.SelectSecuential(command))
                return row;

            return null;
        }

        /// <summary>
        /// Loads the named table's columns, types and key into output through an adapter selecting
        /// at most one row. The adapter is cached only when an HttpContext is present; otherwise a
        /// new one is built on every call.
        /// </summary>
        public void FillSchema(string table, DataTable output)
        {
            // The key combines the connection string's hash with the table name, so equal
            // connection strings share cached adapters.
            string key = "Schema." + Connection.ConnectionString.GetHashCode().ToString() + "." + table;

            SqlDataAdapter adapter = null;

            if (System.Web.HttpContext.Current != null)
                adapter = System.Web.HttpContext.Current.Cache[key] as SqlDataAdapter;

            // Inside a transaction a fresh adapter is always built; the new one then replaces the
            // cached entry for 30 minutes.
            if (adapter == null || Transaction != null)
            {
                adapter = new SqlDataAdapter("SELECT TOP 1 * FROM " + table, Connection);

                if (System.Web.HttpContext.Current != null)
                    System.Web.HttpContext.Current.Cache.Insert(key, adapter, null, DateTime.UtcNow.AddMinutes(30), System.Web.Caching.Cache.NoSlidingExpiration);
            }

            // A cached adapter may come from another instance or request, so it runs locked, on
            // this instance's connection and transaction.
            lock (adapter)
            {
                adapter.SelectCommand.Connection = Connection;
                adapter.SelectCommand.Transaction = Transaction;
                adapter.FillSchema(output, SchemaType.Mapped);
            }
        }

        /// <summary>
        /// A null parameter array means the text is not run through string.Format.
        /// </summary>
        public object GetScalar(string SQL)
        {
            return GetScalar(SQL, null);
        }

        public T GetScalar<T>(string SQL)
        {
            return GetScalar<T>(SQL, null);
        }

        /// <summary>
        /// Goes through GetScalar(SqlCommand), which disposes the command it built.
        /// </summary>
        public object GetScalar(string SQL, params object[] Par)
        {
            object o = GetScalar(GetCommand(SQL, Par));
            if (o == DBNull.Value)
                return null;
            else
                return o;
        }

        public T GetScalar<T>(string SQL, params object[] Par)
        {
            return GetScalar<T>(GetCommand(SQL, Par));
        }

        /// <summary>
        /// Returns null for a null command, and for a DBNull result or no rows, where ExecuteScalar
        /// itself returns null. The command is disposed in finally even when the query throws, so
        /// it cannot be reused afterwards.
        /// </summary>
        public object GetScalar(SqlCommand command)
        {
            try
            {
                if (command == null)
                    return null;

                object o = command.ExecuteScalar();
                if (o == DBNull.Value)
                    return null;
                else
                    return o;
            }
            finally
            {
                if (command != null)
                    command.Dispose();
            }
        }

        /// <summary>
        /// A null result gives default(T), for example 0 for int. An assignable value is cast; any
        /// other IConvertible goes through Convert.ChangeType, so a long 5 requested as int comes
        /// back as 5. Anything else is cast directly and throws InvalidCastException when the types
        /// do not fit.
        /// </summary>
        public T GetScalar<T>(SqlCommand command)
        {
            T output = default(T);
            object value = GetScalar(command);

            if (value != null)
            {
                Type valueType = value.GetType();
                Type targetType = typeof(T);

                if (valueType == targetType || targetType.IsAssignableFrom(valueType))
                    return (T)value;
                else if (value is IConvertible)
                    return (T)Convert.ChangeType(value, typeof(T));
                else
                    return (T)value;
            }

            return output;
        }

        public int GetCount(string tabla, string where, params object[] Par)
        {
            if (String.IsNullOrEmpty(where.Trim()))
                return Convert.ToInt32(GetScalar(string.Format("SELECT COUNT(*) FROM {0}", tabla)));
            else
                return Convert.ToInt32(GetScalar(string.Format("SELECT COUNT(*) FROM {0} WHERE {1}", tabla, where), Par));
        }

        /// <summary>
        /// Wraps the query as "SELECT CASE WHEN EXISTS (...) THEN 1 ELSE 0 END", so the result is
        /// true only when the inner query yields at least one row. Placeholders in SQL are still
        /// formatted into parameters.
        /// </summary>
        public bool Exists(string SQL, params object[] pars)
        {
            StringBuilder sb = new StringBuilder(SQL.Length + 64);
            sb.Append("SELECT CASE WHEN EXISTS (");
            sb.Append(SQL);
            sb.Append(") THEN 1 ELSE 0 END");

            using (SqlCommand command = this.GetCommand(sb.ToString(), pars))
            {
                return Convert.ToInt32(GetScalar(command)) == 1;
            }
        }

        /// <summary>
        /// A null parameter array leaves the text unformatted.
        /// </summary>
        public int Execute(string SQL)
        {
            return Execute(SQL, null);
        }

        /// <summary>
        /// A null command returns 0. A closed connection is opened, and the result is
        /// ExecuteNonQuery's count of affected rows, which is -1 for statements that report none.
        /// The command is disposed in finally.
        /// </summary>
        public int Execute(SqlCommand command)
        {
            if (command == null)
                return 0;

            FixCommand(command);

            try
            {
                if (command.Connection.State == ConnectionState.Closed)
                    command.Connection.Open();

                return command.ExecuteNonQuery();
            }
            finally
            {
                command.Dispose();
            }
        }

        public int Execute(string SQL, params object[] pars)
        {
            SqlCommand command = getCommand(SQL, pars);

            try
            {
                return Execute(command);
            }
            finally
            {
                if (command != null)
                    command.Dispose();
            }
        }

        public object GetIdentity(string tableName)
        {
            return GetScalar("SELECT IDENT_CURRENT({0})", tableName);
        }

        /// <summary>
        /// Null and DBNull values become DBNull with IsNullable set; the listed CLR types are
        /// wrapped in their SqlTypes, and any other value is left as it is. Running this twice on
        /// one command, as getCommand followed by Execute does, changes nothing the second time,
        /// because wrapped values match none of the CLR type checks.
        /// </summary>
        private void FixCommand(SqlCommand command)
        {
            command.CommandTimeout = commandTimeout;

            if (Transaction != null && command.Transaction == null)
                command.Transaction = Transaction;

            foreach (SqlParameter param in command.Parameters)
            {
                if (param.Value != null && param.Value != DBNull.Value)
                {
                    if (param.Value is bool)
                        param.Value = new System.Data.SqlTypes.SqlBoolean((param.Value as bool?) ?? false);
                    else if (param.Value is string)
                        param.Value = new System.Data.SqlTypes.SqlString(param.Value as string);
                    else if (param.Value is byte)
                        param.Value = new System.Data.SqlTypes.SqlByte((param.Value as byte?) ?? 0);
                    else if (param.Value is short)
                        param.Value = new System.Data.SqlTypes.SqlInt16((param.Value as short?) ?? 0);
                    else if (param.Value is int)
                        param.Value = new System.Data.SqlTypes.SqlInt32((param.Value as int?) ?? 0);
                    else if (param.Value is long)
                        param.Value = new System.Data.SqlTypes.SqlInt64((param.Value as long?) ?? 0);
                    else if (param.Value is decimal)
                        param.Value = new System.Data.SqlTypes.SqlDecimal((param.Value as decimal?) ?? 0);
                    else if (param.Value is double)
                        param.Value = new System.Data.SqlTypes.SqlDouble((param.Value as double?) ?? 0);
                    else if (param.Value is float)
                        param.Value = new System.Data.SqlTypes.SqlSingle((param.Value as float?) ?? 0);
                    else if (param.Value is Guid)
                        param.Value = new System.Data.SqlTypes.SqlGuid(((param.Value as Guid?) ?? Guid.Empty));
                    else if (param.Value is DateTime)
                    {
                        // Values outside the range SqlDateTime accepts are clamped to its ends, so
                        // DateTime.MinValue is stored as SqlDateTime.MinValue instead of throwing.
                        DateTime dt = (param.Value as DateTime?) ?? DateTime.MinValue;

                        if (dt < System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                            dt = System.Data.SqlTypes.SqlDateTime.MinValue.Value;

                        if (dt > System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                            dt = System.Data.SqlTypes.SqlDateTime.MaxValue.Value;

                        // Local times are converted to UTC; Utc and Unspecified values are stored
                        // unchanged.
                        if (dt.Kind == DateTimeKind.Local)
                            param.Value = new System.Data.SqlTypes.SqlDateTime(dt.ToUniversalTime());
                        else
                            param.Value = new System.Data.SqlTypes.SqlDateTime(dt);
                    }
                    else if (param.Value is byte[])
                        param.Value = new System.Data.SqlTypes.SqlBinary(((byte[])param.Value) ?? new byte[0]);
                }
                else
                {
                    param.Value = DBNull.Value;
                    param.IsNullable = true;
                }
            }
        }
        #endregion


        #region Stored Procedures
        /// <summary>
        /// Parameter rows per stored-procedure name, filled on first use and kept for the life of
        /// this instance.
        /// </summary>
        private Dictionary<string, DataTable> columnsOfStoredProcedure;

        public DataTable Call(string storedProcedure)
        {
            Dictionary<string, object> output;
            return Call(storedProcedure, null, out output, null);
        }

        public DataTable Call(string storedProcedure, params object[] pars)
        {
            Dictionary<string, object> output;
            return Call(storedProcedure, null, out output, pars);
        }

        public DataTable Call(string storedProcedure, out Dictionary<string, object> output, params object[] pars)
        {
            return Call(storedProcedure, null, out output, pars);
        }

        /// <summary>
        /// A return-value parameter is always added here, so output exists and holds "return" after
        /// the call.
        /// </summary>
        public object Call(string storedProcedure, SqlDbType typeReturn)
        {
            Dictionary<string, object> output;

            Call(storedProcedure, typeReturn, out output, null);

            if (output.ContainsKey("return"))
                return output["return"];

            return null;
        }

        public DataTable Call(string storedProcedure, SqlDbType? typeReturn, out Dictionary<string, object> output, params object[] pars)
        {
            bool hasOutput = false;
            output = null;

            SqlCommand command = new SqlCommand(storedProcedure, Connection, Transaction);
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = storedProcedure;

            SqlParameter param;

            // Example: a procedure declaring @Id int and @Total int OUTPUT, called with (5, null),
            // returns its result set and output["Total"].
            DataTable spCols = GetColumnsOfStoredProcedure(storedProcedure);

            if ((pars == null ? 0 : pars.Length) != (spCols == null ? 0 : spCols.Rows.Count))
            {
                columnsOfStoredProcedure.Remove(storedProcedure);
                spCols = GetColumnsOfStoredProcedure(storedProcedure);

                if ((pars == null ? 0 : pars.Length) != (spCols == null ? 0 : spCols.Rows.Count))
                    throw new InvalidOperationException("The parameter list does not match in the definition of the Stored Procedure");
            }

            if (spCols != null)
            {
                for (int p = 0; p < spCols.Rows.Count; p++)
                {
                    DataRow row = spCols.Rows[p];

                    // The catalog type code is mapped through xTypeDictionary; an unknown code
                    // falls back to Variant. The precision column is used as the parameter size.
                    int xtype = (row["Type"] as byte?) ?? 0;
                    SqlDbType type;

                    if (xTypeDictionary.ContainsKey(xtype))
                        type = xTypeDictionary[xtype];
                    else
                        type = SqlDbType.Variant;

                    param = new SqlParameter(row["ParamName"] as string, type, (row["NivelPrec"] as short?) ?? 0);
                    command.Parameters.Add(param);

                    if (((row["IsOutParam"] as int?) ?? 0) != 0)
                    {
                        param.Direction = ParameterDirection.InputOutput;
                        hasOutput = true;
                    }
                    else
                    {
                        param.Direction = ParameterDirection.Input;
                    }

                    // pars is not null here: spCols has rows and the count check above matched
                    // pars against them.
                    param.Value = pars[p] ?? DBNull.Value;
                }
            }

            if (typeReturn != null)
            {
                // The return value gets a fixed size of 4000.
                param = new SqlParameter("@return", typeReturn.Value, 4000);
                command.Parameters.Add(param);
                param.Direction = ParameterDirection.ReturnValue;
                hasOutput = true;
            }

            DataTable table = new DataTable();

            SqlDataAdapter adapter = new SqlDataAdapter(command);
            adapter.Fill(table);

            if (hasOutput)
            {
                output = new Dictionary<string, object>();

                foreach (SqlParameter p in command.Parameters)
                {
                    if (p.Direction == ParameterDirection.Output ||
                        p.Direction == ParameterDirection.InputOutput ||
                        p.Direction == ParameterDirection.ReturnValue)
                        output.Add(p.ParameterName.Substring(1), p.Value);
                }
            }

            return table;
        }

        /// <summary>
        /// The catalog query compares only the object name, with type 'P', and orders by colid so
        /// rows follow declaration order. An empty result is cached as well; Call evicts an entry
        /// only when the counts do not match.
        /// </summary>
        private DataTable GetColumnsOfStoredProcedure(string storedProcedure)
        {
            if (columnsOfStoredProcedure == null)
                columnsOfStoredProcedure = new Dictionary<string, DataTable>();

            DataTable spCols;

            if (columnsOfStoredProcedure.ContainsKey(storedProcedure))
            {
                spCols = columnsOfStoredProcedure[storedProcedure];
            }
            else
            {
                spCols = this.Select("SELECT dbo.syscolumns.name AS ParamName, dbo.syscolumns.isoutparam AS IsOutParam, dbo.syscolumns.xtype AS Type, dbo.syscolumns.prec AS NivelPrec FROM dbo.sysobjects INNER JOIN dbo.syscolumns ON dbo.syscolumns.id = dbo.sysobjects.id WHERE (dbo.sysobjects.name = {0}) AND (dbo.sysobjects.xtype = 'P') ORDER BY dbo.syscolumns.colid", storedProcedure);
                columnsOfStoredProcedure.Add(storedProcedure, spCols);
            }

            return spCols;
        }

        // https://docs.microsoft.com/en-us/sql/relational-databases/system-tables/syscolumns-transact-sql
        private static readonly Dictionary<int, SqlDbType> xTypeDictionary = new Dictionary<int, SqlDbType>
        {
            { 0, SqlDbType.Variant },       //sql_variant
            { 34, SqlDbType.Image },        //image
            { 35, SqlDbType.Text },         //text
            { 36, SqlDbType.UniqueIdentifier },
            { 48, SqlDbType.TinyInt },
            { 52, SqlDbType.SmallInt },
            { 56, SqlDbType.Int },          //int
            { 58, SqlDbType.SmallDateTime },
            { 59, SqlDbType.Real },
            { 60, SqlDbType.Money },
            { 61, SqlDbType.DateTime },     //datetime
            { 62, SqlDbType.Float },
            { 98, SqlDbType.Variant },      //sql_variant
            { 99, SqlDbType.NText },        //ntext
            { 104, SqlDbType.Bit },         //bit
            { 106, SqlDbType.Decimal },     //decimal
            { 122, SqlDbType.SmallMoney },
            { 127, SqlDbType.BigInt },
            { 173, SqlDbType.Binary },      //binary
            { 175, SqlDbType.Char },        //char
            { 165 /* 0xa5 */, SqlDbType.VarBinary }, //varbinary
            { 167, SqlDbType.VarChar },     //varchar
            { 189, SqlDbType.Timestamp },   //timestamp
            { 231, SqlDbType.NVarChar },    //nvarchar
            {239, SqlDbType.NChar},
        };

        #endregion

        /// <summary>
        /// True only when a connection exists and is neither Broken nor Closed, so Connecting,
        /// Open, Executing and Fetching all count as connected.
        /// </summary>
        public bool Connected
        {
            get { return connection == null || connection.State == ConnectionState.Broken || connection.State == ConnectionState.Closed ? false : true; }
        }

        public int InsertRow(DataRow fila, string tabla)
        {
            bool primero;
            var command = new SqlCommand();
            StringBuilder sb = new StringBuilder();

            // A row whose table has no name first gets its columns and key loaded from the
            // database table.
            if (String.IsNullOrEmpty(fila.Table.TableName))
                FillSchema(tabla, fila.Table);
            // The SQL names the table as the caller does; the row's table name stands in for none.
            string tableName = String.IsNullOrEmpty(tabla) ? fila.Table.TableName : tabla;

            command.Connection = this.Connection;
            if (Transaction != null)
                command.Transaction = this.Transaction;

            primero = false;
            sb.Append("SELECT COUNT(*) FROM ");
            sb.Append(tableName);
            sb.Append(" WHERE ");
            // Key columns are joined with AND: keys A and B give "WHERE A=@pA AND B=@pB".
            foreach (DataColumn col in fila.Table.PrimaryKey)
            {
                if (primero)
                    sb.Append(" AND ");
                sb.Append(col.ColumnName);
                sb.Append('=');
                sb.Append("@");
                sb.Append('p');
                sb.Append(col.ColumnName);
                command.Parameters.AddWithValue("@p" + col.ColumnName, fila[col]);
                primero = true;
            }

            command.CommandText = sb.ToString();
            command.CommandType = CommandType.Text;

            // COUNT(*) comes back as int; a null result compares false with 0 and leads to the
            // insert.
            int? count = command.ExecuteScalar() as int?;
            if (count > 0)
            {
                command = new SqlCommand();
                command.Connection = this.Connection;
                if (Transaction != null)
                    command.Transaction = this.Transaction;

                sb = new StringBuilder();
                sb.Append("UPDATE ");
                sb.Append(tableName);
                sb.Append(" SET ");

                primero = false;
                // Non-key columns are detected by name against the key list, giving, with key A,
                // "UPDATE T SET C=@pC, D=@pD WHERE A=@pA".
                foreach (DataColumn col in fila.Table.Columns)
                {
                    bool esPK = false;
                    foreach (DataColumn pk in fila.Table.PrimaryKey)
                        if (pk.ColumnName == col.ColumnName)
                        {
                            esPK = true;
                            break;
                        }

                    if (!esPK)
                    {
                        if (primero)
                            sb.Append(", ");

                        sb.Append(col.ColumnName);
                        sb.Append('=');
                        sb.Append("@");
                        sb.Append('p');
                        sb.Append(col.ColumnName);
                        command.Parameters.AddWithValue("@p" + col.ColumnName, fila[col]);
                        primero = true;
                    }
                }
                sb.Append(" WHERE ");

                primero = false;
                foreach (DataColumn col in fila.Table.PrimaryKey)
                {
                    if (primero)
                        sb.Append(" AND ");
                    sb.Append(col.ColumnName);
                    sb.Append('=');
                    sb.Append("@");
                    sb.Append('p');
                    sb.Append(col.ColumnName);
                    command.Parameters.AddWithValue("@p" + col.ColumnName, fila[col]);
                    primero = true;
                }
            }
            else
            {
                command = new SqlCommand();
                command.Connection = this.Connection;
                if (Transaction != null)
                    command.Transaction = this.Transaction;

                sb = new StringBuilder();
                // The insert lists every column, keys included, in table order: "INSERT INTO T(A,
                // C) VALUES (@pA, @pC)".
                sb.Append("INSERT INTO ");
                sb.Append(tableName);
                sb.Append('(');
                primero = false;
                foreach (DataColumn col in fila.Table.Columns)
                {
                    if (primero)
                        sb.Append(", ");
                    sb.Append(col.ColumnName);

                    primero = true;
                }

                sb.Append(") VALUES (");

                primero = false;
                foreach (DataColumn col in fila.Table.Columns)
                {
                    if (primero)
                        sb.Append(", ");
                    sb.Append("@");
                    sb.Append('p');
                    sb.Append(col.ColumnName);
                    command.Parameters.AddWithValue("@p" + col.ColumnName, fila[col]);
                    primero = true;
                }

                sb.Append(')');
            }

            command.CommandText = sb.ToString();
            command.CommandType = CommandType.Text;

            int numeroDeFilas = -1;
            // Any failure of the write yields -1 instead of an exception; the command is disposed
            // either way.
            try
            {
                numeroDeFilas = command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                numeroDeFilas = -1;
            }

            if (command != null)
                command.Dispose();

            return numeroDeFilas;
        }

        /// <summary>
        /// Copies source into target in chunks and returns false, without reading, only when source
        /// cannot be read. source.Length needs a seekable stream. The target is written to but
        /// neither flushed nor closed here.
        /// </summary>
        public bool UploadStream(Stream source, DBStream target)
        {
            if (!source.CanRead)
                return false;

            // Chunks are at most 16 KB and shrink to the stream's length for smaller streams. An
            // empty stream gives a zero-length buffer, Read returns 0, nothing is written and the
            // result is true.
            int chunkSize = (16 * 1024);
            if (source.Length < chunkSize)
                chunkSize = (int)source.Length;

            byte[] buffer = new byte[chunkSize];
            int count = 0;
            while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, count);
            }

            return true;
        }

        /// <summary>
        /// Renders a value as SQL literal text. Null and DBNull give NULL; strings are quoted with
        /// quotes doubled, so O'Neil becomes 'O''Neil'. Guids are uppercased and quoted, and bool
        /// gives 1 or 0. Numbers use the invariant culture, so 1.5 stays "1.5" in any culture.
        /// DateTime is quoted in the "yyyy-MM-dd HH:mm:ss.fff" pattern inside CONVERT with style
        /// 120. byte[] is prefixed with 0x. Any other type, decimal included, throws
        /// NotImplementedException.
        /// </summary>
        public static string EscapeValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return "NULL";
            else if (value is string)
                return "'" + (value as string).Replace("'", "''") + "'";
            else if (value is Guid)
                return EscapeValue(((Guid)value).ToString().ToUpper());
            else if (value is DateTime)
                return String.Format("CONVERT(DATETIME, {0}, 120)", EscapeValue(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff")));
            else if (value is TimeSpan)
                return EscapeValue(((TimeSpan)value).ToString());
            else if (value is long)
                return ((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is int)
                return ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is short)
                return ((short)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is byte)
                return ((byte)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is ulong)
                return ((ulong)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is uint)
                return ((uint)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is ushort)
                return ((ushort)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is sbyte)
                return ((sbyte)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is double)
                return ((double)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is float)
                return ((float)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (value is bool)
                return (bool)value ? "1" : "0";
            else if (value is byte[])
                return "0x" + Cryptography.ToHex((byte[])value);
            else
                throw new NotImplementedException("The type: \"" + value.GetType().ToString() + "\" it's not implemented to serialize as string.");
        }

        /// <summary>
        /// Creates a global "##" temp table with one NOT NULL column and fills it from list,
        /// returning the name with its "##" prefix. T must be string (NVARCHAR(256), optionally
        /// collated), Guid, int, long, DateTime or their nullable forms, otherwise
        /// NotImplementedException is thrown. With isUnique, a clustered key with IGNORE_DUP_KEY
        /// drops duplicates, so ["a", "a", "b"] stores two rows. Dropping the table is scheduled
        /// for Dispose, and errors there are ignored.
        /// </summary>
        public string CreateTempTable<T>(IEnumerable<T> list, bool isUnique, string columnName = "Item", string collation = null)
        {
            // The name combines the hash codes of the list object and of the current thread as
            // eight hex digits each, so the same list on the same thread maps to the same table.
            string tableNameRand = "T" + list.GetHashCode().ToString("X8") + Thread.CurrentThread.GetHashCode().ToString("X8");
            string tableName = "##" + tableNameRand;
            // "missing" is true when OBJECT_ID returns NULL, that is when the table does not exist
            // yet; only then is it created, filled and scheduled for dropping.
            bool missing = GetScalar("SELECT OBJECT_ID('tempdb.." + tableName + "')") == null;

            // When the table already exists it is returned as it is, with no new rows added.
            if (missing)
            {
                // create temp table
                string columnType = "";

                if (typeof(T) == typeof(string))
                {
                    columnType = "NVARCHAR(256)";
                    if (collation != null)
                        columnType += " COLLATE " + collation;
                }
                else if (typeof(T) == typeof(Guid) || typeof(T) == typeof(Guid?))
                    columnType = "UNIQUEIDENTIFIER";
                else if (typeof(T) == typeof(int) || typeof(T) == typeof(int?))
                    columnType = "INT";
                else if (typeof(T) == typeof(long) || typeof(T) == typeof(long?))
                    columnType = "BIGINT";
                else if (typeof(T) == typeof(DateTime) || typeof(T) == typeof(DateTime?))
                    columnType = "DATETIME";
                else throw new NotImplementedException(typeof(T).FullName);

                // With the default column and isUnique this runs "CREATE TABLE ##Tx (Item INT NOT
                // NULL, CONSTRAINT PK_Tx_Item PRIMARY KEY CLUSTERED (Item) WITH (...))", where Tx
                // is the generated name.
                this.Execute(String.Format("CREATE TABLE {0} ({1} {2} NOT NULL" + (isUnique ? ", CONSTRAINT PK_{3}_{1} PRIMARY KEY CLUSTERED ({1}) WITH (IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)" : "") + ")", tableName, columnName, columnType, tableNameRand));

                this.AddOnBeforeDispose(delegate
                {
                    try
                    {
                        Execute("DROP TABLE " + tableName + ";");
                    }
                    catch
                    {
                    }
                });

                AppendTempTable<T>(tableName, columnName, list);
            }

            return tableName;
        }

        public void AppendTempTable<T>(string tableName, string columnName, IEnumerable<T> dataToInsert)
        {
            StringBuilder sb = new StringBuilder(250);

            SqlCommand command = null;
            int rowCount = 0;

            bool first = false;
            foreach (var item in dataToInsert)
            {
                if (item != null)
                {
                    if (command == null)
                    {
                        // Each batch starts with a fresh command and a cleared builder; the
                        // placeholder text is replaced just before execution.
                        command = this.GetCommand();
                        sb.Clear();
                        sb.Append("INSERT INTO ");
                        sb.Append(tableName);
                        sb.Append("(" + columnName + ") VALUES ");
                        first = false;
                    }

                    if (first)
                    {
                        sb.Append(", ");
                    }
                    else
                        first = true;

                    string parName = "@p" + rowCount.ToString();
                    this.SetValue(command, parName, item);
                    sb.Append("(");
                    sb.Append(parName);
                    sb.Append(")");

                    rowCount++;

                    // A full batch runs at once, and resetting rowCount restarts parameter names
                    // at @p0 for the next command.
                    if (rowCount >= 1000)
                    {
                        command.CommandText = sb.ToString();
                        this.Execute(command);
                        command = null;
                        rowCount = 0;
                    }
                }
            }

            // Sends the last partial batch; when the count is an exact multiple of 1000 the loop
            // has already sent everything and rowCount is 0 here.
            if (rowCount > 0)
            {
                command.CommandText = sb.ToString();
                this.Execute(command);
            }
        }

        #region Listeners

        /// <summary>
        /// Callbacks run in registration order when Dispose is called.
        /// </summary>
        public void AddOnBeforeDispose(Action action)
        {
            if (this.onBeforeDispose == null)
                this.onBeforeDispose = new List<Action>();

            this.onBeforeDispose.Add(action);
        }

        /// <summary>
        /// Each pass detaches the list before running it, so callbacks registered by a running
        /// callback land in a new list that the next pass picks up. The loop ends when a pass
        /// leaves nothing new, and null entries are skipped.
        /// </summary>
        private void CallOnBeforeDispose()
        {
            List<Action> list;

            while ((list = this.onBeforeDispose) != null)
            {
                this.onBeforeDispose = null;

                foreach (var action in list)
                    action?.Invoke();
            }
        }

        #endregion

        #region Disposable

        /// <summary>
        /// Disposes the active transaction first, which discards any uncommitted work, then runs
        /// the callbacks and finally disposes the connection and forgets it.
        /// </summary>
        public void Dispose()
        {
            if (this.Transaction != null)
                this.Transaction.Dispose();

            this.CallOnBeforeDispose();

            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        #endregion

        /// <summary>
        /// Describes one page of a query. Only Page, ItemsPerPage and CalculateTotalItems are
        /// data-contract members, so ItemsPerPageOffset and TotalItems are not serialized.
        /// </summary>
        [DataContract]
        public class RequestPage
        {
            [DataMember]
            public int Page { get; set; }

            [DataMember]
            public int ItemsPerPage { get; set; }

            /// <summary>
            /// Extra rows added to the fetch size without moving the offset: ItemsPerPage 20 with
            /// an offset of 1 fetches 21 rows.
            /// </summary>
            public int ItemsPerPageOffset { get; set; }

            /// <summary>
            /// Page is 1-based, and page 0 is treated like page 1. Page 3 with 20 items per page
            /// gives 40.
            /// </summary>
            public int Offset
            {
                get
                {
                    if (this.Page == 0)
                        return 0;

                    return (this.Page - 1) * this.ItemsPerPage;
                }
            }

            [DataMember]
            public bool CalculateTotalItems { get; set; }

            /// <summary>
            /// Filled by the paged Select and SelectSecuential when counting is on; once set, it is
            /// not counted again.
            /// </summary>
            public int? TotalItems { get; set; }

            /// <summary>
            /// Captures each SELECT, with its leading whitespace, and the whitespace or DISTINCT
            /// after it, so GetSQL can insert a TOP after every SELECT, subqueries included.
            /// </summary>
            private static Regex SelectReplace = new Regex(@"(\s*?SELECT)(\s+(?:DISTINCT\s+)?)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            /// <summary>
            /// Where the query already had its own TOP n, removes the inserted TOP and keeps TOP n
            /// with its leading whitespace.
            /// </summary>
            private static Regex DoubleTopReplace = new Regex(@"(TOP 9223372036854775807)(\s+TOP\s+\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

            /// <summary>
            /// By default the query is wrapped as a derived table with "ORDER BY (SELECT NULL)
            /// OFFSET … FETCH NEXT …": Page 3, 20 items and offset 0 give OFFSET 40 ROWS FETCH NEXT
            /// 20 ROWS ONLY. With mode2008 the query becomes a CTE numbered with ROW_NUMBER, and
            /// rows are kept BETWEEN Offset+1 and Offset+ItemsPerPage+ItemsPerPageOffset, 41 to 60
            /// in the same example, with an extra RowNumber column.
            /// </summary>
            internal string GetSQL(string sql, bool mode2008 = false)
            {
                if (mode2008)
                {
                    StringBuilder sb = new StringBuilder(sql.Length + 250);

                    // "SELECT TOP 5 a" becomes "SELECT TOP 9223372036854775807 TOP 5 a" here and
                    // then "SELECT  TOP 5 a" after the next replacement, while a query with no TOP
                    // keeps the inserted one. SQL Server accepts an ORDER BY inside a CTE only
                    // together with TOP.
                    var sqlWithTop = SelectReplace.Replace(sql, "$1$2TOP 9223372036854775807 ");
                    sqlWithTop = DoubleTopReplace.Replace(sqlWithTop, "$2");
                    sqlWithTop = sqlWithTop.Replace('\t', ' ');

                    sb.AppendLine("WITH queryPaginated AS");
                    sb.AppendLine("(");
                    sb.AppendLine(sqlWithTop);
                    sb.AppendLine(")");
                    sb.AppendLine("SELECT * FROM");
                    sb.AppendLine("(");
                    sb.AppendLine("    SELECT *, ROW_NUMBER() OVER (ORDER BY (SELECT NULL)) AS RowNumber FROM queryPaginated");
                    sb.AppendLine(") queryPaginatedFinal");
                    sb.AppendLine(" WHERE queryPaginatedFinal.RowNumber BETWEEN ");
                    sb.Append((Offset + 1).ToString());
                    sb.Append(" AND ");
                    sb.Append((Offset + 1 + (ItemsPerPage - 1) + ItemsPerPageOffset).ToString());

                    return sb.ToString();
                }
                else
                {
                    StringBuilder sb = new StringBuilder(sql.Length + 200);

                    sb.AppendLine("SELECT queryPaginatedFinal.* FROM");
                    sb.AppendLine("(");
                    sb.AppendLine(sql);
                    sb.AppendLine(") queryPaginatedFinal");
                    sb.AppendLine("ORDER BY (SELECT NULL)");
                    sb.Append("OFFSET ");
                    sb.Append(Offset.ToString());
                    sb.Append(" ROWS FETCH NEXT ");
                    sb.Append((ItemsPerPage + ItemsPerPageOffset).ToString());
                    sb.AppendLine(" ROWS ONLY");

                    return sb.ToString();
                }
            }

            /// <summary>
            /// Gives only the clause, with a leading space, for appending to a query that already
            /// has the ORDER BY that OFFSET requires. Page 2 with 10 items gives " OFFSET 10 ROWS
            /// FETCH NEXT 10 ROWS ONLY".
            /// </summary>
            public string GetOffsetXFetchYSQL()
            {
                int fetch = ItemsPerPage + ItemsPerPageOffset;
                return string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", Offset, fetch);
            }

            /// <summary>
            /// Wraps the query as a derived table and counts its rows into a column named TOTAL.
            /// </summary>
            internal string GetCount(string sql)
            {
                StringBuilder sb = new StringBuilder(sql.Length + 64);

                sb.AppendLine("SELECT COUNT(*) AS TOTAL FROM");
                sb.AppendLine("(");
                sb.AppendLine(sql);
                sb.AppendLine(") queryEncapsulatedFinal");

                return sb.ToString();
            }

            /// <summary>
            /// Joins page, size, the offset when it is not zero, and YT or NT for counting: Page 2,
            /// 20 items, offset 0, counting on gives "[2,20,YT]", and with offset 1 "[2,20,1,YT]".
            /// </summary>
            public override string ToString()
            {
                return string.Format("[{0}]", string.Join(",", new string[] {
                    this.Page.ToString(),
                    this.ItemsPerPage.ToString(),
                    this.ItemsPerPageOffset == 0 ? null : this.ItemsPerPageOffset.ToString(),
                    this.CalculateTotalItems ? "YT" : "NT"
                }.Where(x => x != null)));
            }
        }
    }
}
