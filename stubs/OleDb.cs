// Stand-in for System.Data.OleDb, whose calls work on Windows only: the members that OlapHelper and the Analysis
// Services stand-in call, handing on to Microsoft.Data.Sqlite. The connection string's Data Source names the data
// warehouse's SQLite file (SQL Server in production); that file is attached as schema dbo, so [dbo].[Table] resolves.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType { BigInt, Integer, SmallInt, Double, Single, Numeric, Boolean, Date, WChar, Binary }

    public class OleDbConnection : SqliteConnection
    {
        public OleDbConnection(string connectionString) : base(ToSqlite(connectionString)) { }

        private static string ToSqlite(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            builder.Remove("Provider");
            builder["Pooling"] = "False";
            return builder.ConnectionString;
        }

        public override void Open()
        {
            base.Open();
            using (SqliteCommand attach = CreateCommand())
            {
                attach.CommandText = "ATTACH DATABASE $file AS dbo";
                attach.Parameters.AddWithValue("$file", DataSource);
                attach.ExecuteNonQuery();
            }
        }
    }

    public class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            SelectCommand = new SqliteCommand(selectCommandText, selectConnection);
        }
    }
}
