/*
 * Builds and maintains Analysis Services metadata through AMO: a connected Server, a Database, its
 * relational data source, and a data source view whose schema is read from the warehouse. Under
 * these it builds dimensions with attributes and hierarchies, and a cube with measure groups,
 * partitions, measures and MDX calculations, plus a read role and processing. Each method works on
 * the object that a matching Create or Link call last stored in a field. Calls must therefore
 * follow the chain: Connect, then database, data source, view, dimensions, cube, group, and
 * finally measures and partitions. Apart from CreateDatabase, the Create methods only change the
 * local object tree. The Update, Drop and Process calls are the ones that reach the server.
 */
namespace VALRELIO.BI.Cube
{
    using Microsoft.AnalysisServices;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using System.Text.RegularExpressions;

    /// <summary>
    /// 多维模型元数据创建或管理帮助类
    /// 以下实现依赖微软ADO ADOMD操作
    /// </summary>
    public class OlapHelper : IOlapHelper
    {

        /// <summary>
        /// 分析服务服务对象
        /// </summary>
        Server server;

        /// <summary>
        /// 分析服务数据库对象
        /// </summary>
        Database database;

        /// <summary>
        /// 分析服务数据源对象
        /// </summary>
        RelationalDataSource dataSource;

        /// <summary>
        /// 分析服务数据源视图对象
        /// </summary>
        DataSourceView dataSourceView;

        /// <summary>
        /// 分析服务维度对象
        /// </summary>
        Dimension dimension;

        /// <summary>
        /// Attribute collection of the current dimension, set by CreateDim and LinkDim and read by
        /// CreateLevel, DeleteLevel, CreateAttributeRelationships and CreateHieLevel.
        /// CreateCubeLinkDim replaces the dimension field without touching this one, so afterwards
        /// the two can refer to different dimensions.
        /// </summary>
        DimensionAttributeCollection attributesColl;

        /// <summary>
        /// Attribute most recently added by CreateLevel or looked up by
        /// CreateAttributeRelationships.
        /// </summary>
        DimensionAttribute dimAttrib;

        /// <summary>
        /// 分析服务维度层次
        /// </summary>
        Hierarchy hierarchy;

        /// <summary>
        /// 分析服务立方体对象
        /// </summary>
        Cube cube;

        /// <summary>
        /// 分析服务度量
        /// </summary>
        Measure measure;

        /// <summary>
        /// MDX script built by the latest CreateComputeMeasure call. A new one is created on each
        /// call.
        /// </summary>
        MdxScript mdxScript;

        /// <summary>
        /// 分析服务立方体维度
        /// </summary>
        CubeDimension cubeDim;

        /// <summary>
        /// 分析服务维度分组
        /// </summary>
        RegularMeasureGroupDimension regMGDim;

        /// <summary>
        /// 分析服务维度属性
        /// </summary>
        MeasureGroupAttribute meaGA;

        /// <summary>
        /// 分析服务分区
        /// </summary>
        Partition partition;

        /// <summary>
        /// 分析服务命令
        /// </summary>
        Command command;

        /// <summary>
        /// 分析服务度量分组
        /// </summary>
        MeasureGroup measureGroup;

        /// <summary>
        /// 分析服务角色
        /// </summary>
        Role role;

        /// <summary>
        /// 分析服务权限
        /// </summary>
        DatabasePermission databasePermission;

        /// <summary>
        /// 分析服务器链接
        /// </summary>
        string serverLink = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        public OlapHelper()
        {
        }

        /// <summary>
        /// 断开链接
        /// </summary>
        ~OlapHelper()
        {
            // Tears down only a server that is still connected. If Disconnect was called earlier,
            // Connected is false and this does nothing.
            if (null != server && true == server.Connected)
            {
                server.Disconnect();
                server.Dispose();
            }
        }

        /// <summary>
        /// 断开链接
        /// </summary>
        public void Disconnect()
        {
            // Only closes the session. The Server object is not disposed here, and because
            // Connected is then false the finalizer will not dispose it either.
            this.server.Disconnect();
        }

        /// <summary>
        /// 链接服务器
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public bool Connect(string serverName)
        {
            // The argument is kept and passed to Server.Connect as its connection string. A new
            // Server is built on every call and replaces any earlier one. Failures come out as
            // exceptions, since the method itself only ever returns true.
            this.serverLink = serverName;
            this.server = new Server();
            if (this.server.Connected)
            {
                this.server.Disconnect();
            }
            this.server.Connect(this.serverLink);
            return true;
        }

        /// <summary>
        /// 链接数据库
        /// </summary>
        /// <param name="datatbaseName"></param>
        /// <returns></returns>
        public bool LinkDatabase(string datatbaseName)
        {
            // Looks up by name, not ID. On a hit, the database found becomes the target of every
            // later data source, view, dimension, cube and role call. On a miss the field keeps
            // its old value.
            if (server.Databases.ContainsName(datatbaseName))
            {
                this.database = server.Databases.GetByName(datatbaseName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 创建数据库
        /// </summary>
        /// <param name="datatbaseName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CreateDatabase(string datatbaseName, string id)
        {
            // Skips creation when a database with this name exists. LinkDatabase has then already
            // switched to it, so a false result still leaves the existing database current. Update
            // sends the new, empty database to the server at once.
            if (!LinkDatabase(datatbaseName))
            {
                this.database = server.Databases.Add(datatbaseName, id);
                this.database.Update();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 删除数据库
        /// </summary>
        /// <param name="datatbaseName"></param>
        public void DeleteDatabase(string datatbaseName)
        {
            // Drop removes the database on the server. The database field still holds the dropped
            // object afterwards.
            if (LinkDatabase(datatbaseName))
            {
                this.database.Drop();
            }
        }

        /// <summary>
        /// 更新服务器
        /// </summary>
        public void UpdateServer()
        {
            // Sends the current database's pending changes to the server.
            this.database.Update();
        }

        /// <summary>
        /// 创建数据源
        /// </summary>
        /// <param name="dataSourceName">数据源名称</param>
        /// <param name="connectionString">链接字符串</param>
        /// <returns></returns>
        public bool CreateDataSource(string dataSourceName, string connectionString)
        {
            // The name check goes through LinkDataSource. An existing source therefore becomes
            // current, and false is returned without touching its connection string.
            if (!LinkDataSource(dataSourceName))
            {
                dataSource = this.database.DataSources.Add(dataSourceName);
                // The check is case-insensitive through ToUpper, and the removal uses IgnoreCase
                // to match it. For example, 'Provider=SQLOLEDB;Data Source=dw' becomes 'Data
                // Source=dw' with the SqlClient managed provider. 'Provider=SQLOLEDB.1;' does not
                // match, and any such string is kept unchanged.
                if (connectionString.ToUpper().Contains("PROVIDER=SQLOLEDB;"))
                {
                    dataSource.ConnectionString = Regex.Replace(connectionString, "PROVIDER=SQLOLEDB;", "", RegexOptions.IgnoreCase);
                    dataSource.ManagedProvider = "System.Data.SqlClient";
                }
                else
                {
                    dataSource.ConnectionString = connectionString;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// 删除数据源
        /// </summary>
        /// <param name="dataSourceName"></param>
        public void DeleteDataSource(string dataSourceName)
        {
            if (LinkDataSource(dataSourceName))
            {
                // Drop deletes the source on the server, and Remove also takes it out of the local
                // collection, so later name checks no longer find it.
                this.dataSource.Drop();
                this.database.DataSources.Remove(dataSource);
            }
        }

        /// <summary>
        /// 链接数据源
        /// </summary>
        /// <param name="dataSourceName"></param>
        /// <returns></returns>
        public bool LinkDataSource(string dataSourceName)
        {
            if (database.DataSources.ContainsName(dataSourceName))
            {
                // The cast gives null when the source found is not a RelationalDataSource, and
                // true is still returned in that case.
                dataSource = database.DataSources.GetByName(dataSourceName) as RelationalDataSource;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 更新数据源
        /// </summary>
        public void UpdateDataSource()
        {
            // Does nothing until a data source has been created or linked.
            if (this.dataSource != null)
            {
                this.dataSource.Update();
            }
        }

        #region 视图操作

        /// <summary>
        /// 创建视图
        /// </summary>
        /// <param name="viewName"></param>
        /// <param name="id"></param>
        /// <param name="dwConnectionString"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        public bool CreateView(string viewName, string id, string dwConnectionString, List<string> tableNames)
        {
            if (false == LinkView(viewName))
            {
                // The schema is read from the warehouse before the view is added. A connection
                // error or a missing table therefore throws before the database is changed.
                DataSet ds = GenerateDWSchema(dwConnectionString, tableNames);

                this.dataSourceView = database.DataSourceViews.Add(viewName, id);
                // Binds the view to the current data source field, so CreateDataSource or
                // LinkDataSource must have run first.
                dataSourceView.DataSourceID = this.dataSource.ID;
                dataSourceView.Schema = ds;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 创建视图关系
        /// </summary>
        /// <param name="parFkTableName"></param>
        /// <param name="parFkColumnName"></param>
        /// <param name="parPkTableName"></param>
        /// <param name="parPkColumnName"></param>
        public void CreateViewRelation(string parFkTableName, string parFkColumnName, string parPkTableName, string parPkColumnName)
        {
            // Both tables and columns must already be in the view schema as CreateView loaded it.
            // The DataSet indexers return null for unknown names, so a wrong table name ends in a
            // NullReferenceException.
            DataColumn FKColumn = this.dataSourceView.Schema.Tables[parFkTableName].Columns[parFkColumnName];
            DataColumn PKColumn = this.dataSourceView.Schema.Tables[parPkTableName].Columns[parPkColumnName];
            // The relation is named 'FK_', then the child table, '_' and the parent table.
            // GetFKName makes the name unique when the same pair of tables is related more than
            // once.
            string FKName = "FK_" + parFkTableName + "_" + parPkTableName;
            FKName = GetFKName(FKName, 0);
            // In DataSet terms the primary-key column is the parent and the foreign-key column is
            // the child. The schema holds no rows, because it was read with WHERE 1=0.
            this.dataSourceView.Schema.Relations.Add(FKName, PKColumn, FKColumn);
        }

        /// <summary>
        /// Recursively appends the running counter until no relation carries the name. For example,
        /// with 'FK_Sales_Date' taken the next try is 'FK_Sales_Date1'. If that is taken too, the
        /// counter becomes 2 and is appended to it, giving 'FK_Sales_Date12'.
        /// </summary>
        private string GetFKName(string name, int idx)
        {
            string retName = name;
            foreach (DataRelation rp in this.dataSourceView.Schema.Relations)
            {
                if (rp.RelationName == name)
                {
                    idx++;
                    retName += idx.ToString();
                    return GetFKName(retName, idx);
                }
            }
            return name;
        }

        /// <summary>
        /// 链接视图
        /// </summary>
        /// <param name="viewName"></param>
        /// <returns></returns>
        public bool LinkView(string viewName)
        {
            // On a miss, the view that was current before stays in the field.
            if (false == database.DataSourceViews.ContainsName(viewName))
            {
                return false;
            }

            this.dataSourceView = database.DataSourceViews.GetByName(viewName);
            return true;
        }

        /// <summary>
        /// 删除视图
        /// </summary>
        /// <param name="viewName"></param>
        public void DeleteView(string viewName)
        {
            if (LinkView(viewName))
            {
                // Same Drop-then-Remove order as DeleteDataSource: the server first, then the
                // local collection.
                this.dataSourceView.Drop();
                this.database.DataSourceViews.Remove(this.dataSourceView);
            }
        }

        /// <summary>
        /// 更新视图
        /// </summary>
        public void UpdateView()
        {
            // Sends the current view to the server, including the relations that
            // CreateViewRelation added to its schema.
            this.dataSourceView.Update();
        }

        #endregion

        #region 维度操作

        /// <summary>
        /// 创建维度
        /// </summary>
        /// <param name="dimName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CreateDim(string dimName, string id)
        {
            // Shorthand for a dimension of type Regular.
            return this.CreateDim(dimName, id, DimensionType.Regular);
        }

        /// <summary>
        /// 创建维度
        /// </summary>
        /// <param name="dimName"></param>
        /// <param name="id"></param>
        /// <param name="dimType"></param>
        /// <returns></returns>
        public bool CreateDim(string dimName, string id, DimensionType dimType)
        {
            // 判断是否存在该维度
            if (false == database.Dimensions.ContainsName(dimName))
            {
                // Requires a current view, whose ID becomes the dimension's source binding. The
                // levels added next take their columns from the same view. Unknown members are
                // shown, and the All member is named 'All'.
                dimension = this.database.Dimensions.Add(dimName, id);
                this.dimension.UnknownMember = UnknownMemberBehavior.Visible;
                this.dimension.AttributeAllMemberName = "All";
                this.dimension.StorageMode = DimensionStorageMode.Molap;
                this.dimension.Source = new DataSourceViewBinding(dataSourceView.ID);
                this.dimension.Type = dimType;
                // Gives CreateLevel the new dimension's attributes. On a duplicate name nothing
                // changes, this field included: false is returned, and unlike the other Create
                // methods the existing dimension is not linked.
                this.attributesColl = this.dimension.Attributes;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 删除维度
        /// </summary>
        /// <param name="dimName"></param>
        public void DeleteDim(string dimName)
        {
            // Only removes the dimension from the local collection. No Drop is made here, unlike
            // the data source and view deletes.
            if (LinkDim(dimName))
            {
                this.database.Dimensions.Remove(this.dimension);
            }
        }

        /// <summary>
        /// 链接维度
        /// </summary>
        /// <param name="dimName"></param>
        /// <returns></returns>
        public bool LinkDim(string dimName)
        {
            if (database.Dimensions.ContainsName(dimName) == false)
            {
                return false;
            }

            // Also refreshes attributesColl, so the level methods stay in step with the linked
            // dimension.
            dimension = database.Dimensions.GetByName(dimName);
            attributesColl = dimension.Attributes;
            return true;
        }

        /// <summary>
        /// 更新维度
        /// </summary>
        public void UpdateDim()
        {
            // Sends the current dimension, with its attributes and hierarchies, to the server.
            this.dimension.Update();
        }

        /// <summary>
        /// 往维度中增加级别
        /// </summary>
        /// <param name="levelName"></param>
        /// <param name="id"></param>
        /// <param name="table"></param>
        /// <param name="keyColumn"></param>
        /// <param name="nameColumn"></param>
        /// <returns></returns>
        public bool CreateLevel(string levelName, string id, string table, string keyColumn, string nameColumn)
        {
            // Defaults: regular usage, ordering by name, regular type, visible.
            return this.CreateLevel(levelName, id, table, keyColumn, nameColumn, AttributeUsage.Regular, OrderBy.Name, AttributeType.Regular, true);
        }

        /// <summary>
        /// 往维度中增加级别
        /// </summary>
        /// <param name="levelName"></param>
        /// <param name="id"></param>
        /// <param name="table"></param>
        /// <param name="keyColumn"></param>
        /// <param name="nameColumn"></param>
        /// <param name="attributeUsage"></param>
        /// <param name="orderBy"></param>
        /// <param name="attribType"></param>
        /// <param name="visible"></param>
        /// <returns></returns>
        public bool CreateLevel(string levelName, string id, string table, string keyColumn, string nameColumn, AttributeUsage attributeUsage, OrderBy orderBy, AttributeType attribType, bool visible)
        {
            // A null collection means no dimension has been created or linked yet. That case alone
            // returns false, because an existing level name also returns true without any change.
            if (attributesColl == null)
            {
                return false;
            }

            if (false == this.attributesColl.ContainsName(levelName))
            {
                this.dimAttrib = attributesColl.Add(levelName, id);
                this.dimAttrib.Usage = attributeUsage;
                this.dimAttrib.OrderBy = orderBy;
                this.dimAttrib.Type = attribType;
                this.dimAttrib.AttributeHierarchyVisible = true;
                this.dimAttrib.AttributeHierarchyOptimizedState = OptimizationType.NotOptimized;
                this.dimAttrib.AttributeHierarchyOrdered = true;
                this.dimAttrib.IsAggregatable = true;

                // The key column is bound to the given table and column in the current view.
                // CreateDataItem takes the column's OLE DB type from the view schema.
                DataItem keyColumnDI = CreateDataItem(dataSourceView, table, keyColumn);
                this.dimAttrib.KeyColumns.Add(keyColumnDI);

                // With no name column, the attribute keeps only its key. Otherwise the same column
                // feeds both the member name and the member value, each through its own DataItem.
                if (!string.IsNullOrEmpty(nameColumn))
                {
                    DataItem nameColumnDI = CreateDataItem(dataSourceView, table, nameColumn);
                    dimAttrib.NameColumn = nameColumnDI;
                    DataItem valueColumnDI = CreateDataItem(dataSourceView, table, nameColumn);
                    dimAttrib.ValueColumn = valueColumnDI;
                }
                return true;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 往某级别写入级别关系
        /// </summary>
        /// <param name="pLevelName"></param>
        /// <param name="fLevelName"></param>
        public void CreateAttributeRelationships(string pLevelName, string fLevelName)
        {
            // Both strings are used as given, with no GetByName lookup, unlike DeleteLevel. The
            // relationship is stored on the attribute found for pLevelName and points at
            // fLevelName.
            dimAttrib = attributesColl[pLevelName];
            dimAttrib.AttributeRelationships.Add(new AttributeRelationship(fLevelName));
        }

        /// <summary>
        /// 删除级别
        /// </summary>
        /// <param name="levelName"></param>
        public void DeleteLevel(string levelName)
        {
            // The removal is sent to the server at once through UpdateDim, unlike CreateLevel,
            // which leaves the update to the caller.
            if (this.attributesColl.ContainsName(levelName))
            {
                DimensionAttribute dimAttr = this.attributesColl.GetByName(levelName);
                this.attributesColl.Remove(dimAttr);
                UpdateDim();
            }
        }

        #endregion

        #region 维度体系操作

        /// <summary>
        /// 创建维度体系
        /// </summary>
        /// <param name="hieName"></param>
        /// <param name="id"></param>
        /// <param name="levelNames"></param>
        /// <returns></returns>
        public bool CreateHie(string hieName, string id, List<string> levelNames)
        {
            // The result of CreateHie is ignored. If the hierarchy already exists, LinkHie has
            // made it current, so the levels are appended to it, and true is returned either way.
            CreateHie(hieName, id);
            foreach (string levelName in levelNames)
            {
                CreateHieLevel(levelName);
            }
            return true;
        }

        /// <summary>
        /// 创建维度体系
        /// </summary>
        /// <param name="hieName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CreateHie(string hieName, string id)
        {
            if (!LinkHie(hieName))
            {
                // Added to the current dimension field, which CreateCubeLinkDim also changes.
                // Create or link the intended dimension right before calling.
                hierarchy = this.dimension.Hierarchies.Add(hieName, id);
                hierarchy.AllMemberName = "All";
                return true;
            }
            return false;
        }

        /// <summary>
        /// 链接维度体系
        /// </summary>
        /// <param name="hieName"></param>
        /// <returns></returns>
        public bool LinkHie(string hieName)
        {
            // Searches the current dimension only, so hierarchies of other dimensions are not
            // seen.
            if (this.dimension.Hierarchies.ContainsName(hieName))
            {
                hierarchy = this.dimension.Hierarchies.GetByName(hieName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 删除维度体系
        /// </summary>
        /// <param name="hieName"></param>
        public void DeleteHie(string hieName)
        {
            if (LinkHie(hieName))
            {
                this.dimension.Hierarchies.Remove(this.hierarchy);
            }
        }

        /// <summary>
        /// 给维度体系增加级别
        /// </summary>
        /// <param name="levelName"></param>
        public void CreateHieLevel(string levelName)
        {
            // Duplicate level names are skipped. The level's source attribute is found by the same
            // name in attributesColl, so CreateLevel must first have made an attribute with that
            // name.
            if (this.hierarchy.Levels.ContainsName(levelName) == false)
            {
                Level lv = hierarchy.Levels.Add(levelName);
                lv.SourceAttributeID = this.attributesColl.GetByName(levelName).ID;
            }
        }

        /// <summary>
        /// 给维度体系增加级别
        /// </summary>
        /// <param name="levelNames"></param>
        public void CreateHieLevel(List<string> levelNames)
        {
            foreach (string levelName in levelNames)
            {
                CreateHieLevel(levelName);
            }
        }

        /// <summary>
        /// 删除维度中的级别
        /// </summary>
        /// <param name="levelName"></param>
        public void DeleteHieLevel(string levelName)
        {
            // Like DeleteLevel, sends the change to the server at once through UpdateDim.
            if (this.hierarchy.Levels.ContainsName(levelName))
            {
                Level lv = this.hierarchy.Levels.GetByName(levelName);
                this.hierarchy.Levels.Remove(lv);
                UpdateDim();
            }
        }

        #endregion

        #region 立方体操作

        /// <summary>
        /// 创建立方体
        /// </summary>
        /// <param name="cubeName"></param>
        /// <param name="id"></param>
        /// <param name="dataSourceViewName"></param>
        /// <returns></returns>
        public bool CreateCube(string cubeName, string id, string dataSourceViewName)
        {
            // An existing cube becomes current through LinkCube and false is returned. The view
            // argument is then ignored.
            if (false == LinkCube(cubeName))
            {
                this.cube = this.database.Cubes.Add(cubeName, id);
                // The view is looked up by name and replaces the view field. CreateMeasure,
                // CreateGroupLinkDim and CreateLevel then bind their columns from this view.
                this.dataSourceView = this.database.DataSourceViews.GetByName(dataSourceViewName);
                this.cube.Source = new DataSourceViewBinding(this.dataSourceView.ID);
                this.cube.StorageMode = StorageMode.Molap;
                this.cube.Visible = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 链接立方体
        /// </summary>
        /// <param name="cubeName"></param>
        /// <returns></returns>
        public bool LinkCube(string cubeName)
        {
            if (this.database.Cubes.ContainsName(cubeName))
            {
                this.cube = this.database.Cubes.GetByName(cubeName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 删除立方体
        /// </summary>
        /// <param name="cubeName"></param>
        public void DeleteCube(string cubeName)
        {
            if (LinkCube(cubeName))
            {
                // Drops the cube on the server, then removes it from the local collection.
                this.cube.Drop();
                this.database.Cubes.Remove(this.cube, true);
                // Clearing the field makes later cube calls fail until LinkCube or CreateCube runs
                // again.
                this.cube = null;
            }
        }

        /// <summary>
        /// 更新立方体
        /// </summary>
        public void UpdateCube()
        {
            // ExpandFull sends the cube's contained objects in the same update: measure groups,
            // partitions and MDX scripts.
            this.cube.Update(UpdateOptions.ExpandFull);
        }

        /// <summary>
        /// 更新立方体
        /// </summary>
        /// <param name="updateOptions"></param>
        public void UpdateCube(UpdateOptions updateOptions)
        {
            this.cube.Update(updateOptions);
        }


        /// <summary>
        /// 将维度链接到立方体上
        /// </summary>
        /// <param name="dimNames"></param>
        public void CreateCubeLinkDim(List<string> dimNames)
        {
            foreach (string dimName in dimNames)
            {
                CreateCubeLinkDim(dimName);
            }
        }

        /// <summary>
        /// 将维度链接到立方体上
        /// </summary>
        /// <param name="dimName"></param>
        public void CreateCubeLinkDim(string dimName)
        {
            // Looks up the database dimension by name and adds it to the cube by ID. This also
            // overwrites the dimension field, while attributesColl keeps pointing at the dimension
            // last created or linked.
            this.dimension = this.database.Dimensions.GetByName(dimName);
            this.cubeDim = this.cube.Dimensions.Add(this.dimension.ID);
        }

        /// <summary>
        /// 断开立方体与维度的连接
        /// </summary>
        /// <param name="dimName"></param>
        public void DeleteCubeLinkDim(string dimName)
        {
            CubeDimension cubeDim = this.cube.Dimensions.GetByName(dimName);
            this.cube.Dimensions.Remove(cubeDim);
        }

        #endregion

        #region 立方体维度分组操作

        /// <summary>
        /// 创建维度分组
        /// </summary>
        /// <param name="groupName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool CreateGroup(string groupName, string id)
        {
            // A duplicate group name returns false but, unlike the checks built on Link methods,
            // does not make the existing group current.
            if (!this.cube.MeasureGroups.ContainsName(groupName))
            {
                this.measureGroup = this.cube.MeasureGroups.Add(groupName, id);
                this.measureGroup.StorageMode = StorageMode.Molap;
                this.measureGroup.ProcessingMode = ProcessingMode.LazyAggregations;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 链接度量分组
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public bool LinkGroup(string groupName)
        {
            if (this.cube.MeasureGroups.ContainsName(groupName))
            {
                this.measureGroup = this.cube.MeasureGroups.GetByName(groupName);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 删除维度分组
        /// </summary>
        /// <param name="groupName"></param>
        public void DeleteGroup(string groupName)
        {
            if (LinkGroup(groupName))
            {
                this.cube.MeasureGroups.Remove(this.measureGroup);
            }
        }

        /// <summary>
        /// 更新维度分组
        /// </summary>
        public void UpdateGroup()
        {
            this.measureGroup.Update();
        }

        /// <summary>
        /// 将维度分组链接到立方体维度中
        /// </summary>
        /// <param name="dimName">维度名称</param>
        /// <param name="fkTableName">维度表名称</param>
        /// <param name="fkColumnName">维度表中与立方体事实表相关的值</param>
        public void CreateGroupLinkDim(string dimName, string fkTableName, string fkColumnName)
        {
            // Takes the cube dimension by name and attaches a regular measure-group dimension for
            // it to the current group.
            this.cubeDim = this.cube.Dimensions.GetByName(dimName);
            this.regMGDim = this.measureGroup.Dimensions.Add(this.cubeDim.ID);

            string tDimAttriID = "";
            // Scans for the first attribute whose usage is Key, and uses its ID as the granularity
            // attribute of the link.
            for (int i = 0; i < cubeDim.Dimension.Attributes.Count; i++)
            {
                if (cubeDim.Dimension.Attributes[i].Usage == AttributeUsage.Key)
                {
                    tDimAttriID = this.cubeDim.Dimension.Attributes[i].ID;
                    break;
                }
            }
            this.meaGA = regMGDim.Attributes.Add(tDimAttriID);
            this.meaGA.Type = MeasureGroupAttributeType.Granularity;
            // The group side of the join is the given table and column, resolved in the current
            // view field. The resulting binding becomes the granularity attribute's key column.
            DataItem di = CreateDataItem(dataSourceView, fkTableName, fkColumnName);
            this.meaGA.KeyColumns.Add(di);
        }

        /// <summary>
        /// 将维度分组与立方体维度断开连接
        /// </summary>
        /// <param name="dimName"></param>
        public void DeleteGroupLinkDim(string dimName)
        {
            this.cubeDim = this.cube.Dimensions.GetByName(dimName);
            // Removes the link by cube dimension ID, then sends the group to the server at once
            // through UpdateGroup.
            this.measureGroup.Dimensions.Remove(this.cubeDim.ID);
            UpdateGroup();
        }


        #endregion

        #region 分区操作

        /// <summary>
        /// 创建独立分区
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="dateTime">日期</param>
        public void CreatePartition(string tableName, DateTime dateTime)
        {
            // The name is tableName followed by the date's four-digit year and two-digit month,
            // giving one partition per month. A second call with another day of the same month
            // finds the name and adds nothing.
            string parName = tableName + dateTime.ToString("yyyyMM");
            if (this.measureGroup.Partitions.IndexOfName(parName) < 0)
            {
                this.partition = this.measureGroup.Partitions.Add(parName);
                // QueryBinding needs the current data source ID. The query has no filter, so the
                // binding reads the whole table.
                this.partition.Source = new QueryBinding(this.dataSource.ID, "Select * From " + tableName);
                this.partition.StorageMode = StorageMode.Molap;
            }
        }

        /// <summary>
        /// 创建独立分区
        /// </summary>
        /// <param name="partitionName"></param>
        /// <param name="tableName"></param>
        /// <param name="partitionType"></param>
        /// <param name="partitionPath"></param>
        public void CreatePartition(string partitionName, string tableName, string partitionType, string partitionPath)
        {
            // Unlike the monthly overload, an existing partition with this name becomes current
            // rather than being skipped. The source query again selects every row of tableName.
            if (this.measureGroup.Partitions.IndexOfName(partitionName) < 0)
            {
                this.partition = this.measureGroup.Partitions.Add(partitionName);
                this.partition.Source = new QueryBinding(this.dataSource.ID, "Select * From " + tableName);
                this.partition.StorageMode = StorageMode.Molap;
            }
            else
            {
                this.partition = measureGroup.Partitions[partitionName];
            }
        }

        #endregion

        #region 度量操作

        /// <summary>
        /// 创建度量
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="format"></param>
        /// <param name="folderName"></param>
        /// <param name="aggregateFunction"></param>
        /// <returns></returns>
        public bool CreateMeasure(string tableName, string fieldName, string id, string name, string description, string format, string folderName, AggregationFunction aggregateFunction)
        {
            // Names are unique by display name within the current group. The column is resolved in
            // the current view, so the table and field must exist in its schema.
            if (measureGroup.Measures.IndexOfName(name) < 0)
            {
                this.measure = this.measureGroup.Measures.Add(name, id);
                this.measure.Source = CreateDataItem(this.dataSourceView, tableName, fieldName);
                this.measure.AggregateFunction = aggregateFunction;
                this.measure.FormatString = format;
                this.measure.Description = description;
                this.measure.DisplayFolder = folderName;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 删除度量
        /// </summary>
        /// <param name="measureName"></param>
        public void DeleteMeasure(string measureName)
        {
            if (this.measureGroup.Measures.ContainsName(measureName))
            {
                this.measureGroup.Measures.Remove(this.measureGroup.Measures.GetByName(measureName));
            }
        }

        #endregion

        #region 度量计算操作

        /// <summary>
        /// 创建计算型度量
        /// </summary>
        /// <param name="name"></param>
        /// <param name="expression"></param>
        public void CreateComputeMeasure(string name, string expression)
        {
            // For example, name 'Margin' with expression '[Measures].[Sales]-[Measures].[Cost]'
            // gives 'CALCULATE; Create Member CurrentCube.[Measures].[Margin] As
            // [Measures].[Sales]-[Measures].[Cost]'.
            string s = "CALCULATE; " +
                                    "Create Member CurrentCube.[Measures].[" + name + "] As " +
                                    expression;
            this.mdxScript = new MdxScript();
            this.command = new Command();
            this.mdxScript.Name = name;
            this.command.Text = s;
            this.mdxScript.Commands.Add(this.command);
            // Each call adds one more MdxScript to the cube, named after the measure. Nothing
            // checks for an existing script or member with that name.
            this.cube.MdxScripts.Add(this.mdxScript);
        }


        #endregion

        #region 增加表计算列

        /// <summary>
        /// 增加表计算列
        /// </summary>
        /// <param name="dsv"></param>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="computedColumnName"></param>
        /// <param name="expression"></param>
        public void AddComputedColumn(DataSourceView dsv, OleDbConnection connection, string tableName, string computedColumnName, string expression)
        {
            var dataSet = new DataSet();
            dataSet.Locale = System.Globalization.CultureInfo.CurrentCulture;
            // The column's type is found by asking the database for the schema of a query with
            // WHERE 1=0, which returns no rows. Closing brackets are doubled, so a column named
            // a]b is quoted as [a]]b].
            OleDbDataAdapter tableAdapter = new OleDbDataAdapter("SELECT (" + expression + ") AS [" + computedColumnName.Replace("]", "]]") + "] FROM [dbo].[" + tableName.Replace("]", "]]") + "] WHERE 1=0", connection);

            // FillSchema stores the result under tableName in the scratch DataSet, and the
            // expression column is then found by its alias.
            DataTable[] columnsTables = tableAdapter.FillSchema(dataSet, SchemaType.Mapped, tableName);
            var tableColumnSchema = columnsTables[0];
            var dataColumn = tableColumnSchema.Columns[computedColumnName];
            tableColumnSchema.Constraints.Clear();       // need to remove the primary key constraint so the computed column can be removed

            tableColumnSchema.Columns.Remove(dataColumn);
            // Tags the detached column so the view treats it as a logical column computed from
            // expression, not one read from the database.
            dataColumn.ExtendedProperties.Add("DbColumnName", computedColumnName);
            dataColumn.ExtendedProperties.Add("ComputedColumnExpression", expression);
            dataColumn.ExtendedProperties.Add("IsLogical", "True");

            // The table must already be in the view schema under tableName, for example through
            // CreateView or AddTable. The column is only added in memory; nothing here sends it to
            // the server.
            dsv.Schema.Tables[tableName].Columns.Add(dataColumn);
        }

        #endregion

        #region 处理功能

        /// <summary>
        /// 全部处理
        /// </summary>
        public void ProcessCubeByFull()
        {
            // AddRole sends the 'role' role, and its read permission for Everyone, to the server
            // before any processing. The structure is processed next, then the cube fully.
            AddRole();
            ProcessCubeByStructure();
            this.cube.Process(ProcessType.ProcessFull);
        }

        /// <summary>
        /// 更新维度属性数据
        /// </summary>
        public void ProcessDataByDim()
        {
            // Processes only the current dimension's data.
            this.dimension.Process(ProcessType.ProcessData);
        }

        /// <summary>
        /// 更新分组属性数据
        /// </summary>
        public void ProcessDataByGroup()
        {
            // Processes only the current measure group's data.
            this.measureGroup.Process(ProcessType.ProcessData);
        }

        /// <summary>
        /// 增量处理
        /// </summary>
        public void ProcessCubeByAdd()
        {
            // ProcessAdd adds new fact data to what the cube already holds rather than reloading
            // it.
            this.cube.Process(ProcessType.ProcessAdd);
        }

        /// <summary>
        /// 处理数据
        /// </summary>
        public void ProcessCubeByData()
        {
            this.cube.Process(ProcessType.ProcessData);
        }

        /// <summary>
        /// 处理结构
        /// </summary>
        public void ProcessCubeByStructure()
        {
            this.cube.Process(ProcessType.ProcessStructure);
        }

        #endregion

        #region 权限操作

        /// <summary>
        /// 新建角色
        /// </summary>
        /// <param name="roleName"></param>
        public void AddRole(string roleName)
        {
            // Gets the role by name or creates it. The role field then points to it for AddUser
            // and UpdateRole, and a new role stays local until UpdateRole sends it.
            if (database.Roles.ContainsName(roleName) == false)
            {
                role = database.Roles.Add(roleName);
            }
            else
            {
                role = database.Roles.GetByName(roleName);
            }
        }

        /// <summary>
        /// 新建角色
        /// </summary>
        public void AddRole()
        {
            // Fixed role name 'role' with the member 'Everyone'. Repeated calls reuse both, since
            // AddRole and AddUser skip existing entries.
            AddRole("role");
            AddUser("Everyone");
            UpdateRole();
        }

        /// <summary>
        /// 关联用户和角色
        /// </summary>
        /// <param name="userName"></param>
        public void AddUser(string userName)
        {
            bool isExist = false;
            // Checks for duplicates by member name, so calling twice for the same user adds only
            // one member.
            foreach (RoleMember member in role.Members)
            {
                if (member.Name == userName)
                {
                    isExist = true;
                    break;
                }
            }
            if (isExist == false)
            {
                role.Members.Add(new RoleMember(userName));
            }
        }

        /// <summary>
        /// 更新角色
        /// </summary>
        public void UpdateRole()
        {
            // The role is sent first, so it exists on the server before a permission refers to its
            // ID.
            role.Update();

            bool isExist = false;
            // A permission for this role is created only once, and an existing one keeps whatever
            // rights it had. A new one grants read access only: no administration, no processing
            // and no reading of definitions.
            foreach (DatabasePermission dp in this.database.DatabasePermissions)
            {
                if (dp.RoleID == this.role.ID)
                {
                    isExist = true;
                    break;
                }
            }

            if (isExist == false)
            {
                databasePermission = this.database.DatabasePermissions.Add(role.ID);
                databasePermission.Administer = false;
                databasePermission.Process = false;
                databasePermission.Read = ReadAccess.Allowed;
                databasePermission.ReadDefinition = ReadDefinitionAccess.None;
                databasePermission.Update();
            }
        }

        #endregion

        private DataSet GenerateDWSchema(string connectionName, List<string> tableNames)
        {
            // One connection object is shared by all table reads. The adapter opens and closes it
            // around each FillSchema call.
            var conn = new OleDbConnection(connectionName);
            var dataSet = new DataSet();
            foreach (string tableName in tableNames)
            {
                // WHERE 1=0 returns columns but no rows, and AddWithKey also brings primary keys
                // into the schema. Tables are read from the dbo schema only, with closing brackets
                // in names doubled.
                string sqlCommandString = "Select * From [dbo].[" + tableName.Replace("]", "]]") + "] Where 1=0";
                OleDbDataAdapter da = new OleDbDataAdapter(sqlCommandString, conn);
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                DataTable[] ts = da.FillSchema(dataSet, SchemaType.Mapped, tableName);
                DataTable t = ts[0];
                // These extended properties tell the data source view which dbo table each
                // DataTable stands for.
                t.ExtendedProperties.Add("TableType", "Table");
                t.ExtendedProperties.Add("DbSchemaName", "dbo");
                t.ExtendedProperties.Add("DbTableName", tableName);
                t.ExtendedProperties.Add("FriendlyName", tableName);
            }
            return dataSet;
        }

        private DataItem CreateDataItem(DataSourceView parDsv, string parTableName, string parColumnName)
        {
            // The table and column must exist in the view schema, or a null lookup throws. The
            // column's .NET type is then converted to the OLE DB type that DataItem takes.
            DataTable parTable = parDsv.Schema.Tables[parTableName];
            DataColumn dc = parTable.Columns[parColumnName];
            return new DataItem(parTableName, parColumnName, OleDbTypeConverter.GetRestrictedOleDbType(dc.DataType));
        }

        private void AddTable(DataSourceView dsv, OleDbConnection connection, string tableName)
        {
            // Same schema read as GenerateDWSchema, but the table goes straight into an existing
            // view's schema instead of a new DataSet.
            OleDbDataAdapter tableAdapter = new OleDbDataAdapter("SELECT * FROM [dbo].[" + tableName.Replace("]", "]]") + "] WHERE 1=0", connection);
            DataTable[] columnsTables = tableAdapter.FillSchema(dsv.Schema, SchemaType.Mapped, tableName);
            DataTable tableColumnSchema = columnsTables[0];
            tableColumnSchema.ExtendedProperties.Add("TableType", "Table");
            tableColumnSchema.ExtendedProperties.Add("DbSchemaName", "dbo");
            tableColumnSchema.ExtendedProperties.Add("DbTableName", tableName);
            tableColumnSchema.ExtendedProperties.Add("FriendlyName", tableName);
        }
    }
}
