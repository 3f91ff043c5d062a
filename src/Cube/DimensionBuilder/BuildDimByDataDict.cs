/*
 * Builds a parent-child cube dimension from a single-level data-dictionary table.
 * CreateDataDictRelation first relates the table to itself and refreshes the view. CreateDim then
 * creates the dimension and two attributes on the first level's table: a key attribute over the
 * table's first primary-key column, and a parent attribute over SYS_PERENTKEY.
 */
using System;
using VALRELIO.Runtime.Metadata.Model.BI;
using Microsoft.AnalysisServices;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.BI.Common;

namespace VALRELIO.BI.Cube
{
    class BuildDimByDataDict : AbstractBuildDim
    {
        public override void CreateDim(IDimInfo dim, IOlapHelper mddb)
        {
            //先创建父子关系
            CreateDataDictRelation(dim, mddb);
            string name = dim.Name;
            string defaultAlias = AliasHelper.GetDefaultAlias(dim.Alias, dim.Name);
            //先建一个维度,名字和类别无所谓,可以修改一下
            mddb.CreateDim(defaultAlias, name);

            ILevelInfo levelInfo = dim.LevelInfos[0];
            //主键包含IsAggregate属性
            AttributeUsage key = AttributeUsage.Key;
            OrderBy orderBy = OrderBy.Key;
            AttributeType type = AttributeType.Name;
            // The table metadata is looked up by the dimension's Namespace and the level's DwTable
            // joined with a dot, e.g. Namespace "Sales" and DwTable "D_Area" give "Sales.D_Area".
            IDataTableInfo dataTableInfo = VALRELIO.BI.Common.BIDatatableInfoContainer.Instance.GetDataTable(dim.Namespace + "." + levelInfo.DwTable);

            //先创建Key
            defaultAlias = dataTableInfo.PrimaryKey.Columns[0].ColumnName;
            name = defaultAlias;
            // The key attribute takes its name from the primary-key column, not from the level,
            // and shows SYS_DISPLAY.
            mddb.CreateLevel(defaultAlias, name, levelInfo.DwTable, dataTableInfo.PrimaryKey.Columns[0].ColumnName, "SYS_DISPLAY", key, orderBy, type, levelInfo.Visible);
            name = levelInfo.Name;
            defaultAlias = AliasHelper.GetDefaultAlias(levelInfo.Alias, levelInfo.Name);
            // The second attribute keeps the order and type but switches to Parent usage, so the
            // level's own Name and Alias label the parent link.
            key = AttributeUsage.Parent;
            //创建PatentKey
            mddb.CreateLevel(defaultAlias, name, levelInfo.DwTable, "SYS_PERENTKEY", "SYS_PERENTKEY", key, orderBy, type, levelInfo.Visible);
        }

        /// <summary>
        /// 创建数据字典关联
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="mddb"></param>
        protected void CreateDataDictRelation(IDimInfo dim, IOlapHelper mddb)
        {
            //只存在一级的情况
            IDataDictLevelInfo root = dim.LevelInfos[0] as IDataDictLevelInfo;
            string tableName = root.DwTable;
            string parentKeyColumn = "SYS_PERENTKEY";
            string keyColumn = "SYS_KEY";
            // Both sides of the relation name the same table, linking its SYS_PERENTKEY column to
            // its SYS_KEY column.
            mddb.CreateViewRelation(tableName, parentKeyColumn, tableName, keyColumn);
            //更新视图
            mddb.UpdateView();
        }
    }
}
