using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.AnalysisServices;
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
            return 0;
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
