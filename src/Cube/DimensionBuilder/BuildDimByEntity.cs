/*
 * Builds a cube dimension from business-entity levels. The dimension's minimum level becomes the
 * key attribute, every other level becomes a regular attribute, and hierarchies are created
 * afterwards. Each attribute takes the first primary-key column of its own level's table, found
 * under Namespace plus "." plus DwTable, and its display column from DwValue.
 */
using System;
using VALRELIO.Runtime.Metadata.Model.BI;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.BI.Common;
using Microsoft.AnalysisServices;

namespace VALRELIO.BI.Cube
{
    /// <summary>
    /// 根据指标业务实体创建维度
    /// （属于业务端数据,创建维度需要从数据字典表中获取具体的列名）
    /// </summary>
    class BuildDimByEntity : AbstractBuildDim
    {

        public override void CreateDim(IDimInfo dim, IOlapHelper mddb)
        {
            string name = dim.Name;
            string defaultAlias = AliasHelper.GetDefaultAlias(dim.Alias, dim.Name);
            //创建一个维度对象
            mddb.CreateDim(defaultAlias, name);
            //取得Entity的最小层级
            ILevelInfo levelInfo = dim.MinLevel();
            //定义Key属性和需要展示的属性
            AttributeUsage key = AttributeUsage.Regular, noKey = AttributeUsage.Regular;
            OrderBy orderBy = OrderBy.Key;
            AttributeType type = AttributeType.Name;
            key = AttributeUsage.Key;

            IDataTableInfo dataTableInfo = BIDatatableInfoContainer.Instance.GetDataTable(dim.Namespace + "." + levelInfo.DwTable);

            name = levelInfo.Name;
            defaultAlias = AliasHelper.GetDefaultAlias(levelInfo.Alias, levelInfo.Name);
            //根据指标业务实体创建数据表被关联的主键字段
            mddb.CreateLevel(defaultAlias, name, levelInfo.DwTable, dataTableInfo.PrimaryKey.Columns[0].ColumnName, levelInfo.DwValue, key, orderBy, type, true);

            //为其余层级创建属性
            for (int i = 0; i < dim.LevelInfos.Count; i++)
            {
                ILevelInfo currentLevelInfo = dim.LevelInfos[i];
                //Key层级已经建过，在循环中不应再建
                if (currentLevelInfo == levelInfo)
                {
                    continue;
                }

                noKey = AttributeUsage.Regular;
                // Each level's table is looked up again, since levels may sit on different tables.
                dataTableInfo = BIDatatableInfoContainer.Instance.GetDataTable(dim.Namespace + "." + currentLevelInfo.DwTable);
                name = currentLevelInfo.Name;
                defaultAlias = AliasHelper.GetDefaultAlias(currentLevelInfo.Alias, currentLevelInfo.Name);
                mddb.CreateLevel(defaultAlias, name, currentLevelInfo.DwTable, dataTableInfo.PrimaryKey.Columns[0].ColumnName, currentLevelInfo.DwValue, noKey,orderBy, type, true);

            }
            //创建层次结构
            CreateHie(dim.HieInfos, mddb);
        }
    }
}
