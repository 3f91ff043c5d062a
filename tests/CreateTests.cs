/*
 * Checks that CubeOper.Create turns a theme into an Analysis Services database, with dimensions, a
 * data source view, measure group links, partitions and a role, all read back through
 * TestWarehouse.Database. Each test builds a fresh connection over the warehouse script, calls
 * Create once and then inspects the result. Describe flattens a whole dimension into one string,
 * so a single Assert.Equal covers its type, its attributes and its hierarchies. The expected
 * strings are compared exactly, so the order of attributes, hierarchies and levels is part of what
 * is checked.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.AnalysisServices;
using VALRELIO.BI.Cube.Example;
using VALRELIO.Runtime.Metadata.Model.BI;
using Xunit;

namespace VALRELIO.BI.Cube.Tests
{
    public class CreateTests
    {
        /// <summary>
        /// Format is "Type: Name/ID Usage keys namecol; ..." followed by " | Hierarchy:
        /// Level=SourceAttributeID&gt;..." for each hierarchy. For example, the Year attribute
        /// gives "Year/LvYear Regular DimDate.Year DimDate.Year". Several key columns are joined by
        /// commas. A dimension without hierarchies ends after its last attribute, as the Channel
        /// row shows.
        /// </summary>
        private static string Describe(Dimension d)
        {
            return d.Type + ": " + string.Join("; ", d.Attributes.Select(a => a.Name + "/" + a.ID + " " + a.Usage + " "
                + string.Join(",", a.KeyColumns.Select(k => k.TableID + "." + k.ColumnID)) + " " + a.NameColumn.TableID + "." + a.NameColumn.ColumnID))
                + string.Concat(d.Hierarchies.Select(h => " | " + h.Name + ": " + string.Join(">", h.Levels.Select(l => l.Name + "=" + l.SourceAttributeID))));
        }

        /// <summary>
        /// Each row covers one dimension kind: a time dimension with a user hierarchy, an entity
        /// spread over two tables, a single-level entity whose name column is SYS_DISPLAY, and two
        /// parent-child dimensions whose Parent attribute keys on SYS_PERENTKEY. The Dept row keeps
        /// DeptCode as the key attribute's ID while its key column is SYS_KEY. The granularity
        /// value is written as "AttributeID=Table.Column".
        /// </summary>
        [Theory]
        [InlineData("Date", "Sales", "LvDay=Sales.DateKey",
            "Time: Year/LvYear Regular DimDate.Year DimDate.Year; Month/LvMonth Regular DimDate.Month DimDate.Month; Day/LvDay Key DimDate.DateKey DimDate.Day | Calendar: Year=LvYear>Month=LvMonth>Day=LvDay")]
        [InlineData("Product", "Sales", "LvProduct=Sales.ProductId",
            "Regular: Product/LvProduct Key Product.ProductId Product.ProductName; Category/LvCategory Regular Category.CategoryId Category.CategoryName | Categories: Category=LvCategory>Product=LvProduct")]
        [InlineData("Channel", "Orders", "LvChannel=Orders.ChannelId",
            "Regular: Channel/LvChannel Key Channel.ChannelId Channel.SYS_DISPLAY")]
        [InlineData("Region", "Orders", "SYS_KEY=Orders.RegionKey",
            "Regular: SYS_KEY/SYS_KEY Key Region.SYS_KEY Region.SYS_DISPLAY; Region/LvRegion Parent Region.SYS_PERENTKEY Region.SYS_PERENTKEY")]
        [InlineData("Dept", "Orders", "DeptCode=Orders.DeptKey",
            "Regular: DeptCode/DeptCode Key Dept.SYS_KEY Dept.DeptName; Department/LvDept Parent Dept.SYS_PERENTKEY Dept.SYS_PERENTKEY")]
        public void CreateBuildsEachDimensionKindAndProcessesTheCube(string dimName, string groupName, string granularity, string expected)
        {
            // The Orders script is appended because the Channel, Region and Dept dimensions hang
            // off the Orders fact table.
            MSOlapConnection connection = TestWarehouse.NewConnection(SampleWarehouse.Script + TestWarehouse.OrdersScript);
            new CubeOper(connection).Create(TestWarehouse.AllKindsTheme());

            Database db = TestWarehouse.Database(connection);
            Dimension dim = db.Dimensions.GetByName(dimName);
            Assert.Equal(expected, Describe(dim));
            Assert.Equal(AnalysisState.Processed, dim.State);

            // The cube is looked up by its name, while its ID is asserted separately as
            // SalesTheme, so the two differ.
            Microsoft.AnalysisServices.Cube cube = db.Cubes.GetByName("Sales Analysis");
            Assert.Equal("SalesTheme", cube.ID);
            Assert.Equal(AnalysisState.Processed, cube.State);
            Assert.Contains(dimName, cube.Dimensions.Select(cd => cd.Name));
            MeasureGroup group = cube.MeasureGroups.GetByName(groupName);
            // The link is indexed by the dimension's ID, and Assert.Single requires that exactly
            // one attribute joins the group to the dimension: its granularity attribute.
            RegularMeasureGroupDimension link = group.Dimensions[dim.ID];
            MeasureGroupAttribute attribute = Assert.Single(link.Attributes);
            Assert.Equal(MeasureGroupAttributeType.Granularity, attribute.Type);
            Assert.Equal(granularity, attribute.AttributeID + "=" + attribute.KeyColumns[0].TableID + "." + attribute.KeyColumns[0].ColumnID);
            Partition partition = Assert.Single(group.Partitions);
            // With no query given, the single partition reads the whole fact table named after the
            // group.
            Assert.Equal("Select * From " + groupName, partition.Source.QueryDefinition);
            Assert.Equal(AnalysisState.Processed, partition.State);
            // Create also leaves a role named "role" whose only member is Everyone.
            Assert.Equal("Everyone", Assert.Single(db.Roles.GetByName("role").Members).Name);
        }

        [Fact]
        public void ViewRelationsFollowTheForeignKeysAndTheDataDictionarysSelfReference()
        {
            MSOlapConnection connection = TestWarehouse.NewConnection(SampleWarehouse.Script + TestWarehouse.OrdersScript);
            new CubeOper(connection).Create(TestWarehouse.AllKindsTheme());

            DataSet schema = TestWarehouse.Database(connection).DataSourceViews.GetByName("Sales Analysis").Schema;
            // Each relation becomes "Name: Child.col -> Parent.col", using only its first column
            // pair. Ordinal sorting makes the comparison independent of creation order.
            var relations = schema.Relations.Cast<DataRelation>().Select(r => r.RelationName + ": " + r.ChildTable.TableName + "." + r.ChildColumns[0].ColumnName
                + " -> " + r.ParentTable.TableName + "." + r.ParentColumns[0].ColumnName).OrderBy(s => s, StringComparer.Ordinal);
            // The two self-relations, FK_Dept_Dept and FK_Region_Region, tie SYS_PERENTKEY to
            // SYS_KEY within one table. The parent-child dimensions rely on them.
            Assert.Equal(new[]
            {
                "FK_Dept_Dept: Dept.SYS_PERENTKEY -> Dept.SYS_KEY",
                "FK_Orders_Channel: Orders.ChannelId -> Channel.ChannelId",
                "FK_Orders_Dept: Orders.DeptKey -> Dept.SYS_KEY",
                "FK_Orders_Region: Orders.RegionKey -> Region.SYS_KEY",
                "FK_Product_Category: Product.CategoryId -> Category.CategoryId",
                "FK_Region_Region: Region.SYS_PERENTKEY -> Region.SYS_KEY",
                "FK_Sales_DimDate: Sales.DateKey -> DimDate.DateKey",
                "FK_Sales_Product: Sales.ProductId -> Product.ProductId",
            }, relations);
        }

        [Fact]
        public void AGroupLinksOnlyTheDimensionsWhoseFinestLevelTableTheFactReferences()
        {
            MSOlapConnection connection = TestWarehouse.NewConnection(SampleWarehouse.Script);
            ThemeInfo theme = SampleWarehouse.Theme();
            // Its finest level is in Category, which Sales does not reference.
            DimInfo categoryOnly = SampleWarehouse.Dim("CategoryDim", "Category", DimType.Entity, SampleWarehouse.Level("LvCat", "Cat", "Category", "CategoryId", "CategoryName"));
            // Adds the extra dimension to the first group, the one named Sales.
            theme.Groups[0].Dims.Add(new DimRefInfo { DimInfo = categoryOnly });
            new CubeOper(connection).Create(theme);

            Microsoft.AnalysisServices.Cube cube = TestWarehouse.Database(connection).Cubes.GetByName("Sales Analysis");
            Assert.Contains("Category", cube.Dimensions.Select(d => d.Name));
            // The Category dimension still reaches the cube, but the Sales group links only
            // DateDim and ProductDim, in that order.
            Assert.Equal(new[] { "DateDim", "ProductDim" }, cube.MeasureGroups.GetByName("Sales").Dimensions.Select(d => d.CubeDimensionID));
        }

        [Fact]
        public void ADateDimensionTakesItsRelationshipsAndEnumValuesFromExtData()
        {
            MSOlapConnection connection = TestWarehouse.NewConnection(SampleWarehouse.Script);
            // The trailing strings are key/value pairs of the level's ExtData: here IsTableKey
            // false, a Years attribute type and ordering by name.
            LevelInfo year = SampleWarehouse.Level("LvYear", "Year", "DimDate", "Year", "Year", "IsTableKey", "false", "AttributeType", "years", "OrderBy", "name");
            LevelInfo month = SampleWarehouse.Level("LvMonth", "Month", "DimDate", "Month", "Month");
            LevelInfo day = SampleWarehouse.Level("LvDay", "Day", "DimDate", "DateKey", "Day", "IsTableKey", "true", "Relationships", "LvYear,,NoSuchLevel");
            ThemeInfo theme = SampleWarehouse.Theme();
            // Replaces the first dimension of the first group with this Date-typed one.
            theme.Groups[0].Dims[0] = new DimRefInfo { DimInfo = SampleWarehouse.Dim("DateDim", "Date", DimType.Date, year, month, day) };
            new CubeOper(connection).Create(theme);

            DimensionAttributeCollection attributes = TestWarehouse.Database(connection).Dimensions.GetByName("Date").Attributes;
            // Month has no IsTableKey: it is related to its table's key; Year is related only through Relationships.
            Assert.Equal(new[] { "LvMonth", "LvYear" }, attributes["LvDay"].AttributeRelationships.Select(r => r.AttributeID));
            // A level marked IsTableKey false gets no relationships of its own.
            Assert.Empty(attributes["LvYear"].AttributeRelationships);
            Assert.Equal(AttributeType.Years, attributes["LvYear"].Type);
            Assert.Equal(OrderBy.Name, attributes["LvYear"].OrderBy);
            // Without ExtData the defaults stand.
            Assert.Equal(AttributeType.Regular, attributes["LvMonth"].Type);
            Assert.Equal(OrderBy.Key, attributes["LvMonth"].OrderBy);
        }
    }
}
