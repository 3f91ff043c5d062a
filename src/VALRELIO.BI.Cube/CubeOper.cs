/*
 * Builds and maintains an Analysis Services OLAP database for a theme by driving an IOlapHelper
 * against the server and database named in an MSOlapConnection. Create makes sure the database and
 * data source exist, then builds a data source view of fact and dimension tables with their
 * foreign-key relations, then the dimensions, then the cube with measure groups, measures,
 * dimension links and partitions, and finally processes it fully. The processing methods connect,
 * link the database and cube, run one processing mode and disconnect. Each public operation opens
 * its own connection and disconnects at the end, so the helper's connection and its current linked
 * object are state carried from one call to the next within an operation. Server object names come
 * from AliasHelper.GetDefaultAlias applied to an alias and a name.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model.BI;
using VALRELIO.Runtime.Metadata.Model.BI.Cube;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.BI.Common;
using Microsoft.AnalysisServices;
using VALRELIO.Runtime.Metadata.Model.Function;


namespace VALRELIO.BI.Cube
{
    public class CubeOper : ICubeOper
    {
        /// <summary>
        /// Created lazily by InitMDDB and then reused by later operations; every path that touches
        /// it calls InitMDDB first, either directly or through Create or LinkCube.
        /// </summary>
        private IOlapHelper mddb;
        MSOlapConnection msOlapConnection;

        /// <summary>
        /// Kept private so an instance always has connection settings.
        /// </summary>
        private CubeOper() { }
        public CubeOper(MSOlapConnection msOlapConnection)
        {
            this.msOlapConnection = msOlapConnection;
        }
        /// <summary>
        /// 删除指定数据库
        /// </summary>
        public void DeleteDataBase()
        {
            InitMDDB();
            mddb.Connect(msOlapConnection.MSOlapDBServer);
            mddb.DeleteDatabase(msOlapConnection.MSOlapDBName);
            mddb.Disconnect();
        }
        private void InitMDDB()
        {
            if (mddb == null)
            {
                mddb = new OlapHelper();
            }
        }
        #region 主题的CRUD处理
        /// <summary>
        /// 新建主题
        /// </summary>
        public void Create(IThemeInfo themeInfo)
        {
            // The order matters: ConnectServer creates the database and data source that the view
            // needs, and dimensions must exist before CreateTheme links them into the cube by
            // name.
            InitMDDB();
            ConnectServer();
            CreateView(themeInfo);
            CreateDim(themeInfo);
            CreateTheme(themeInfo);
            mddb.Disconnect();
        }
        /// <summary>
        /// 更新主题
        /// </summary>
        public void Update(IThemeInfo themeInfo)
        {
            // The cube is deleted and rebuilt, but CreateView returns early when the view already
            // exists and CreateDim skips dimensions that LinkDim finds, so an existing view and
            // existing dimensions are kept as they are.
            Delete(themeInfo);
            Create(themeInfo);
        }
        /// <summary>
        /// 删除主题
        /// </summary>
        public void Delete(IThemeInfo themeInfo)
        {
            InitMDDB();
            mddb.Connect(msOlapConnection.MSOlapDBServer);
            mddb.LinkDatabase(msOlapConnection.MSOlapDBName);
            // Only the cube is removed; the database, the data source view and the dimensions stay
            // on the server.
            mddb.DeleteCube(AliasHelper.GetDefaultAlias(themeInfo.Alias, themeInfo.Name));
            mddb.Disconnect();
        }
        /// <summary>
        /// 将数据导入主题
        /// </summary>
        public void ProcessByFull(IThemeInfo themeInfo)
        {
            LinkCube(themeInfo);
            mddb.ProcessCubeByFull();
            mddb.Disconnect();
        }
        /// <summary>
        /// 将事实表主键大于当前主键的数据导入主题
        /// </summary>
        public void ProcessByAdd(IThemeInfo themeInfo)
        {
            LinkCube(themeInfo);
            mddb.ProcessCubeByAdd();
            mddb.Disconnect();
        }
        /// <summary>
        ///  导入数据
        /// </summary>
        public void ProcessByData(IThemeInfo themeInfo)
        {
            InitMDDB();
            mddb.Connect(msOlapConnection.MSOlapDBServer);
            mddb.LinkDatabase(msOlapConnection.MSOlapDBName);

            // Each distinct dimension is processed first, then each measure group of the cube, so
            // groups load against dimensions that have already been processed.
            List<IDimInfo> dims = GetAllDim(themeInfo);

            foreach (IDimInfo d in dims)
            {
                mddb.LinkDim(AliasHelper.GetDefaultAlias(d.Alias, d.Name));
                mddb.ProcessDataByDim();
            }
            mddb.LinkCube(AliasHelper.GetDefaultAlias(themeInfo.Alias, themeInfo.Name));
            foreach (IGroupInfo g in themeInfo.Groups)
            {
                mddb.LinkGroup(AliasHelper.GetDefaultAlias(g.Alias, g.Name));
                mddb.ProcessDataByGroup();
            }
            mddb.Disconnect();
        }
        /// <summary>
        ///  更新结构
        /// </summary>
        public void ProcessByStructure(IThemeInfo themeInfo)
        {
            LinkCube(themeInfo);
            mddb.ProcessCubeByStructure();
            mddb.Disconnect();
        }
        /// <summary>
        /// 连接主题的立方体
        /// </summary>
        private void LinkCube(IThemeInfo themeInfo)
        {
            // Leaves the connection open with the cube linked; each caller runs one processing
            // call and then disconnects.
            InitMDDB();
            mddb.Connect(msOlapConnection.MSOlapDBServer);
            mddb.LinkDatabase(msOlapConnection.MSOlapDBName);
            mddb.LinkCube(AliasHelper.GetDefaultAlias(themeInfo.Alias, themeInfo.Name));
        }
        #endregion
        /// <summary>
        /// 连接服务器
        /// </summary>
        private void ConnectServer()
        {
            // Relies on Create having called InitMDDB, since this is its only caller.
            mddb.Connect(msOlapConnection.MSOlapDBServer);
            mddb.CreateDatabase(msOlapConnection.MSOlapDBName, msOlapConnection.MSOlapDBName);
            mddb.UpdateServer();

            mddb.CreateDataSource(msOlapConnection.DSName, msOlapConnection.DWConnecting);
            mddb.UpdateDataSource();
        }
        /// <summary>
        /// 创建DataSourceView
        /// </summary>
        private void CreateView(IThemeInfo theme)
        {
            #region 创建视图信息
            /* step 1
             * 创建SourceView
             * 应取主题中的Group数据中的实际事实表，和Dimension内的维度表
             * 在Group中添加事实表，取事实表目录下所有非事实表名的表，
             * 并由Group中的Dimension域获取表名，
             * 之后Copy到表名List中，创建SourceView
             */
            List<string> fullNames = new List<string>();
            //参数1: 表名列表; 参数2,输出实体名列表
            List<string> nameList = GetAllTableNames(theme, out fullNames);
            #region 创建视图及关系
            // The view uses the theme name while the diagram uses the alias; a false result from
            // CreateView means the view is kept, so no relations are added.
            string dsvName = theme.Name;
            string diagramName = AliasHelper.GetDefaultAlias(theme.Alias, theme.Name);
            //添加视图及表
            if (!mddb.CreateView(diagramName, dsvName, msOlapConnection.DWConnecting, nameList))
            {
                //视图已存在，沿用其表及关系
                return;
            }
            //生成关系图
            //遍历表,对于有外键的表，先加外键
            foreach (string tableName in fullNames)
            {
                // fullNames holds namespace-qualified names for the metadata lookup, while the
                // relation call uses the part after the last dot, matching the short names given
                // to the view; e.g. "Sales.FactOrder" becomes "FactOrder".
                IDataTableInfo table = BIDatatableInfoContainer.Instance.GetDataTable(tableName);
                foreach (IForeignKeyInfo fk in table.ForeignKeys)
                {
                    //添加主-外键关系
                    string pkField = fk.Columns[0].ColumnName;
                    // Only the first column pair of each foreign key is used: this table's column
                    // and the column it references in the master table.
                    string fkField = fk.Columns[0].RefColumnName;
                    string foreignTableName = GetForeignTableName(fk);
                    string tableSname = tableName.Substring(tableName.LastIndexOf('.') + 1);
                    mddb.CreateViewRelation(tableSname, pkField, foreignTableName, fkField);
                }
            }
            //更新数据库图
            mddb.UpdateView();
            #endregion
            #endregion
        }
        /// <summary>
        /// 创建维度
        /// </summary>
        private void CreateDim(IThemeInfo theme)
        {
            #region 创建Dim信息
            /* step 1
            * 新建维度对象
           */
            List<IDimInfo> dims = GetAllDim(theme);

            #region 创建维度

            foreach (IDimInfo d in dims)
            {                
                this.CreateDim(d);
            }
            #endregion
            #endregion
        }
        /// <summary>
        /// 按维度类型创建单个维度
        /// </summary>
        private void CreateDim(IDimInfo dim)
        {
            AbstractBuildDim buildDim = null;
            // A dimension that already exists on the server is left untouched, so a dimension
            // shared by several themes is built only once and a changed definition is not applied
            // to it.
            if (mddb.LinkDim(AliasHelper.GetDefaultAlias(dim.Alias, dim.Name)))
            {
                return;
            }
            // The dimension type picks the builder subclass; the builder fills the dimension
            // through the helper and UpdateDim then saves it.
            if (dim.DimType == DimType.Date)
            {
                buildDim = new BuildDimByDate();
            }
            else if (dim.DimType == DimType.Entity)
            {
                buildDim = new BuildDimByEntity();
            }
            else if (dim.DimType == DimType.Enum)
            {
                buildDim = new BuildDimByEnum();
            }
            else if (dim.DimType == DimType.DataDict)
            {
                buildDim = new BuildDimByDataDict();
            }
            else if (dim.DimType == DimType.Paternity)
            {
                buildDim = new BuildDimByPaternity();
            }
            buildDim.CreateDim(dim, mddb);
            mddb.UpdateDim();
        }
        /// <summary>
        /// 创建主题
        /// </summary>
        private void CreateTheme(IThemeInfo theme)
        {
            #region 创建Cube信息
            /* step 1
             * 新建Cube对象
             * 由Theme的域，获得Cube对象的域
            */
            string cubeName = theme.Name;
            string cubeSubName = AliasHelper.GetDefaultAlias(theme.Alias, theme.Name);
            mddb.CreateCube(cubeSubName, cubeName, cubeSubName);
            /* step 2
             * 创建Cube中的维度对象
             * 读取Theme中的Dimension，组成维度对象
             */
            List<IDimInfo> dims = GetAllDim(theme);
            // Every distinct dimension used by any group is attached to the cube before the groups
            // are built, so the group links below can refer to them.
            foreach (IDimInfo d in dims)
            {
                string dimSubName = AliasHelper.GetDefaultAlias(d.Alias, d.Name);
                mddb.CreateCubeLinkDim(dimSubName);
            }
            /* step 3
             * 创建Cube中的组对象
             * 读取Cube中的Group类，
             * 在Cube中增加组对象
            */
            foreach (IGroupInfo g in theme.Groups)
            {
                //创建度量组
                //读取组的域，创建MeasureGroup            

                cubeName = g.Name;
                cubeSubName = AliasHelper.GetDefaultAlias(g.Alias, g.Name);
                mddb.CreateGroup(cubeSubName, cubeName);//此处处理创建度量组
                CreateMeasure(g);
                /* step 3.2
                 * 创建MsrGrp中的Dimension对象
                 * 
                */
                IDataTableInfo factTable = BIDatatableInfoContainer.Instance.GetDataTable(theme.Namespace + "." + g.DwTable);
                //获得此组中的维度参考
                foreach (IDimRefInfo dim in g.Dims)
                {
                    // fkList is new for each dimension reference, and the loop breaks after the
                    // first match, so each reference gets at most one link. For example, with
                    // foreign keys CustomerId and ShipCustomerId both pointing at a dimension's
                    // lowest-level table Customer, only CustomerId is linked.
                    List<string> fkList = new List<string>();
                    foreach (IForeignKeyInfo fk in factTable.ForeignKeys)
                    {
                        //添加主-外键关系
                        string pkField = fk.Columns[0].ColumnName;
                        //维度中，若存在TableName ==FactTable主键主表的维度，即创建关联
                        ILevelInfo minLevel = dim.DimInfo.MinLevel();
                        // A foreign key matches when its master table name equals the DwTable of
                        // the dimension's MinLevel; the fact table was looked up with the theme
                        // namespace, the same full name GetAllTableNames built for it.
                        if (GetForeignTableName(fk) == minLevel.DwTable)
                        {
                            string dimName = AliasHelper.GetDefaultAlias(dim.DimInfo.Alias, dim.DimInfo.Name);

                            if (!(fkList.Exists(m => m == pkField)))
                            {
                                mddb.CreateGroupLinkDim(dimName, g.DwTable, pkField);
                                fkList.Add(pkField);
                                break;
                            }
                        }
                    }
                }
                //Cube添加度量组后，创建分区
                mddb.CreatePartition(g.DwTable, DateTime.Now);
            }
            /* step 4
             * 保存，完成Cube创建
            */
            mddb.UpdateCube();
            // Creation ends with full processing, so a new cube is loaded with data straight away.
            mddb.ProcessCubeByFull();
            #endregion
        }
        /// <summary>
        /// 创建度量
        /// </summary>
        private void CreateMeasure(IGroupInfo group)
        {
            foreach (IMeasureInfo measure in group.Measures)
            {
                string name = measure.Name;
                string subName = AliasHelper.GetDefaultAlias(measure.Alias, measure.Name);
                // AggFun is mapped by its name, ignoring case, onto the AMO AggregationFunction
                // enum, so "sum" becomes Sum; a name with no matching member makes Enum.Parse
                // throw.
                AggregationFunction af = (AggregationFunction)Enum.Parse(typeof(AggregationFunction), measure.AggFun.ToString(), true);   //聚合方式
                mddb.CreateMeasure(group.DwTable, measure.DwField, name, subName, measure.Description.ToString(), measure.Format, "", af);
            }
        }
        /// <summary>
        /// 获得主题下的全部表
        /// 不允许重复
        /// </summary>
        private List<string> GetAllTableNames(IThemeInfo theme, out List<string> fullNames)
        {
            // Duplicates are removed by short table name, with fact tables qualified by the theme
            // namespace and level tables by their dimension's namespace. For example, group 1 has
            // FactSales with levels DimDate and DimCustomer, and group 2 has FactReturns with
            // DimDate. The result is nameList = [FactSales, DimDate, DimCustomer, FactReturns],
            // and fullNames runs in parallel with the qualified names. Same-named tables from two
            // namespaces keep only the first.
            fullNames = new List<string>();

            List<string> nameList = new List<string>();
            foreach (IGroupInfo group in theme.Groups)
            {
                if (!nameList.Contains(group.DwTable))
                {
                    fullNames.Add(theme.Namespace + "." + group.DwTable);
                    nameList.Add(group.DwTable);
                }
                foreach (IDimRefInfo dim in group.Dims)
                {
                    foreach (ILevelInfo level in dim.DimInfo.LevelInfos)
                    {
                        if (!nameList.Contains(level.DwTable))
                        {
                            fullNames.Add(dim.DimInfo.Namespace + "." + level.DwTable);
                            nameList.Add(level.DwTable);
                        }
                    }
                }
            }
            return nameList;
        }

        /// <summary>
        /// 获取维度对象的集合
        /// </summary>
        private List<IDimInfo> GetAllDim(IThemeInfo theme)
        {
            // Distinct dimensions in order of first appearance across groups; List.Contains uses
            // the default equality of IDimInfo.
            List<IDimInfo> dims = new List<IDimInfo>();
            foreach (IGroupInfo group in theme.Groups)
            {
                foreach (IDimRefInfo dim in group.Dims)
                {
                    if (!dims.Contains(dim.DimInfo))
                    {
                        dims.Add(dim.DimInfo);
                    }
                }
            }
            return dims;
        }

        private ILevelInfo GetMinLevel(IDimInfo dim)
        {
            // The last entry of LevelInfos is taken as the lowest level; an empty list makes the
            // index -1 and throws.
            return dim.LevelInfos[dim.LevelInfos.Count - 1];
        }

        /// <summary>
        /// 获取外键表表名
        /// </summary>
        public static string GetForeignTableName(IForeignKeyInfo foreignKey)
        {
            // Prefers the loaded master table's name; otherwise it takes the text after the last
            // dot of MasterTableName, so "dw.DimCustomer" gives "DimCustomer", and a name with no
            // dot is returned whole because LastIndexOf returns -1. A null key gives null.
            if (foreignKey != null)
            {
                if (foreignKey.MasterTable != null)
                {
                    return foreignKey.MasterTable.Name;
                }
                else
                {
                    return foreignKey.MasterTableName.Substring(foreignKey.MasterTableName.LastIndexOf(".") + 1);
                }
            }
            else
                return null;
        }

    }
    /// <summary>
    /// MS Sql Server
    /// </summary>
    public class MSOlapConnection
    {
        /// <summary>
        /// CubeOper uses DSName and DWConnecting for the data source and view, and MSOlapDBServer
        /// and MSOlapDBName to connect to and select the OLAP database.
        /// </summary>
        public string DSName { get; set; }
        public string DWProviderName { get; set; }
        public string DWConnecting { get; set; }
        public string MSOlapDBServer { get; set; }
        public string MSOlapDBName { get; set; }
        public string MSOlapDBConnection { get; set; }
    }
}
