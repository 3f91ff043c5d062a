/*
 * Builds a single-attribute cube dimension for an enumeration stored in a data-dictionary table,
 * then adds its hierarchies.
 */
using System;
using VALRELIO.Runtime.Metadata.Model.BI;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.BI.Common;
using Microsoft.AnalysisServices;

namespace VALRELIO.BI.Cube
{
    /// <summary>
    /// 根据枚举创建的维度
    /// </summary>
    class BuildDimByEnum : AbstractBuildDim
    {
        public override void CreateDim(IDimInfo dim, IOlapHelper mddb)
        {
            string name = dim.Name;
            string defaultAlias = AliasHelper.GetDefaultAlias(dim.Alias, dim.Name);
            mddb.CreateDim(defaultAlias, name);
            //枚举只可能有一个层级的情况,
            ILevelInfo levelInfo = dim.LevelInfos[0];
            //定义Key属性和需要展示的属性
            AttributeUsage key = AttributeUsage.Regular;
            OrderBy orderBy = OrderBy.Key;
            AttributeType type = AttributeType.Name;
            // Only the first level is used; any further levels in LevelInfos get no attribute,
            // though hierarchies are still built from all HieInfos.
            key = AttributeUsage.Key;
            //相应的枚举会展示相应的数据，这里直接从数据字典表取数据
            IDataTableInfo dataTableInfo = BIDatatableInfoContainer.Instance.GetDataTable(dim.Namespace + "." + levelInfo.DwTable);

            // The key attribute uses the table's first primary-key column and SYS_DISPLAY. It is
            // always visible regardless of the level's Visible flag, and its table is found under
            // Namespace plus "." plus DwTable.
            name = levelInfo.Name;
            defaultAlias = AliasHelper.GetDefaultAlias(levelInfo.Alias, levelInfo.Name);

            //创建多维层级,dataTableInfo.PrimaryKey.Columns[0].ColumnName(对应数据字典的名称),并展示,此处需明确datatable对应的为数据字典表
            //最后Datatable的数据类型必须为SYS_DISPLAY才显示
            mddb.CreateLevel(defaultAlias, name, levelInfo.DwTable, dataTableInfo.PrimaryKey.Columns[0].ColumnName, "SYS_DISPLAY", key, orderBy, type, true);

            //建层次结构
            CreateHie(dim.HieInfos, mddb);
        }
    }
}
