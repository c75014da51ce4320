using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace Lanravio.Objetos
{
    /// <summary>
    /// Writes to the MS Access portfolio database (PPMAccessDB) with the connection string the
    /// dialog read it with (password included), one connection a call. Values always go as parameters.
    /// </summary>
    public static class AccesBD
    {
        static OleDbConnection Open(string connectionString)
        {
            OleDbConnection conn = new OleDbConnection(connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Appends every row to the table; the DataTable's column names are the table's columns.
        /// The rows go in one transaction, so a failing row leaves the table unchanged.
        /// </summary>
        public static void insertOleDB(string connectionString, DataTable rows, string tableName)
        {
            string[] columns = rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            string sql = "INSERT INTO [" + tableName + "] ([" + string.Join("], [", columns) + "]) VALUES (" + string.Join(", ", columns.Select(c => "?")) + ")";
            using (OleDbConnection conn = Open(connectionString))
            using (OleDbTransaction transaction = conn.BeginTransaction())
            {
                foreach (DataRow row in rows.Rows)
                {
                    using (OleDbCommand command = new OleDbCommand(sql, conn, transaction))
                    {
                        foreach (string column in columns)
                        {
                            OleDbParameter parameter = command.Parameters.AddWithValue("@" + column, row[column]);
                            // Access rejects the default DBTimeStamp type for dates with fractions of a second.
                            if (row[column] is DateTime) parameter.OleDbType = OleDbType.Date;
                        }
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows. OleDb binds parameters by position, so the names
        /// must come in the order they appear in the SQL.
        /// </summary>
        public static void executeOleDB_NoResults(string connectionString, string sql, string[] paramNames, object[] values)
        {
            using (OleDbConnection conn = Open(connectionString))
            using (OleDbCommand command = new OleDbCommand(sql, conn))
            {
                for (int i = 0; i < paramNames.Length; i++)
                    command.Parameters.AddWithValue(paramNames[i], values[i] ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }
    }
}
