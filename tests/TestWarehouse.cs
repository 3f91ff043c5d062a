/*
 * Builds test fixtures: a warehouse file created from a SQL script, a connection that points at
 * that file under a uniquely named server, a theme whose extra group spans three dimension kinds,
 * and a lookup of the matching database on a server. NewConnection comes first, because Database
 * only reads the server and database names that a connection carries.
 */
using System;
using System.IO;
using Microsoft.AnalysisServices;
using VALRELIO.BI.Cube.Example;
using VALRELIO.Runtime.Metadata.Model.BI;

namespace VALRELIO.BI.Cube.Tests
{
    /// <summary>
    /// A warehouse file and a server of the tests' own, built through the example's classes.
    /// </summary>
    public static class TestWarehouse
    {
        /// <summary>Tables for the enum, data-dictionary and parent-child dimensions, and a fact table over them.</summary>
        public const string OrdersScript = @"
CREATE TABLE Channel (ChannelId INTEGER PRIMARY KEY, SYS_DISPLAY TEXT);
CREATE TABLE Region (SYS_KEY INTEGER PRIMARY KEY, SYS_DISPLAY TEXT, SYS_PERENTKEY INTEGER);
CREATE TABLE Dept (SYS_KEY INTEGER PRIMARY KEY, DeptName TEXT, SYS_PERENTKEY INTEGER);
CREATE TABLE Orders (OrderId INTEGER PRIMARY KEY, ChannelId INTEGER REFERENCES Channel(ChannelId),
  RegionKey INTEGER REFERENCES Region(SYS_KEY), DeptKey INTEGER REFERENCES Dept(SYS_KEY), Cost REAL);
INSERT INTO Channel VALUES (1, 'Shop'), (2, 'Web');
INSERT INTO Region VALUES (1, 'North', NULL), (2, 'Harbin', 1), (3, 'South', NULL);
INSERT INTO Dept VALUES (10, 'Head office', NULL), (11, 'Sales dept', 10);
INSERT INTO Orders VALUES (1, 1, 2, 11, 10.0), (2, 2, 3, 10, 5.5), (3, 2, 2, 11, 2.5);
";

        /// <summary>
        /// Each call creates a new file and a new server name, so separate tests never share a
        /// warehouse or server.
        /// </summary>
        public static MSOlapConnection NewConnection(string script)
        {
            // The Guid "N" format gives 32 hex digits with no hyphens, which makes each file name
            // unique in the temp folder.
            string file = Path.Combine(Path.GetTempPath(), "valrelio-test-" + Guid.NewGuid().ToString("N") + ".db");
            // The file is created before the connection refers to it, so the connection string
            // names an existing file.
            SampleWarehouse.Create(file, script);
            return new MSOlapConnection
            {
                DSName = "Warehouse",
                DWConnecting = "Provider=SQLOLEDB;Data Source=" + file,
                MSOlapDBServer = "test-server-" + Guid.NewGuid().ToString("N"),
                MSOlapDBName = "SalesDB"
            };
        }

        /// <summary>The theme with a second group over Orders, by the enum, data-dictionary and parent-child dimensions.</summary>
        public static ThemeInfo AllKindsTheme()
        {
            // Starts from the example's theme, so its existing groups stay and the Orders group is
            // appended after them.
            ThemeInfo theme = SampleWarehouse.Theme();
            DimInfo channel = SampleWarehouse.Dim("ChannelDim", "Channel", DimType.Enum, SampleWarehouse.Level("LvChannel", "Channel", "Channel", "ChannelId", "SYS_DISPLAY"));
            DimInfo region = SampleWarehouse.Dim("RegionDim", "Region", DimType.DataDict, SampleWarehouse.Level("LvRegion", "Region", "Region", "SYS_KEY", "SYS_DISPLAY"));
            DimInfo dept = SampleWarehouse.Dim("DeptDim", "Dept", DimType.Paternity, SampleWarehouse.Level("LvDept", "Department", "Dept", "DeptCode", "DeptName"));
            GroupInfo orders = SampleWarehouse.Group("OrdersGroup", "Orders", "Orders", channel, region, dept);
            // Max keeps the largest cost per cell; for example, the Web channel has orders 2 and
            // 3, so it shows 5.5 rather than their sum of 8.0.
            orders.Measures.Add(SampleWarehouse.Measure("MsrCost", "Cost", "Cost", VALRELIO.Runtime.Metadata.Model.Function.AggregateFunction.Max, "0.0"));
            theme.Groups.Add(orders);
            return theme;
        }

        public static Database Database(MSOlapConnection connection)
        {
            var server = new Server();
            // Connects by the server name stored in the connection, so the same connection object
            // is needed here.
            server.Connect(connection.MSOlapDBServer);
            // The server is not disconnected here, and the returned Database stays reachable
            // through it.
            return server.Databases.GetByName(connection.MSOlapDBName);
        }
    }
}
