using System;
using System.Net;
using System.Net.Sockets;
using VALRELIO.BI.Cube.Example;
using VALRELIO.BI.Stubs;

namespace VALRELIO.BI.Cube.Tests
{
    /// <summary>
    /// The example's cube with the tests' Orders group, built by CubeOper with a computed measure and a measure in a display folder, served by the
    /// XMLA endpoint on a free loopback port, and a DBASOlap over it.
    /// </summary>
    public sealed class OlapFixture : IDisposable
    {
        public const string Cube = "Sales Analysis";
        public readonly MSOlapConnection Connection = TestWarehouse.NewConnection(SampleWarehouse.Script + TestWarehouse.OrdersScript);
        public readonly ThemeInfo Theme = TestWarehouse.AllKindsTheme();
        public readonly string ConnectionString;
        public readonly DBASOlap Olap;
        private readonly XmlaServer endpoint;

        public OlapFixture()
        {
            // Port 0 makes the OS choose a free loopback port. The listener is stopped so that the
            // XMLA endpoint can bind to that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Connection.MSOlapDBServer = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            new CubeOper(Connection).Create(Theme);
            var helper = new OlapHelper();
            helper.Connect(Connection.MSOlapDBServer);
            helper.LinkDatabase(Connection.MSOlapDBName);
            helper.LinkView(Cube);
            helper.LinkCube(Cube);
            helper.LinkGroup("Sales");
            // Adds a Max measure over the Amount column with format "0.0" in the Money folder,
            // which is what the DBASOlap measure tests expect.
            helper.CreateMeasure("Sales", "Amount", "MsrMaxAmount", "Max Amount", "", "0.0", "Money", Microsoft.AnalysisServices.AggregationFunction.Max);
            helper.CreateComputeMeasure("Revenue", "[Measures].[Quantity] * [Measures].[Amount]");
            helper.UpdateCube();
            // Processing is needed because queries against an unprocessed cube are refused.
            helper.ProcessCubeByFull();
            endpoint = new XmlaServer(Connection.MSOlapDBServer);
            ConnectionString = "Data Source=" + Connection.MSOlapDBServer + ";Catalog=" + Connection.MSOlapDBName + ";User ID=test;Password=test";
            Olap = new DBASOlap(ConnectionString);
        }

        public void Dispose()
        {
            endpoint.Dispose();
        }
    }
}
