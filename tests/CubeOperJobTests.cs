/*
 * Exercises CubeOper's jobs other than Create on the sample theme: Update, Delete, DeleteDataBase
 * and the four ProcessBy calls. xUnit makes a new instance for each test, so every test starts
 * from a fresh connection and a fresh theme. Each test first builds the cube with Create, runs one
 * job and then reads the server state back.
 */
using System.Linq;
using Microsoft.AnalysisServices;
using VALRELIO.BI.Cube.Example;
using VALRELIO.Runtime.Metadata.Model.Function;
using Xunit;

namespace VALRELIO.BI.Cube.Tests
{
    public class CubeOperJobTests
    {
        private readonly MSOlapConnection connection = TestWarehouse.NewConnection(SampleWarehouse.Script);
        private readonly ThemeInfo theme = SampleWarehouse.Theme();

        [Fact]
        public void UpdateRebuildsTheCubeFromChangedMetadata()
        {
            var cubeOper = new CubeOper(connection);
            cubeOper.Create(theme);
            // Groups is indexed and cast to GroupInfo to reach Alias and Measures.
            GroupInfo group = (GroupInfo)theme.Groups[0];
            group.Alias = "Retail";
            group.Measures.Add(SampleWarehouse.Measure("MsrCount", "Lines", "SalesId", AggregateFunction.Count, "0"));
            // After Update there is still one cube with one group, renamed to the new alias rather
            // than added beside the old one. The new measure comes last.
            cubeOper.Update(theme);

            Microsoft.AnalysisServices.Cube cube = Assert.Single(TestWarehouse.Database(connection).Cubes);
            MeasureGroup measureGroup = Assert.Single(cube.MeasureGroups);
            Assert.Equal("Retail", measureGroup.Name);
            Assert.Equal(new[] { "Quantity", "Amount", "Lines" }, measureGroup.Measures.Select(m => m.Name));
            Assert.Equal(AnalysisState.Processed, cube.State);
            Assert.Equal(AnalysisState.Processed, measureGroup.State);
        }

        [Fact]
        public void DeleteRemovesTheAliasedCubeAndANewCubeOperCreatesItAgain()
        {
            new CubeOper(connection).Create(theme);
            new CubeOper(connection).Delete(theme);

            Database db = TestWarehouse.Database(connection);
            Assert.Empty(db.Cubes);
            // Delete removes only the cube; both dimensions stay in the database.
            Assert.Equal(2, db.Dimensions.Count);

            new CubeOper(connection).Create(theme);
            Assert.Equal(AnalysisState.Processed, TestWarehouse.Database(connection).Cubes.GetByName("Sales Analysis").State);
            // After the second Create the view holds three relations, so recreating it does not
            // duplicate the earlier ones.
            Assert.Equal(3, db.DataSourceViews.GetByName("Sales Analysis").Schema.Relations.Count);
        }

        [Fact]
        public void DeleteDataBaseDropsTheDatabase()
        {
            var cubeOper = new CubeOper(connection);
            cubeOper.Create(theme);
            cubeOper.DeleteDataBase();

            var server = new Server();
            server.Connect(connection.MSOlapDBServer);
            Assert.False(server.Databases.ContainsName(connection.MSOlapDBName));
        }

        /// <summary>
        /// Each row gives the job's method name and the states expected afterwards for every
        /// dimension, the cube and the Sales group.
        /// </summary>
        [Theory]
        [InlineData("ProcessByData", AnalysisState.Processed, AnalysisState.Unprocessed, AnalysisState.Processed)]
        [InlineData("ProcessByFull", AnalysisState.Processed, AnalysisState.Processed, AnalysisState.Processed)]
        [InlineData("ProcessByAdd", AnalysisState.Unprocessed, AnalysisState.Processed, AnalysisState.Processed)]
        [InlineData("ProcessByStructure", AnalysisState.Processed, AnalysisState.Processed, AnalysisState.Unprocessed)]
        public void EachProcessingCallProcessesItsPartOfTheAliasedCube(string job, AnalysisState dims, AnalysisState cube, AnalysisState group)
        {
            var cubeOper = new CubeOper(connection);
            cubeOper.Create(theme);
            Database db = TestWarehouse.Database(connection);
            Microsoft.AnalysisServices.Cube salesCube = db.Cubes.GetByName("Sales Analysis");
            // Sending the definitions again leaves the objects unprocessed, as the ProcessByAdd
            // row's dimension state shows. Each row therefore sees only what its own job
            // processes.
            foreach (Dimension d in db.Dimensions) d.Update();
            salesCube.Update(UpdateOptions.ExpandFull);

            // The job is called by reflection, so every name in the data must match a public
            // CubeOper method that takes the theme.
            typeof(CubeOper).GetMethod(job).Invoke(cubeOper, new object[] { theme });

            Assert.All(db.Dimensions, d => Assert.Equal(dims, d.State));
            Assert.Equal(cube, salesCube.State);
            Assert.Equal(group, salesCube.MeasureGroups.GetByName("Sales").State);
        }
    }
}
