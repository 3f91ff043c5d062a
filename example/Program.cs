using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.AnalysisServices;
using CellSet = Microsoft.AnalysisServices.AdomdClient.CellSet;
using Position = Microsoft.AnalysisServices.AdomdClient.Position;
using AdomdConnection = Microsoft.AnalysisServices.AdomdClient.AdomdConnection;
using AdomdCommand = Microsoft.AnalysisServices.AdomdClient.AdomdCommand;
using VALRELIO.BI.Stubs;
using VALRELIO.Runtime.Metadata.Model.Function;

namespace VALRELIO.BI.Cube.Example
{
    /// <summary>
    /// Plays the library's caller: builds a small warehouse, describes a theme over it, runs the cube jobs and prints
    /// what the Analysis Services stand-in holds after each.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8731";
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
            ThemeInfo theme = SampleWarehouse.Theme();

            var cubeOper = new CubeOper(connection);
            cubeOper.Create(theme);
            Print("After Create", connection);

            var helper = new OlapHelper();
            helper.Connect(connection.MSOlapDBServer);
            helper.LinkDatabase(connection.MSOlapDBName);
            helper.LinkCube("Sales Analysis");
            helper.CreateComputeMeasure("Revenue");
            helper.UpdateCube();
            helper.ProcessCubeByFull();
            helper.Disconnect();
            using (new XmlaServer(connection.MSOlapDBServer))
            {
                Query("Data Source=" + connection.MSOlapDBServer + ";Catalog=" + connection.MSOlapDBName + ";User ID=example;Password=example", dwFile);
            }

            cubeOper.ProcessByData(theme);
            PrintStates("After ProcessByData", connection);
            cubeOper.ProcessByFull(theme);
            PrintStates("After ProcessByFull", connection);
            cubeOper.ProcessByAdd(theme);
            PrintStates("After ProcessByAdd", connection);
            cubeOper.ProcessByStructure(theme);
            PrintStates("After ProcessByStructure", connection);

            theme.Groups[0].Measures.Add(SampleWarehouse.Measure("MsrSalesCount", "Sales Count", "SalesId", AggregateFunction.Count, "#,##0"));
            cubeOper.Update(theme);
            Print("After Update with the measure Sales Count added", connection);
            cubeOper.Delete(theme);
            Print("After Delete", connection);
            new CubeOper(connection).Create(theme);
            Print("After Create again from a new CubeOper", connection);
            cubeOper.DeleteDataBase();
            Print("After DeleteDataBase", connection);
            Directory.Delete(dir, true);
            return 0;
        }

        /// <summary>
        /// Each DBASOlap job on the cube that Create built.
        /// </summary>
        public static void Query(string connectionString, string dwFile)
        {
            var olap = new DBASOlap(connectionString);
            const string cube = "Sales Analysis";
            Console.WriteLine("== DBASOlap through the XMLA endpoint");
            Console.WriteLine("GetCubeDefNames: " + string.Join(", ", olap.GetCubeDefNames()));
            foreach (MeasureEntity m in olap.GetAllMeasures(cube))
            {
                Console.WriteLine("GetAllMeasures: " + m.UniqueName + " group '" + m.MeasureGroup + "' folder '" + m.Folder + "'");
            }
            Console.WriteLine("GetAllMeasuresFolder: " + string.Join(", ", olap.GetAllMeasuresFolder(cube).Select(f => "'" + f + "'")));
            Console.WriteLine("GetDimensions: " + Names(olap.GetDimensions(cube)));
            Console.WriteLine("GetDimensionAttributes [Date]: " + Names(olap.GetDimensionAttributes(cube, "[Date]")));
            Console.WriteLine("GetDimensionHierarchies [Date]: " + Names(olap.GetDimensionHierarchies(cube, "[Date]")));
            Console.WriteLine("GetHierarchyLevels [Date].[Calendar]: " + Names(olap.GetHierarchyLevels(cube, "[Date].[Calendar]")));
            Console.WriteLine("GetLevelMembers [Date].[Calendar].[Year]: " + Names(olap.GetLevelMembers(cube, "[Date].[Calendar].[Year]")));
            Console.WriteLine("GetMemberChildren [Date].[Calendar].[Year].&[2024]: " + Names(olap.GetMemberChildren(cube, "[Date].[Calendar].[Year].&[2024]")));
            Console.WriteLine("GetLevelProperties [Date].[Calendar].[Day]: " + Names(olap.GetLevelProperties(cube, "[Date].[Calendar].[Day]")));
            ArrayList up = new ArrayList(), down = new ArrayList();
            olap.GetDrillAtt(cube, "[Date].[Month]", ref up, ref down);
            Console.WriteLine("GetDrillAtt [Date].[Month]: up " + string.Join(",", up.Cast<object>()) + " down " + string.Join(",", down.Cast<object>()));

            string byYear = "SELECT {[Measures].[Quantity], [Measures].[Amount], [Measures].[Revenue]} ON COLUMNS, [Date].[Calendar].[Year].Members ON ROWS FROM [" + cube + "]";
            Print("ExecuteDataTable by year", olap.ExecuteDataTable(byYear));
            using (var sqlite = new SqliteConnection("Data Source=" + dwFile))
            {
                sqlite.Open();
                var table = new DataTable();
                table.Load(new SqliteCommand("SELECT d.Year, SUM(s.Quantity) AS Quantity, SUM(s.Amount) AS Amount, SUM(s.Quantity) * SUM(s.Amount) AS Revenue"
                    + " FROM Sales s JOIN DimDate d ON d.DateKey = s.DateKey GROUP BY d.Year ORDER BY d.Year", sqlite).ExecuteReader());
                Print("The same by SQL over the warehouse", table);
            }
            Print("ExecuteDataTable of the measures", olap.ExecuteDataTable("SELECT [Measures].Members ON 0 FROM [" + cube + "]"));
            DataSet dataSet = olap.ExecuteDataSet(new List<string> { byYear, "SELECT [Product].[Categories].[Category].Members ON 0 FROM [" + cube + "]" });
            Print("ExecuteDataSet, second table", dataSet.Tables[1]);
            List<CellSet> list = olap.ExecuteCellSet(new List<string> { byYear });
            Console.WriteLine("ExecuteCellSet (list): " + list[0].Cells.Count + " cells, first " + list[0][0].FormattedValue);
            Dictionary<string, CellSet> byName = olap.ExecuteCellSet(new Dictionary<string, string> { { "categories", "SELECT [Product].[Categories].[Category].Members ON 0 FROM [" + cube + "]" } });
            CellSet categories = byName["categories"];
            Console.WriteLine("ExecuteCellSet (dictionary): " + string.Join(", ", categories.Axes[0].Positions.Cast<Position>().Select((p, i) => p.Members[0].Caption + " " + categories[i].FormattedValue)));
            // A member reads its children through the connection of its cellset, so that one stays open here.
            using (var adomd = new AdomdConnection(connectionString))
            {
                adomd.Open();
                CellSet years = new AdomdCommand(byYear, adomd).ExecuteCellSet();
                var members = years.Axes[1].Positions.Cast<Position>().ToDictionary(p => p.Members[0].UniqueName, p => p.Members[0]);
                Console.WriteLine("GetChildrenCount: " + string.Join(", ", olap.GetChildrenCount(members).Select(c => c.Key + " " + c.Value)));
            }
            Console.WriteLine("ExecuteNonQuery (Process): " + olap.ExecuteNonQuery("<Process xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>SalesDB</DatabaseID>"
                + "<CubeID>SalesTheme</CubeID></Object><Type>ProcessFull</Type></Process>"));
        }

        private static string Names(List<AttribEntity> items)
        {
            return string.Join(", ", items.Select(a => a.Name + " " + a.UniqueName + (a.ParentLevel == null ? "" : " (level " + a.ParentLevel + ")")));
        }

        private static void Print(string title, DataTable table)
        {
            Console.WriteLine(title + ":");
            Console.WriteLine("  | " + string.Join(" | ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows) Console.WriteLine("  | " + string.Join(" | ", row.ItemArray));
        }

        public static void PrintStates(string title, MSOlapConnection connection)
        {
            Console.WriteLine("== " + title);
            var server = new Server();
            server.Connect(connection.MSOlapDBServer);
            Database db = server.Databases.GetByName(connection.MSOlapDBName);
            foreach (Dimension d in db.Dimensions) Console.WriteLine("  Dimension " + d.Name + " " + State(d));
            foreach (Microsoft.AnalysisServices.Cube c in db.Cubes)
            {
                Console.WriteLine("  Cube " + c.Name + " " + State(c));
                foreach (MeasureGroup g in c.MeasureGroups)
                {
                    Console.WriteLine("    MeasureGroup " + g.Name + " " + State(g));
                    foreach (Partition p in g.Partitions) Console.WriteLine("      Partition " + p.Name + " " + State(p));
                }
            }
        }

        public static void Print(string title, MSOlapConnection connection)
        {
            Console.WriteLine("== " + title);
            var server = new Server();
            server.Connect(connection.MSOlapDBServer);
            foreach (Database db in server.Databases)
            {
                Console.WriteLine("Database " + db.Name + " (ID " + db.ID + ")");
                foreach (RelationalDataSource ds in db.DataSources)
                {
                    Console.WriteLine("  DataSource " + ds.Name + ": " + ds.ConnectionString + " [" + ds.ManagedProvider + "]");
                }
                foreach (DataSourceView dsv in db.DataSourceViews)
                {
                    Console.WriteLine("  DataSourceView " + dsv.Name + " (ID " + dsv.ID + ") on " + dsv.DataSourceID);
                    foreach (DataTable t in dsv.Schema.Tables)
                    {
                        Console.WriteLine("    Table " + t.TableName + ": " + string.Join(", ", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName + " " + c.DataType.Name)));
                    }
                    foreach (DataRelation r in dsv.Schema.Relations)
                    {
                        Console.WriteLine("    Relation " + r.RelationName + ": " + r.ChildTable.TableName + "." + r.ChildColumns[0].ColumnName + " -> " + r.ParentTable.TableName + "." + r.ParentColumns[0].ColumnName);
                    }
                }
                foreach (Dimension d in db.Dimensions)
                {
                    Console.WriteLine("  Dimension " + d.Name + " (ID " + d.ID + ", " + d.Type + ") " + State(d));
                    foreach (DimensionAttribute a in d.Attributes)
                    {
                        Console.WriteLine("    Attribute " + a.Name + " (ID " + a.ID + ") " + a.Usage + " " + a.Type + " order " + a.OrderBy
                            + " key " + string.Join(",", a.KeyColumns.Select(Column)) + (a.NameColumn == null ? "" : " name " + Column(a.NameColumn))
                            + (a.AttributeRelationships.Count == 0 ? "" : " related " + string.Join(",", a.AttributeRelationships.Select(r => r.AttributeID))));
                    }
                    foreach (Hierarchy h in d.Hierarchies)
                    {
                        Console.WriteLine("    Hierarchy " + h.Name + " (ID " + h.ID + "): " + string.Join(" > ", h.Levels.Select(l => l.Name + "[" + l.SourceAttributeID + "]")));
                    }
                }
                foreach (Microsoft.AnalysisServices.Cube c in db.Cubes)
                {
                    Console.WriteLine("  Cube " + c.Name + " (ID " + c.ID + ") " + State(c));
                    Console.WriteLine("    Dimensions: " + string.Join(", ", c.Dimensions.Select(cd => cd.Name)));
                    foreach (MdxScript script in c.MdxScripts)
                    {
                        Console.WriteLine("    MdxScript " + script.Name + ": " + string.Join(" ", script.Commands.Select(cmd => cmd.Text)));
                    }
                    foreach (MeasureGroup g in c.MeasureGroups)
                    {
                        Console.WriteLine("    MeasureGroup " + g.Name + " (ID " + g.ID + ") " + State(g));
                        foreach (RegularMeasureGroupDimension gd in g.Dimensions)
                        {
                            Console.WriteLine("      Dimension " + gd.CubeDimensionID + " by " + string.Join(",", gd.Attributes.Select(a => a.AttributeID + "=" + string.Join(",", a.KeyColumns.Select(Column)))));
                        }
                        foreach (Measure m in g.Measures)
                        {
                            Console.WriteLine("      Measure " + m.Name + " (ID " + m.ID + ") " + m.AggregateFunction + "(" + Column(m.Source) + ") format " + m.FormatString);
                        }
                        foreach (Partition p in g.Partitions)
                        {
                            Console.WriteLine("      Partition " + p.Name + ": " + p.Source.QueryDefinition + " " + State(p));
                        }
                    }
                }
                foreach (Role r in db.Roles)
                {
                    Console.WriteLine("  Role " + r.Name + ": " + string.Join(",", r.Members.Select(m => m.Name))
                        + string.Concat(db.DatabasePermissions.Where(p => p.RoleID == r.ID).Select(p => " permission read " + p.Read + ", process " + p.Process + ", administer " + p.Administer)));
                }
            }
            server.Disconnect();
        }

        private static string Column(DataItem item)
        {
            return item.TableID + "." + item.ColumnID;
        }

        private static string State(ProcessableMajorObject o)
        {
            return o.State == AnalysisState.Processed ? "processed " + o.LastProcessed.ToString("yyyy-MM-dd HH:mm:ss.fff") : "unprocessed";
        }
    }
}
