/*
 * Queries the processed cube of OlapFixture through DBASOlap: cube and measure listings, dimension
 * metadata, members and drill paths, and MDX results read as DataTable, DataSet or CellSet.
 * IClassFixture shares one fixture across the class, so the cube is built and served once for all
 * of its tests. Names and Rows reduce the results to strings so each assertion is one comparison.
 * DBASOlapProcessingTests builds its own fixture because it leaves the cube unprocessed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AnalysisServices.AdomdClient;
using Xunit;

namespace VALRELIO.BI.Cube.Tests
{
    public class DBASOlapTests : IClassFixture<OlapFixture>
    {
        private const string Cube = OlapFixture.Cube;
        /// <summary>
        /// Three measures by calendar year. It is reused by the DataTable, DataSet and CellSet
        /// tests.
        /// </summary>
        private const string ByYear = "SELECT {[Measures].[Quantity], [Measures].[Amount], [Measures].[Revenue]} ON COLUMNS, [Date].[Calendar].[Year].Members ON ROWS FROM [Sales Analysis]";
        private readonly DBASOlap olap;
        private readonly OlapFixture fixture;

        public DBASOlapTests(OlapFixture fixture)
        {
            this.fixture = fixture;
            olap = fixture.Olap;
        }

        private static string Names(List<AttribEntity> items)
        {
            // Format is "Name=UniqueName", with "@ParentLevel" added only when ParentLevel is set.
            return string.Join(", ", items.Select(a => a.Name + "=" + a.UniqueName + (a.ParentLevel == null ? "" : "@" + a.ParentLevel)));
        }

        private static string[][] Rows(DataTable table)
        {
            // The first array holds the column names, followed by one array per row. Values pass
            // through ToString, so a DBNull cell becomes an empty string.
            return new[] { table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray() }
                .Concat(table.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v.ToString()).ToArray())).ToArray();
        }

        [Fact]
        public void CubeDefNamesListTheProcessedCube()
        {
            Assert.Equal(new[] { Cube }, olap.GetCubeDefNames());
        }

        [Fact]
        public void AllMeasuresCarryTheirGroupFolderAndTheCalculatedMeasure()
        {
            // Max Amount sits in the Money folder. The calculated measure Revenue has neither
            // group nor folder.
            Assert.Equal(new[] { "Quantity/Sales/", "Amount/Sales/", "Max Amount/Sales/Money", "Cost/Orders/", "Revenue//" },
                olap.GetAllMeasures(Cube).Select(m => m.Name + "/" + m.MeasureGroup + "/" + m.Folder));
            // The folder list includes "" for measures without a folder, after Money.
            Assert.Equal(new[] { "Money", "" }, olap.GetAllMeasuresFolder(Cube));
        }

        [Fact]
        public void DimensionsAttributesHierarchiesAndLevelsComeFromTheBuiltModel()
        {
            Assert.Equal("Date=[Date], Product=[Product], Channel=[Channel], Region=[Region], Dept=[Dept]", Names(olap.GetDimensions(Cube)));
            Assert.Equal("Year=[Date].[Year].[Year], Month=[Date].[Month].[Month], Day=[Date].[Day].[Day]", Names(olap.GetDimensionAttributes(Cube, "[Date]")));
            Assert.Equal("Calendar=[Date].[Calendar]", Names(olap.GetDimensionHierarchies(Cube, "[Date]")));
            TestWarehouse.Database(fixture.Connection).Dimensions.GetByName("Channel").Attributes[0].IsAggregatable = false;
            Assert.Equal("Channel=[Channel].[Channel].[Channel]", Names(olap.GetDimensionAttributes(Cube, "[Channel]")));
            // Hierarchy levels start with the (All) level.
            Assert.Equal("(All)=[Date].[Calendar].[(All)], Year=[Date].[Calendar].[Year], Month=[Date].[Calendar].[Month], Day=[Date].[Calendar].[Day]",
                Names(olap.GetHierarchyLevels(Cube, "[Date].[Calendar]")));
        }

        [Fact]
        public void LevelMembersChildrenAndPropertiesAreReadFromTheWarehouse()
        {
            // Each member carries its level name after the @.
            Assert.Equal("2023=[Date].[Calendar].[Year].&[2023]@Year, 2024=[Date].[Calendar].[Year].&[2024]@Year", Names(olap.GetLevelMembers(Cube, "[Date].[Calendar].[Year]")));
            // Category key 2 has one product child, key 3.
            Assert.Equal("Milk=[Product].[Categories].[Product].&[3]@Product", Names(olap.GetMemberChildren(Cube, "[Product].[Categories].[Category].&[2]")));
            // The Day level's properties are Year and Month, which come from Day's attribute
            // relationships.
            Assert.Equal("Year=[Date].[Calendar].[Day].[Year]@Day, Month=[Date].[Calendar].[Day].[Month]@Day", Names(olap.GetLevelProperties(Cube, "[Date].[Calendar].[Day]")));
        }

        [Fact]
        public void AParentChildMembersChildrenAndCellsFollowTheParentKey()
        {
            // The parent-child dimension lists only SYS_KEY as an attribute. The parent attribute
            // shows up as the Region hierarchy.
            Assert.Equal("SYS_KEY=[Region].[SYS_KEY].[SYS_KEY]", Names(olap.GetDimensionAttributes(Cube, "[Region]")));
            Assert.Equal("Region=[Region].[Region]", Names(olap.GetDimensionHierarchies(Cube, "[Region]")));
            Assert.Equal("Harbin=[Region].[Region].[Region].&[2]@Region", Names(olap.GetMemberChildren(Cube, "[Region].[Region].[Region].&[1]")));
            // The first header is " " for the label column. Members run North, Harbin, South, with
            // the child Harbin directly after its parent North.
            Assert.Equal(new[] { new[] { " ", "North", "Harbin", "South" }, new[] { "Cost", "10.0", "10.0", "5.5" } },
                Rows(olap.ExecuteDataTable("SELECT [Region].[Region].[Region].Members ON 0, {[Measures].[Cost]} ON 1 FROM [Sales Analysis]")));
        }

        [Fact]
        public void ChildrenCountIsCountedForMembersOfACellset()
        {
            using (var connection = new AdomdConnection(fixture.ConnectionString))
            {
                connection.Open();
                CellSet cellSet = new AdomdCommand("SELECT [Product].[Categories].[Category].Members ON 0 FROM [Sales Analysis]", connection).ExecuteCellSet();
                var members = cellSet.Axes[0].Positions.Cast<Position>().ToDictionary(p => p.Members[0].Caption, p => p.Members[0]);
                // The members are keyed by caption and the counts come back under the same
                // captions: Fruit has two children and Dairy one.
                Assert.Equal(new Dictionary<string, long> { { "Fruit", 2 }, { "Dairy", 1 } }, olap.GetChildrenCount(members));
            }
        }

        /// <summary>
        /// Each row gives the attribute, whether it is found, and the Calendar level above and
        /// below it. An unknown attribute in a known dimension still returns true with empty lists;
        /// an unknown dimension returns false.
        /// </summary>
        [Theory]
        [InlineData("[Date].[Year]", true, "", "[Date].[Calendar].[Month]")]
        [InlineData("[Date].[Month]", true, "[Date].[Calendar].[Year]", "[Date].[Calendar].[Day]")]
        [InlineData("[Date].[Day]", true, "[Date].[Calendar].[Month]", "")]
        [InlineData("[Date].[NoSuchAttribute]", true, "", "")]
        [InlineData("[NoSuchDimension].[Year]", false, "", "")]
        public void DrillAttributesFollowTheUserHierarchy(string attribute, bool found, string up, string down)
        {
            // drillUp starts with "stale". Expecting "" for Year shows that the method clears the
            // list it is given.
            ArrayList drillUp = new ArrayList { "stale" }, drillDown = new ArrayList();
            Assert.Equal(found, olap.GetDrillAtt(Cube, attribute, ref drillUp, ref drillDown));
            Assert.Equal(up, string.Join(",", drillUp.Cast<string>()));
            Assert.Equal(down, string.Join(",", drillDown.Cast<string>()));
        }

        [Fact]
        public void DataTableOfTwoAxesHoldsTheWarehouseSumsByYear()
        {
            // Revenue is Quantity times Amount at each cell: 6 × 9.70 = 58.2 for 2023 and 12 ×
            // 19.40 = 232.8 for 2024.
            Assert.Equal(new[]
            {
                new[] { " ", "Quantity", "Amount", "Revenue" },
                new[] { "2023", "6", "9.70", "58.2" },
                new[] { "2024", "12", "19.40", "232.8" },
            }, Rows(olap.ExecuteDataTable(ByYear)));
        }

        [Fact]
        public void DataTableOfOneAxisIsOneRowAndEmptyCellsAreBlank()
        {
            // A one-axis query gives a single row with member captions as headers and no label
            // column.
            Assert.Equal(new[] { new[] { "Fruit", "Dairy" }, new[] { "12", "6" } },
                Rows(olap.ExecuteDataTable("SELECT [Product].[Categories].[Category].Members ON 0 FROM [Sales Analysis]")));
            // Days without Dairy sales come back as empty strings.
            Assert.Equal(new[] { new[] { " ", "Dairy" }, new[] { "2023-11-05", "" }, new[] { "2023-12-20", "2" }, new[] { "2024-01-10", "" }, new[] { "2024-01-25", "4" }, new[] { "2024-02-14", "" } },
                Rows(olap.ExecuteDataTable("SELECT {[Product].[Categories].[Category].&[2]} ON 0, [Date].[Day].[Day].Members ON 1 FROM [Sales Analysis]")));
        }

        [Fact]
        public void DataSetHoldsATablePerQuery()
        {
            DataSet dataSet = olap.ExecuteDataSet(new List<string> { ByYear, "SELECT [Measures].[Max Amount] ON 0 FROM [Sales Analysis]" });
            Assert.Equal(2, dataSet.Tables.Count);
            // The second table holds the one-measure query: one column and one row.
            Assert.Equal(new[] { new[] { "Max Amount" }, new[] { "7.5" } }, Rows(dataSet.Tables[1]));
        }

        [Fact]
        public void CellSetsComeOneByOneAsAListAndByKey()
        {
            // 18 is the sum of 6 and 12, the two years' quantities.
            Assert.Equal("18", olap.ExecuteCellSet("SELECT {[Measures].[Quantity]} ON 0 FROM [Sales Analysis]")[0].FormattedValue);
            // Six cells: three measures by two years.
            Assert.Equal(6, olap.ExecuteCellSet(new List<string> { ByYear })[0].Cells.Count);
            CellSet children = olap.ExecuteCellSet(new Dictionary<string, string> { { "2024", "SELECT [Date].[Calendar].[Year].&[2024].Children ON 0 FROM [Sales Analysis]" } })["2024"];
            // 9 + 3 = 12, the 2024 quantity split over its two months.
            Assert.Equal("202401:9, 202402:3", string.Join(", ", children.Axes[0].Positions.Cast<Position>().Select((p, i) => p.Members[0].Caption + ":" + children[i].FormattedValue)));
        }

        [Fact]
        public void AnUnknownCubeGivesEmptyListsAndAnUnknownMemberAFault()
        {
            // An unknown cube gives empty lists rather than an exception.
            Assert.Empty(olap.GetAllMeasures("NoSuchCube"));
            Assert.Empty(olap.GetAllMeasuresFolder("NoSuchCube"));
            Assert.Empty(olap.GetDimensions("NoSuchCube"));
            Assert.Empty(olap.GetLevelMembers("NoSuchCube", "[Date].[Calendar].[Year]"));
            // A member key absent from the warehouse raises an AdomdErrorResponseException whose
            // message names the member.
            Assert.Contains("[Date].[Calendar].[Year].&[1999]", Assert.Throws<AdomdErrorResponseException>(() =>
                olap.ExecuteDataTable("SELECT {[Date].[Calendar].[Year].&[1999]} ON 0 FROM [Sales Analysis]")).Message);
        }
    }

    public class DBASOlapProcessingTests
    {
        [Fact]
        public void AnUnprocessedCubeIsRefusedUntilExecuteNonQueryProcessesIt()
        {
            // This test uses its own fixture and disposes of it, because it leaves the cube
            // unprocessed and would break the shared one.
            using (var fixture = new OlapFixture())
            {
                var helper = new OlapHelper();
                helper.Connect(fixture.Connection.MSOlapDBServer);
                helper.LinkDatabase(fixture.Connection.MSOlapDBName);
                helper.LinkCube(OlapFixture.Cube);
                // Sending the linked cube's definition again leaves it unprocessed, which makes
                // the next query fail.
                helper.UpdateCube();
                const string query = "SELECT {[Measures].[Quantity]} ON 0 FROM [Sales Analysis]";
                Assert.Contains("not been processed", Assert.Throws<AdomdErrorResponseException>(() => fixture.Olap.ExecuteDataTable(query)).Message);

                // An XMLA ProcessFull on the database and cube IDs brings the cube back.
                fixture.Olap.ExecuteNonQuery("<Process xmlns=\"http://schemas.microsoft.com/analysisservices/2003/engine\"><Object><DatabaseID>SalesDB</DatabaseID>"
                    + "<CubeID>SalesTheme</CubeID></Object><Type>ProcessFull</Type></Process>");
                // The cell compares equal to the string "18", so the table holds the value as
                // text.
                Assert.Equal("18", fixture.Olap.ExecuteDataTable(query).Rows[0][0]);
            }
        }
    }
}
