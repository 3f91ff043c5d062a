/*
 * Runs queries and metadata lookups against an Analysis Services database through ADOMD.NET, using
 * one stored connection string. Each public method opens its own AdomdConnection, does its work,
 * and disposes the connection when its using block ends. Query methods prepare commands through
 * SetCommand and return CellSets, which ExecuteDataSet and ExecuteDataTable flatten into
 * DataTables through ToDataTable. Metadata methods find a cube by name and walk its measures,
 * dimensions, hierarchies, levels and members, copying names into MeasureEntity or AttribEntity
 * lists. A cube name that is not found gives an empty list, or false from GetDrillAtt; apart from
 * GetDrillAtt, every other error is rethrown unchanged.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections;

using Microsoft.AnalysisServices.AdomdClient;
using System.Data.OleDb;

namespace VALRELIO.BI.Cube
{
    /// <summary>
    /// Keeps no state but the connection string, so separate calls never share a connection or a
    /// command object.
    /// </summary>
    public class DBASOlap
    {
        /// <summary>
        /// Read by every method that opens a connection; nothing checks it here, so a bad value
        /// only shows up when Open is first called.
        /// </summary>
        private String ConnectionString = "";

        /// <summary>
        /// Only stores the string, so building an instance never contacts the server.
        /// </summary>
        public DBASOlap(String connectionString)
        {
            ConnectionString = connectionString;
        }

        #region helper methods

        /// <summary>
        /// Opens the connection only when it is not already open, so a loop can call this once per
        /// command on the same connection and the connection is opened only once. The command is
        /// then bound to the connection and marked as plain command text.
        /// </summary>
        private void SetCommand(AdomdConnection connection, AdomdCommand command, String CommandText)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            command.Connection = connection;
            command.CommandText = CommandText;
            command.CommandType = CommandType.Text;
        }

        #endregion

        #region ExecuteNonQuery

        /// <summary>
        /// Returns whatever count the provider reports for the command. The connection is disposed
        /// before the caller gets the value.
        /// </summary>
        public int ExecuteNonQuery(string CommandText)
        {
            // The catch only rethrows with a bare throw, so the caller gets the original exception
            // and stack trace; the same pattern recurs through the class.
            try
            {
                // Create a command, and set its properties.
                AdomdCommand cmd = new AdomdCommand();
                // Here the connection is always new and closed, so SetCommand will always open it.
                using (AdomdConnection conn = new AdomdConnection(ConnectionString))
                {
                    SetCommand(conn, cmd, CommandText);
                    int retVal = cmd.ExecuteNonQuery();
                    // Detach the AdomdParameterCollection from the command object, so it can be used again.  
                    cmd.Parameters.Clear();

                    return retVal;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region ExecuteCellSet

        /// <summary>
        /// Runs one command and returns its CellSet. Single-command callers such as
        /// ExecuteDataTable rely on it.
        /// </summary>
        public CellSet ExecuteCellSet(String CommandText)
        {
            try
            {
                // Create a command, and set its properties.
                AdomdCommand cmd = new AdomdCommand();
                using (AdomdConnection conn = new AdomdConnection(ConnectionString))
                {
                    SetCommand(conn, cmd, CommandText);
                    // Execute the command.
                    CellSet cellset = cmd.ExecuteCellSet();
                    // Detach the AdomdParameterCollection from the command object, so it can be used again.  
                    cmd.Parameters.Clear();

                    return cellset;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds a map from each input key to the number of children that member's GetChildren
        /// returns. Null or empty input returns null rather than an empty map.
        /// </summary>
        public Dictionary<string, long> GetChildrenCount(Dictionary<string, Member> cubeMembers)
        {
            MemberCollection mc;

            if (cubeMembers == null || cubeMembers.Count == 0)
                return null;

            Dictionary<String, Int64> childDimensions = null;
            try
            {
                // Create the command.
                AdomdCommand cmd = new AdomdCommand();
                using (AdomdConnection conn = new AdomdConnection(ConnectionString))
                {
                    // The connection is opened before the members are walked. The Member objects
                    // themselves come from the caller.
                    if (conn.State != ConnectionState.Open)
                        conn.Open();

                    childDimensions = new Dictionary<string, long>();

                    foreach (var member in cubeMembers)
                    {
                        // Seeds the entry with the member's reported ChildCount. The next line
                        // overwrites it with the counted children, so the stored value is always
                        // the actual collection size, or 0 when GetChildren returns null or
                        // nothing. Keys cannot collide here, because they come from a dictionary.
                        childDimensions.Add(member.Key, member.Value.ChildCount);

                        mc = member.Value.GetChildren();
                        childDimensions[member.Key] = (mc == null || mc.Count == 0 ? 0 : mc.Count);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return childDimensions;
        }

        /// <summary>
        /// 执行ADO.NET
        /// </summary>
        /// <param name="CommandTexts">传入语句</param>
        /// <returns>返回Cellset List</returns>
        public List<CellSet> ExecuteCellSet(List<String> CommandTexts)
        {
            // One connection and one command object serve every command text. The results come
            // back in the same order as the input.
            try
            {
                AdomdCommand cmd = new AdomdCommand();
                List<CellSet> listCellSet = new List<CellSet>();
                using (AdomdConnection conn = new AdomdConnection(ConnectionString))
                {

                    // With an empty list the loop never runs, SetCommand is never called, and the
                    // connection is never opened; the result is an empty list.
                    foreach (String CommandText in CommandTexts)
                    {
                        SetCommand(conn, cmd, CommandText);
                        CellSet cellset = cmd.ExecuteCellSet();
                        // Detach the AdomdParameterCollection from the command object, so it can be used again.  
                        cmd.Parameters.Clear();
                        listCellSet.Add(cellset);
                    }

                    return listCellSet;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as the list overload, except that each CellSet is stored under the caller's key for
        /// its command. The keys come from a dictionary, so the Add on the result cannot meet a
        /// duplicate.
        /// </summary>
        public Dictionary<String, CellSet> ExecuteCellSet(Dictionary<String, String> CommandTexts)
        {
            try
            {
                AdomdCommand cmd = new AdomdCommand();
                Dictionary<String, CellSet> listCellSet = new Dictionary<string, CellSet>();
                using (AdomdConnection conn = new AdomdConnection(ConnectionString))
                {
                    CellSet cellset = null;
                    foreach (var item in CommandTexts)
                    {
                        // These steps repeat what SetCommand does: open the connection once, then
                        // rebind the shared command to the next text.
                        if (conn.State != ConnectionState.Open)
                            conn.Open();

                        cmd.Connection = conn;
                        cmd.CommandText = item.Value;
                        cmd.CommandType = CommandType.Text;

                        cellset = cmd.ExecuteCellSet();
                        // Detach the AdomdParameterCollection from the command object, so it can be used again.  
                        cmd.Parameters.Clear();
                        listCellSet.Add(item.Key, cellset);
                    }

                    return listCellSet;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region ExecuteDataTable

        /// <summary>
        /// 执行ADO.NET
        /// </summary>
        /// <param name="CommandText">传入语句</param>
        /// <returns>返回DataSet</returns>
        public DataSet ExecuteDataSet(String CommandText)
        {
            // Wraps the single command in a one-element list, so the returned DataSet holds
            // exactly one table.
            try
            {
                List<String> CommandTexts = new List<String>();
                CommandTexts.Add(CommandText);
                return ExecuteDataSet(CommandTexts);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 执行ADO.NET
        /// </summary>
        /// <param name="CommandTexts">CommandText集合</param>
        /// <returns>返回DataSet</returns>
        public DataSet ExecuteDataSet(List<String> CommandTexts)
        {
            // Runs all commands first and only then converts them, so a failing command stops the
            // call before any table is built. Table i of the DataSet comes from command i.
            try
            {
                DataSet dataSet = new DataSet();
                List<CellSet> listCellSet = ExecuteCellSet(CommandTexts);
                foreach (CellSet cs in listCellSet)
                {
                    dataSet.Tables.Add(ToDataTable(cs));
                }

                return dataSet;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 执行ADO.NET
        /// </summary>
        /// <param name="CommandText">传入语句</param>
        /// <returns>返回DataTable</returns>
        public DataTable ExecuteDataTable(String CommandText)
        {
            // Same conversion as ExecuteDataSet, but the lone table is returned without a DataSet
            // around it.
            return ToDataTable(ExecuteCellSet(CommandText));
        }

        #endregion

        #region Helper methods
        /// <summary>
        /// 转换方法
        /// </summary>
        /// <param name="cs">CellSet</param>
        /// <returns>返回DataTable</returns>
        private DataTable ToDataTable(CellSet cs)
        {
            // Flattens a CellSet into a grid. Axis 0 supplies the data columns and axis 1, if
            // present, supplies the rows. With two axes, the table starts with one blank-named
            // header column per member in a row position, then one column per axis-0 position, and
            // each row holds the row captions followed by that row's cells.
            try
            {
                DataTable dt = new DataTable();
                DataColumn dc = new DataColumn();
                DataRow dr = null;
                // This is the index of the first data column. It stays 0 for a one-axis result;
                // otherwise it equals the number of row-header columns.
                int topAxisBeginCount = 0; //topAxis the begin column count

                //add a empty column
                if (cs.Axes.Count > 1)
                {
                    // DataTable column names must be unique, so the row-header columns are named
                    // with growing runs of spaces: one space, two spaces, and so on.
                    string columnName = " ";
                    dt.Columns.Add(new DataColumn(columnName));
                    topAxisBeginCount = 1;
                    //add some empty column
                    if (cs.Axes[1].Positions.Count > 0 && cs.Axes[1].Positions[0] != null)
                    {
                        // Takes the header count from the first row position, assuming every
                        // position on the axis has the same number of members. For example, rows
                        // keyed by Year and Region give 2 header columns. If axis 1 has no
                        // positions, the single blank column from above remains.
                        topAxisBeginCount = cs.Axes[1].Positions[0].Members.Count;
                        for (int i = 1; i < topAxisBeginCount; i++)
                        {
                            columnName += " ";
                            dt.Columns.Add(new DataColumn(columnName));
                        }
                    }

                }

                #region Initialize DataTable column
                // Each column position may hold several members, for instance a measure crossed
                // with a year. Their captions are joined with spaces and trimmed, so "Sales" and
                // "2020" become "Sales 2020".
                foreach (Position rowAxisPosition in cs.Axes[0].Positions)
                {
                    dc = new DataColumn();

                    string columnName = "";
                    foreach (Member member in rowAxisPosition.Members)
                        columnName = columnName + member.Caption + " ";

                    dc.ColumnName = columnName.Trim(); ;
                    dt.Columns.Add(dc);
                }
                #endregion

                #region Add datatable Rows
                // Cells are read in ordinal order, which runs across all columns of a row before
                // moving to the next row. With 3 data columns and 2 rows, row 0 takes ordinals 0
                // to 2 and row 1 takes 3 to 5. That is why the counter is shared across rows and
                // only ever moves forward.
                int CellOrdinal = 0;
                // A one-axis result has no row headers, so it becomes exactly one row holding
                // every cell.
                if (cs.Axes.Count == 1)
                {
                    dr = dt.NewRow();
                    for (int j = topAxisBeginCount; j < (cs.Axes[0].Positions.Count + topAxisBeginCount); j++)
                    {
                        try
                        {
                            // A cell whose formatted text is the literal "null" is stored as an
                            // empty string. A cell that throws while being read also becomes
                            // empty, but the ordinal has already advanced, so the cells after it
                            // stay in place.
                            dr[j] = cs[CellOrdinal++].FormattedValue;
                            if (dr[j].ToString() == "null") dr[j] = "";
                        }
                        catch
                        {
                            dr[j] = "";
                        }
                    }
                    dt.Rows.Add(dr);
                }
                else
                {
                    // Gives one table row per row position, in axis order. With two axes and no
                    // row positions, the table has columns but no rows.
                    foreach (Position AxisPosition in cs.Axes[1].Positions)
                    {
                        dr = dt.NewRow();

                        // Fills the leading header columns with the captions of the row's members,
                        // which lines up with topAxisBeginCount.
                        for (int i = 0; i < AxisPosition.Members.Count; i++)
                        {
                            dr[i] = AxisPosition.Members[i].Caption;
                        }
                        // The data columns run from topAxisBeginCount up to topAxisBeginCount plus
                        // the number of column positions. With 2 header columns and 3 data
                        // columns, j takes the values 2, 3 and 4.
                        for (int j = topAxisBeginCount; j < (cs.Axes[0].Positions.Count + topAxisBeginCount); j++)
                        {
                            try
                            {
                                dr[j] = cs[CellOrdinal++].FormattedValue;
                                if (dr[j].ToString() == "null") dr[j] = "";
                            }
                            catch
                            {
                                dr[j] = "";
                            }
                        }
                        dt.Rows.Add(dr);
                    }
                }
                #endregion
                return dt;
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        /// <summary>
        /// 获取CubeDef
        /// </summary>
        /// <returns></returns>
        public List<String> GetCubeDefNames()
        {
            // Lists the names of the entries in the database's cube collection whose type is Cube.
            // Other types, such as dimension cubes, are left out.
            try
            {
                List<String> items = new List<String>();
                using (AdomdConnection conn = new AdomdConnection(ConnectionString))
                {
                    conn.Open();
                    foreach (CubeDef cubedef in conn.Cubes)
                    {
                        if (cubedef.Type == CubeType.Cube)
                        {
                            items.Add(cubedef.Name);
                        }
                    }

                    return items;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取当前cube的所有Measures
        /// </summary>
        /// <param name="strCube"></param>
        /// <returns></returns>
        public List<MeasureEntity> GetAllMeasures(String strCube)
        {
            // Builds one MeasureEntity per measure in the named cube, in the order the cube lists
            // them. Only the name, unique name, measure group, display folder and cube come from
            // the server; every other field gets a fixed default.
            try
            {
                List<MeasureEntity> mList = new List<MeasureEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    //循环数据库的Cubs数组集合
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return mList;
                    //循环cub的Measures数组集合
                    foreach (Measure m in _cube.Measures)
                    {
                        var measure = new MeasureEntity();
                        measure.Name = m.Name;
                        measure.UniqueName = m.UniqueName;
                        // When the measure has no MEASUREGROUP_NAME value, the group is stored as
                        // an empty string.
                        measure.MeasureGroup = m.Properties["MEASUREGROUP_NAME"].Value != null ? m.Properties["MEASUREGROUP_NAME"].Value.ToString() : "";
                        measure.Folder = string.IsNullOrEmpty(m.DisplayFolder) ? "" : m.DisplayFolder;
                        measure.ConnectionName = "";
                        measure.Cube = strCube;
                        measure.Decimal = 0;
                        measure.DisplayName = m.Name;
                        measure.IsHigh = true;
                        // The key joins the cube and measure names with no separator, so cube
                        // "Sales" and measure "Amount" give "SalesAmount".
                        measure.Key = strCube + m.Name;
                        measure.Unit = "";
                        measure.UnitPer = 0;
                        measure.HourName = "";
                        mList.Add(measure);
                    }
                    return mList;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取指标的显示文件夹
        /// </summary>
        /// <param name="strCube"></param>
        /// <returns></returns>
        public List<string> GetAllMeasuresFolder(String strCube)
        {
            // Returns the distinct display folders of the named cube's measures, in the order each
            // folder first appears.
            try
            {
                List<string> listFolder = new List<string>();

                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    //循环数据库的Cubs数组集合
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return listFolder;
                    string tempFolder = "";
                    bool isadd = false;
                    //循环cub的Measures数组集合
                    foreach (Measure m in _cube.Measures)
                    {
                        // tempFolder remembers the previous measure's folder, so a run of measures
                        // in the same folder is checked only once, and the list scan below drops
                        // folders that were seen earlier. For folders A, A, B, A the result is [A,
                        // B]. Because tempFolder starts empty, an empty folder is added only when
                        // it follows a different folder.
                        if (tempFolder != m.DisplayFolder)
                        {
                            tempFolder = m.DisplayFolder;
                            isadd = true;
                            foreach (string s in listFolder)
                            {
                                if (s == tempFolder)
                                {
                                    isadd = false;
                                    break;
                                }
                            }
                            if (isadd)
                            {
                                listFolder.Add(m.DisplayFolder);
                            }
                        }
                    }
                    return listFolder;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取当前cube的所有维度属性
        /// </summary>
        /// <param name="strCube"></param>
        /// <returns></returns>
        public List<AttribEntity> GetDimensions(String strCube)
        {
            // Lists every dimension of the named cube except the measures dimension. Each entry's
            // Name comes from the dimension's caption, not from its name.
            try
            {
                List<AttribEntity> attrlist = new List<AttribEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return attrlist;

                    foreach (Dimension m in _cube.Dimensions)
                    {
                        if (m.DimensionType != DimensionTypeEnum.Measure)
                        {
                            var attr = new AttribEntity();
                            attr.Name = m.Caption;
                            attr.UniqueName = m.UniqueName;
                            attrlist.Add(attr);
                        }
                    }
                    return attrlist;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取当前维度的所有属性
        /// </summary>
        /// <param name="strCube"></param>
        /// <param name="uniqueName"></param>
        /// <returns></returns>
        public List<AttribEntity> GetDimensionAttributes(String strCube, string uniqueName)
        {
            // Looks the dimension up by unique name and keeps only the hierarchies built from
            // single attributes. The result has one entry per attribute.
            try
            {
                List<AttribEntity> attrlist = new List<AttribEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return attrlist;

                    Dimension _dim = (Dimension)_cube.GetSchemaObject(SchemaObjectType.ObjectTypeDimension, uniqueName);
                    foreach (Hierarchy m in _dim.Hierarchies)
                    {
                        if (m.HierarchyOrigin == HierarchyOrigin.AttributeHierarchy)
                        {
                            //代表当前属性本身
                            var attr = new AttribEntity();
                            // The last level is the attribute level itself, so a hierarchy with
                            // levels (All) and City gives City.
                            attr.Name = m.Levels[m.Levels.Count - 1].Name;
                            attr.UniqueName = m.Levels[m.Levels.Count - 1].UniqueName;
                            attrlist.Add(attr);
                        }
                    }
                    return attrlist;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取唯独属性
        /// </summary>
        /// <param name="strCube"></param>
        /// <param name="uniqueName"></param>
        /// <returns></returns>
        public List<AttribEntity> GetDimensionHierarchies(String strCube, string uniqueName)
        {
            // Keeps the hierarchies of the dimension that are not attribute hierarchies, and
            // reports each hierarchy's own name rather than one of its levels.
            try
            {
                List<AttribEntity> attrlist = new List<AttribEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return attrlist;

                    Dimension _dim = (Dimension)_cube.GetSchemaObject(SchemaObjectType.ObjectTypeDimension, uniqueName);
                    foreach (Hierarchy m in _dim.Hierarchies)
                    {
                        if (m.HierarchyOrigin != HierarchyOrigin.AttributeHierarchy)
                        {
                            //代表当前属性的层次属性
                            var attr = new AttribEntity();
                            attr.Name = m.Name;
                            attr.UniqueName = m.UniqueName;
                            attrlist.Add(attr);
                        }
                    }
                    return attrlist;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取当前某个唯独属性的等级
        /// </summary>
        /// <param name="strCube"></param>
        /// <param name="uniqueName"></param>
        /// <returns></returns>
        public List<AttribEntity> GetHierarchyLevels(String strCube, string uniqueName)
        {
            // Lists every level of the hierarchy in the order the hierarchy gives them, with no
            // level skipped.
            try
            {
                List<AttribEntity> attrlist = new List<AttribEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return attrlist;

                    Hierarchy _hier = (Hierarchy)_cube.GetSchemaObject(SchemaObjectType.ObjectTypeHierarchy, uniqueName);
                    foreach (Level m in _hier.Levels)
                    {
                        //代表当前属性的某个等级
                        var attr = new AttribEntity();
                        attr.Name = m.Name;
                        attr.UniqueName = m.UniqueName;
                        attrlist.Add(attr);
                    }
                    return attrlist;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取当前某个属性等级的所有成员
        /// </summary>
        /// <param name="strCube"></param>
        /// <param name="strLevel"></param>
        /// <returns></returns>
        public List<AttribEntity> GetLevelMembers(String strCube, string strLevel)
        {
            // Fetches every member of the level from the server and records, for each one, its
            // name, its unique name and the name of the level it belongs to.
            try
            {
                List<AttribEntity> attrlist = new List<AttribEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return attrlist;
                    Level _level = (Level)_cube.GetSchemaObject(SchemaObjectType.ObjectTypeLevel, strLevel);
                    MemberCollection lmc = _level.GetMembers();
                    foreach (Member m in lmc)
                    {
                        var attr = new AttribEntity();
                        attr.Name = m.Name;
                        attr.ParentLevel = m.ParentLevel.Name;
                        attr.UniqueName = m.UniqueName;

                        attrlist.Add(attr);
                    }
                    return attrlist;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取当前成员的所有子节点
        /// </summary>
        /// <param name="strCube"></param>
        /// <param name="strMember"></param>
        /// <returns></returns>
        public List<AttribEntity> GetMemberChildren(string strCube, string strMember)
        {
            // Looks up one member by unique name and lists its direct children. A member with no
            // children gives an empty list.
            try
            {
                List<AttribEntity> attrlist = new List<AttribEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return attrlist;
                    Member _Member = (Member)_cube.GetSchemaObject(SchemaObjectType.ObjectTypeMember, strMember);
                    MemberCollection mc = _Member.GetChildren();
                    foreach (Member m in mc)
                    {
                        //代表当前属性的某个等级的下属成员
                        var attr = new AttribEntity();
                        attr.Name = m.Name;
                        attr.ParentLevel = m.ParentLevel.Name;
                        attr.UniqueName = m.UniqueName;
                        attrlist.Add(attr);
                    }
                    return attrlist;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 根据某个属性的某个等级，返回属性
        /// </summary>
        /// <param name="strCube"></param>
        /// <param name="strLevel"></param>
        /// <returns></returns>
        public List<AttribEntity> GetLevelProperties(string strCube, string strLevel)
        {
            // Lists the member properties defined on the level, each tagged with the name of the
            // level that owns it.
            try
            {
                List<AttribEntity> attrlist = new List<AttribEntity>();
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return attrlist;
                    Level _level = (Level)_cube.GetSchemaObject(SchemaObjectType.ObjectTypeLevel, strLevel);
                    LevelPropertyCollection lmc = _level.LevelProperties;
                    foreach (LevelProperty m in lmc)
                    {
                        var attr = new AttribEntity();
                        attr.Name = m.Name;
                        attr.ParentLevel = m.ParentLevel.Name;
                        attr.UniqueName = m.UniqueName;
                        attrlist.Add(attr);
                    }
                    return attrlist;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获得属性定义的上钻和下钻属性
        /// </summary>
        /// <param name="strCube"></param>
        /// <param name="strAtt"></param>
        /// <param name="arrDrillUp"></param>
        /// <param name="arrDrillDown"></param>
        /// <returns></returns>
        public bool GetDrillAtt(string strCube, string strAtt, ref ArrayList arrDrillUp, ref ArrayList arrDrillDown)
        {
            // Looks through the user hierarchies of the attribute's dimension for a level whose
            // bracketed name matches the attribute. The level just before it goes to arrDrillUp
            // and the level just after it goes to arrDrillDown. Both lists are cleared first, so
            // they hold only this call's results.
            try
            {
                arrDrillUp.Clear();
                arrDrillDown.Clear();
                // The attribute text is split on dots. "[Date].[Month]" gives dimension "[Date]"
                // and level "[Month]"; with more parts, only the first and last are used.
                string dimname = this.GetAttFirstPart(strAtt, ".");
                string attname = this.GetAttLastPart(strAtt, ".");
                using (AdomdConnection connection = new AdomdConnection(ConnectionString))
                {
                    connection.Open();
                    CubeDef _cube = connection.Cubes.Find(strCube);
                    if (_cube == null)
                        return false;

                    Dimension _dim = (Dimension)_cube.GetSchemaObject(SchemaObjectType.ObjectTypeDimension, dimname);
                    foreach (Hierarchy m in _dim.Hierarchies)
                    {
                        if (m.HierarchyOrigin == HierarchyOrigin.UserHierarchy)
                        {
                            string lastlevid = "";
                            bool bfound = false;
                            foreach (Level lid in m.Levels)
                            {
                                // Level 0, the top of each hierarchy, is skipped, so it is never
                                // offered as a drill-up target.
                                if (lid.LevelNumber != 0)
                                {
                                    // With levels (All), Year, Quarter, Month and the attribute
                                    // "[Quarter]", Year's unique name goes into drill-up and
                                    // Month's into drill-down. A match on Year adds no drill-up,
                                    // and a match on the lowest level adds no drill-down. Every
                                    // user hierarchy is searched, so a level that appears in
                                    // several hierarchies can add several entries.
                                    if (bfound)
                                    {
                                        arrDrillDown.Add(lid.UniqueName);
                                        break;
                                    }
                                    else
                                    {
                                        if (attname == "[" + lid.Name + "]")
                                        {
                                            bfound = true;
                                            if (lastlevid.Length > 0)
                                                arrDrillUp.Add(lastlevid);
                                        }
                                        lastlevid = lid.UniqueName;
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure here, including null lists or a missing dimension, is written to the
                // console and reported as false instead of being thrown.
                Console.WriteLine("Error:{0}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the text before the first separator. When the separator is missing, or sits at
        /// position 0, the result is an empty string.
        /// </summary>
        string GetAttFirstPart(string strAtt, string strSplit)
        {
            string retatt = "";
            int pos = strAtt.IndexOf(strSplit);
            if (pos > 0)
            {
                retatt = strAtt.Substring(0, pos);
            }
            return retatt;
        }

        /// <summary>
        /// Returns the text after the last separator, stepping over one character at the
        /// separator's position. When the separator is missing, or sits at position 0, the result
        /// is an empty string.
        /// </summary>
        string GetAttLastPart(string strAtt, string strSplit)
        {
            string retatt = "";
            int pos = strAtt.LastIndexOf(strSplit);
            if (pos > 0)
            {
                retatt = strAtt.Substring(pos + 1, strAtt.Length - pos - 1);
            }
            return retatt;
        }
    }
}
