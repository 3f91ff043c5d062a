/*
 * Runs the sample end to end. It builds a SQLite warehouse in a fresh temporary folder and creates
 * the cube from the theme through CubeOper. Then, while an XMLA server listens on a local port, it
 * sends one MDX query through DBASOlap and prints the header and each row.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using VALRELIO.BI.Stubs;

namespace VALRELIO.BI.Cube.Example
{
    /// <summary>
    /// Plays the library's caller once: builds a small warehouse, creates the cube of a theme over it and queries the
    /// cube through the XMLA endpoint of the Analysis Services stand-in.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8731";
            // A GUID in N format (32 hex digits, no dashes) keeps each run's folder apart from
            // others.
            string dir = Path.Combine(Path.GetTempPath(), "valrelio-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dwFile = Path.Combine(dir, "warehouse.db");
            SampleWarehouse.Create(dwFile, SampleWarehouse.Script);

            var connection = new MSOlapConnection
            {
                DSName = "Warehouse",
                DWConnecting = "Provider=SQLOLEDB;Data Source=" + dwFile,
                MSOlapDBServer = "http://127.0.0.1:" + port + "/",
                MSOlapDBName = "SalesDB"
            };
            new CubeOper(connection).Create(SampleWarehouse.Theme());

            // The server is disposed at the end of this block, before the folder is deleted. An
            // exception inside the block skips the deletion below and leaves the folder in place.
            using (new XmlaServer(connection.MSOlapDBServer))
            {
                var olap = new DBASOlap("Data Source=" + connection.MSOlapDBServer + ";Catalog=" + connection.MSOlapDBName + ";User ID=example;Password=example");
                // Puts both measures on columns and every member of the Year level of the Calendar
                // hierarchy on rows. The sample data holds the years 2023 and 2024.
                DataTable table = olap.ExecuteDataTable("SELECT {[Measures].[Quantity], [Measures].[Amount]} ON COLUMNS, [Date].[Calendar].[Year].Members ON ROWS FROM [Sales Analysis]");
                Console.WriteLine(string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in table.Rows) Console.WriteLine(string.Join(" | ", row.ItemArray));
            }
            Directory.Delete(dir, true);
            return 0;
        }
    }
}
