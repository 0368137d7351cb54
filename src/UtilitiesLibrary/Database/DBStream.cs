using System;

namespace UtilitiesLibrary.Database
{
    /// <summary>
    /// Appends bytes to one varbinary column of the rows that a where clause selects; a NULL
    /// value counts as empty.
    /// </summary>
    public class DBStream
    {
        private readonly SQLServer server;
        private readonly string sql;
        private readonly object[] pars;

        /// <param name="where">Condition with {0}-style placeholders for pars.</param>
        public DBStream(SQLServer server, string table, string column, string where, params object[] pars)
        {
            this.server = server;
            this.pars = pars ?? new object[0];
            // The chunk takes the placeholder after those of the where clause.
            this.sql = string.Format("UPDATE {0} SET {1} = ISNULL({1}, 0x) + {{{2}}} WHERE {3}", table, column, this.pars.Length, where);
        }

        /// <summary>
        /// Appends count bytes of buffer, from offset on, with one UPDATE.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            object[] values = new object[pars.Length + 1];
            pars.CopyTo(values, 0);

            byte[] chunk = new byte[count];
            Array.Copy(buffer, offset, chunk, 0, count);
            values[pars.Length] = chunk;

            server.Execute(sql, values);
        }
    }
}
