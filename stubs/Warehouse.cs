// Part of the Analysis Services stand-in: how the stand-in server reads the data warehouse, through a database's
// data source and data source view, with the OleDb stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using Microsoft.AnalysisServices;

namespace VALRELIO.BI.Stubs
{
    public static class Warehouse
    {
        /// <summary>Reads the given columns (all, when none are given) of a view table, computed columns by their expression.</summary>
        public static DataTable Read(DataSourceView dsv, string tableId, params string[] columns)
        {
            DataTable table = dsv.Schema.Tables[tableId];
            if (table == null) throw new InvalidOperationException("The data source view has no table '" + tableId + "'.");
            IEnumerable<string> names = columns.Length > 0 ? columns : table.Columns.Cast<DataColumn>().Select(c => c.ColumnName);
            string select = string.Join(", ", names.Select(n =>
            {
                DataColumn c = table.Columns[n];
                object expression = c == null ? null : c.ExtendedProperties["ComputedColumnExpression"];
                return expression != null ? "(" + expression + ") AS [" + n + "]" : "[" + n + "]";
            }));
            string dbTable = (table.ExtendedProperties["DbTableName"] as string) ?? tableId;
            RelationalDataSource ds = ((Database)dsv.Parent).DataSources[dsv.DataSourceID];
            return Run(ds, "SELECT " + select + " FROM [dbo].[" + dbTable + "]");
        }

        /// <summary>Runs a query binding's query through its data source.</summary>
        public static DataTable Query(Database database, QueryBinding binding)
        {
            return Run(database.DataSources[binding.DataSourceID], binding.QueryDefinition);
        }

        public static void CheckColumn(DataTable rows, string column)
        {
            if (!rows.Columns.Contains(column)) throw new InvalidOperationException("The column '" + column + "' was not found in '" + rows.TableName + "'.");
        }

        private static DataTable Run(RelationalDataSource ds, string sql)
        {
            using (var connection = new OleDbConnection(ds.ConnectionString))
            {
                var rows = new DataTable(sql);
                new OleDbDataAdapter(sql, connection).Fill(rows);
                return rows;
            }
        }
    }
}
