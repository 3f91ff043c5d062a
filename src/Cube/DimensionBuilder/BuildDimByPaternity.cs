/*
 * Builds a parent-child cube dimension from the first level of an entity table.
 * CreatePaternityRelation first relates the table's SYS_PERENTKEY column to its own SYS_KEY column
 * and refreshes the view. CreateDim then adds a key attribute on SYS_KEY and a parent attribute on
 * SYS_PERENTKEY.
 */
using System;
using VALRELIO.Runtime.Metadata.Model.BI;
using VALRELIO.Runtime.Metadata.Model.Table;
using Microsoft.AnalysisServices;
using VALRELIO.BI.Common;

namespace VALRELIO.BI.Cube
{
    /// <summary>
    /// 根据部分存在父子关系的表创建维度
    /// </summary>
    class BuildDimByPaternity : AbstractBuildDim
    {
        public override void CreateDim(IDimInfo dim, IOlapHelper mddb)
        {
            //先创建父子关系
            CreatePaternityRelation(dim, mddb);
            string name = dim.Name;
            string defaultAlias = AliasHelper.GetDefaultAlias(dim.Alias, dim.Name);
            //先建一个维度,名字和类别无所谓,可以修改一下
            mddb.CreateDim(defaultAlias, name);
            //目前仅仅设定维度只有一级情况
            IEntityLevelInfo levelInfo = dim.LevelInfos[0] as IEntityLevelInfo;
            //主键包含IsAggregate属性
            AttributeUsage key = AttributeUsage.Key;
            OrderBy orderBy = OrderBy.Key;
            AttributeType type = AttributeType.Name;
            // The key attribute uses DwKey as both its name and its alias, which leaves the
            // level's Name and Alias for the parent attribute below. Its columns are SYS_KEY and
            // DwValue rather than the table's primary key.
            name = levelInfo.DwKey;
            defaultAlias = levelInfo.DwKey;

            //由于是父子表,仅仅对Code(在XML中定义为DWKEY)和Name属性关联和生成,(创建对应的Level,传入的参数如下),建维度
            mddb.CreateLevel(defaultAlias, name, levelInfo.DwTable, "SYS_KEY", levelInfo.DwValue, key, orderBy, type, levelInfo.Visible);

            name = levelInfo.Name;
            defaultAlias = AliasHelper.GetDefaultAlias(levelInfo.Alias, levelInfo.Name);
            // Order and type stay as for the key attribute and only the usage becomes Parent; both
            // attributes follow the level's Visible flag.
            key = AttributeUsage.Parent;
            mddb.CreateLevel(defaultAlias, name, levelInfo.DwTable, "SYS_PERENTKEY", "SYS_PERENTKEY", key, orderBy, type, levelInfo.Visible);
        }


        /// <summary>
        /// 创建父子关系
        /// </summary>
        /// <param name="dim"></param>
        /// <param name="mddb"></param>
        private void CreatePaternityRelation(IDimInfo dim, IOlapHelper mddb)
        {
            //目前仅仅设定维度只有一级情况
            IEntityLevelInfo root = dim.LevelInfos[0] as IEntityLevelInfo;
            string tableName = root.DwTable;
            string parentKeyColumn = "SYS_PERENTKEY";
            string keyColumn = "SYS_KEY";
            mddb.CreateViewRelation(tableName, parentKeyColumn, tableName, keyColumn);
            //更新视图
            mddb.UpdateView();
        }
    }
}
