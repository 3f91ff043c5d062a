/*
 * Drives OlapHelper directly against a database that CubeOper built from the sample theme. Each
 * test gets its own connection, a helper connected to the server and linked to the database, and a
 * fresh build. The helper keeps the object it last linked at each step (data source, view,
 * dimension, hierarchy, cube, group, role), and later calls act on those links, so Link calls come
 * before the calls that change children. Definitions reach the server through the Update calls,
 * and the tests read them back with TestWarehouse.Database.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using Microsoft.AnalysisServices;
using VALRELIO.BI.Cube.Example;
using Xunit;

namespace VALRELIO.BI.Cube.Tests
{
    /// <summary>
    /// OlapHelper's public calls beyond CubeOper's, on a cube that CubeOper built, read back from a new connection.
    /// </summary>
    public class OlapHelperTests
    {
        private readonly MSOlapConnection connection = TestWarehouse.NewConnection(SampleWarehouse.Script);
        private readonly OlapHelper helper = new OlapHelper();

        public OlapHelperTests()
        {
            new CubeOper(connection).Create(SampleWarehouse.Theme());
            helper.Connect(connection.MSOlapDBServer);
            helper.LinkDatabase(connection.MSOlapDBName);
        }

        [Fact]
        public void DataSourceAndViewAreLinkedCreatedOnceAndDeleted()
        {
            // An existing data source name gives false.
            Assert.False(helper.CreateDataSource("Warehouse", "Data Source=other.db"));
            // The provider part is removed from the stored connection string, and sqloledb maps to
            // the System.Data.SqlClient managed provider.
            Assert.True(helper.CreateDataSource("Second", "provider=sqloledb;Data Source=x;Initial Catalog=DW"));
            RelationalDataSource second = TestWarehouse.Database(connection).DataSources.GetByName("Second");
            Assert.Equal("Data Source=x;Initial Catalog=DW", second.ConnectionString);
            Assert.Equal("System.Data.SqlClient", second.ManagedProvider);

            Assert.True(helper.LinkDataSource("Warehouse"));
            // The view already exists from Create, so CreateView returns false.
            Assert.False(helper.CreateView("Sales Analysis", "SalesTheme", connection.DWConnecting, new List<string> { "Sales" }));
            Assert.True(helper.LinkView("Sales Analysis"));
            helper.DeleteView("Sales Analysis");
            helper.DeleteDataSource("Second");

            // After the deletes, linking either object fails.
            Assert.False(helper.LinkView("Sales Analysis"));
            Assert.False(helper.LinkDataSource("Second"));
            Assert.False(TestWarehouse.Database(connection).DataSourceViews.ContainsName("Sales Analysis"));
            Assert.False(helper.LinkDatabase("NoSuchDatabase"));
        }

        [Fact]
        public void ARepeatedViewRelationGetsAUniqueName()
        {
            Assert.True(helper.LinkView("Sales Analysis"));
            // Create has already made FK_Sales_DimDate, so this relation becomes
            // FK_Sales_DimDate1. The next clash appends to that name, giving FK_Sales_DimDate12.
            helper.CreateViewRelation("Sales", "SalesId", "DimDate", "DateKey");
            helper.CreateViewRelation("Sales", "Quantity", "DimDate", "DateKey");

            DataSet schema = TestWarehouse.Database(connection).DataSourceViews.GetByName("Sales Analysis").Schema;
            Assert.Equal("SalesId", schema.Relations["FK_Sales_DimDate1"].ChildColumns[0].ColumnName);
            Assert.Equal("Quantity", schema.Relations["FK_Sales_DimDate12"].ChildColumns[0].ColumnName);
        }

        [Fact]
        public void LevelsAndHierarchiesAreAddedToALinkedDimensionAndDeleted()
        {
            // A helper that was never connected refuses to create a level.
            Assert.False(new OlapHelper().CreateLevel("Year", "LvYear", "DimDate", "Year", "Year"));
            Assert.False(helper.LinkDim("NoSuchDimension"));
            Assert.False(helper.CreateDim("Date", "DateDim"));

            Assert.True(helper.LinkView("Sales Analysis"));
            Assert.True(helper.LinkDim("Date"));
            Assert.True(helper.CreateLevel("Day Name", "LvDayName", "DimDate", "Day", "Day"));
            // Hierarchy levels are given by level name. LinkHie then moves the current hierarchy
            // to Calendar.
            Assert.True(helper.CreateHie("Years", "YearsHie", new List<string> { "Year" }));
            Assert.True(helper.LinkHie("Calendar"));
            Assert.True(helper.CreateHie("Years", "YearsHie", new List<string> { "Day Name" }));
            // Without levels the same call returns false.
            Assert.False(helper.CreateHie("Years", "YearsHie"));
            Assert.True(helper.LinkHie("Calendar"));
            // Removes Day from the linked Calendar hierarchy, leaving Year and Month.
            helper.DeleteHieLevel("Day");
            helper.UpdateDim();

            Dimension date = TestWarehouse.Database(connection).Dimensions.GetByName("Date");
            Assert.Equal(new[] { "LvYear", "LvDayName" }, date.Hierarchies.GetByName("Years").Levels.Select(l => l.SourceAttributeID));
            Assert.Equal(new[] { "Year", "Month" }, date.Hierarchies.GetByName("Calendar").Levels.Select(l => l.Name));
            // A level created this way gets Regular usage.
            Assert.Equal(AttributeUsage.Regular, date.Attributes["LvDayName"].Usage);

            helper.DeleteHie("Years");
            helper.DeleteLevel("Day Name");
            Assert.False(date.Hierarchies.ContainsName("Years"));
            Assert.False(date.Attributes.ContainsName("Day Name"));

            helper.DeleteDim("Date");
            Assert.False(TestWarehouse.Database(connection).Dimensions.ContainsName("Date"));
        }

        [Fact]
        public void CubeDimensionsGroupsMeasuresAndPartitionsAreLinkedAndDeleted()
        {
            Assert.False(helper.LinkCube("NoSuchCube"));
            Assert.True(helper.LinkCube("Sales Analysis"));
            // Removing and re-adding Product puts it back after Date in the cube's dimension list.
            helper.DeleteCubeLinkDim("Product");
            helper.CreateCubeLinkDim(new List<string> { "Product" });
            Assert.False(helper.LinkGroup("NoSuchGroup"));
            Assert.True(helper.LinkGroup("Sales"));
            Assert.False(helper.CreateGroup("Sales", "SalesGroup"));
            // This takes Product out of the Sales group only; the cube keeps it.
            helper.DeleteGroupLinkDim("Product");
            helper.DeleteMeasure("Amount");
            Assert.True(helper.LinkDataSource("Warehouse"));
            // Empty arguments give a query over the whole group table. Repeating the name makes no
            // third partition, so the count is two.
            helper.CreatePartition("Sales2023", "Sales", "", "");
            helper.CreatePartition("Sales2023", "Sales", "", "");
            helper.UpdateCube(UpdateOptions.Default);

            Microsoft.AnalysisServices.Cube cube = TestWarehouse.Database(connection).Cubes.GetByName("Sales Analysis");
            MeasureGroup sales = cube.MeasureGroups.GetByName("Sales");
            Assert.Equal(new[] { "Date", "Product" }, cube.Dimensions.Select(d => d.Name));
            Assert.Equal(new[] { "DateDim" }, sales.Dimensions.Select(d => d.CubeDimensionID));
            Assert.Equal(new[] { "Quantity" }, sales.Measures.Select(m => m.Name));
            Assert.Equal("Select * From Sales", sales.Partitions["Sales2023"].Source.QueryDefinition);
            Assert.Equal(2, sales.Partitions.Count);
            // After UpdateCube with Default options the cube is unprocessed until
            // ProcessCubeByData runs.
            Assert.Equal(AnalysisState.Unprocessed, cube.State);

            helper.ProcessCubeByData();
            Assert.Equal(AnalysisState.Processed, sales.Partitions["Sales2023"].State);
            helper.DeleteGroup("Sales");
            helper.DeleteCube("Sales Analysis");
            Assert.Empty(TestWarehouse.Database(connection).Cubes);
        }

        [Fact]
        public void AComputedMeasureIsAnMdxScriptCommandOfTheCube()
        {
            Assert.True(helper.LinkCube("Sales Analysis"));
            // The measure becomes an MDX script named after it, holding one command that starts
            // with CALCULATE.
            helper.CreateComputeMeasure("Price", "[Measures].[Amount] / [Measures].[Quantity]");
            helper.UpdateCube();

            MdxScript script = TestWarehouse.Database(connection).Cubes.GetByName("Sales Analysis").MdxScripts.GetByName("Price");
            Assert.Equal("CALCULATE; Create Member CurrentCube.[Measures].[Price] As [Measures].[Amount] / [Measures].[Quantity]", Assert.Single(script.Commands).Text);
        }

        [Fact]
        public void AComputedColumnIsReadFromTheWarehouseAndProcessedByItsExpression()
        {
            DataSourceView view = TestWarehouse.Database(connection).DataSourceViews.GetByName("Sales Analysis");
            // The column's type is read from the warehouse, and its expression is stored under
            // ComputedColumnExpression. With Month 202401 and Year 2024, the value is 2024 × 100 +
            // 1 = 202401.
            helper.AddComputedColumn(view, new OleDbConnection(connection.DWConnecting), "DimDate", "YearMonth", "Year * 100 + Month % 100");

            DataColumn column = view.Schema.Tables["DimDate"].Columns["YearMonth"];
            Assert.Equal("Year * 100 + Month % 100", column.ExtendedProperties["ComputedColumnExpression"]);
            Assert.True(helper.LinkView("Sales Analysis"));
            Assert.True(helper.LinkDim("Date"));
            Assert.True(helper.CreateLevel("Year Month", "LvYearMonth", "DimDate", "YearMonth", "YearMonth"));
            // The new level on the computed column processes with the Date dimension.
            helper.ProcessDataByDim();
            Assert.Equal(AnalysisState.Processed, TestWarehouse.Database(connection).Dimensions.GetByName("Date").State);
        }

        [Fact]
        public void RolesGetEachMemberAndDatabasePermissionOnce()
        {
            helper.AddRole("Readers");
            helper.AddUser("alice");
            // Adding the same user twice leaves one member.
            helper.AddUser("alice");
            helper.UpdateRole();
            // Calling AddRole on an existing name adds to that role rather than making a second
            // one.
            helper.AddRole("Readers");
            helper.AddUser("bob");
            helper.UpdateRole();

            Database db = TestWarehouse.Database(connection);
            Assert.Equal(new[] { "alice", "bob" }, db.Roles.GetByName("Readers").Members.Select(m => m.Name));
            // The role made by Create keeps Everyone as its only member.
            Assert.Equal(new[] { "Everyone" }, db.Roles.GetByName("role").Members.Select(m => m.Name));
            DatabasePermission permission = Assert.Single(db.DatabasePermissions, p => p.RoleID == "Readers");
            Assert.Equal(ReadAccess.Allowed, permission.Read);
            // Every database permission, old or new, grants read only: no administer, process or
            // read-definition right.
            Assert.All(db.DatabasePermissions, p => Assert.False(p.Administer || p.Process || p.ReadDefinition != ReadDefinitionAccess.None));
        }
    }
}
