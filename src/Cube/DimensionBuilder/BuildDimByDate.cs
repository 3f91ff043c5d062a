/*
 * Builds a time-typed cube dimension in which each date level becomes an attribute, with the
 * dimension's minimum level as the key; attribute relationships and hierarchies follow.
 * Relationships come from two sources. Each ordinary level is linked automatically to the
 * table-key level on the same DwTable. Each table-key level can also list further links in a
 * comma-separated Relationships entry. Each level's ordering and attribute type are read from
 * extended data keyed by the enum type name.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model.BI;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.BI.Common;
using Microsoft.AnalysisServices;

namespace VALRELIO.BI.Cube
{
    class BuildDimByDate : AbstractBuildDim
    {
        public override void CreateDim(IDimInfo dim, IOlapHelper mddb)
        {
            string name = dim.Name;
            string defaultAlias = AliasHelper.GetDefaultAlias(dim.Alias, dim.Name);
            //满足人性化需求，添加日维度的DIMENSION TYPE 
            mddb.CreateDim(defaultAlias, name, DimensionType.Time);
            List<ILevelInfo> levels = new List<ILevelInfo>();
            bool isKey;
            foreach (ILevelInfo level in dim.LevelInfos)
            {
                //最小的层级作为key
                isKey = level == dim.MinLevel();
                CreateLevelByDate(level, mddb, isKey);
                levels.Add(level);
            }
            //创建属性关系
            CreateRelationshipByDate(levels, mddb);
            //创建层次结构
            CreateHie(dim.HieInfos, mddb);
        }

        protected void CreateRelationshipByDate(List<ILevelInfo> levels, IOlapHelper mddb)
        {
            // Levels whose IsTableKey entry is null or empty count as ordinary; any value other
            // than "true", such as "false", puts a level in neither this set nor the table-key set
            // below.
            List<ILevelInfo> keyAttributes = levels.FindAll(m => string.IsNullOrEmpty(m.ExtData.GetValue("IsTableKey")));

            //创建日期内部的属性关系
            ILevelInfo tableKey;
            foreach (ILevelInfo levelInfo in keyAttributes)
            {
                // The first table-key level sharing this level's DwTable becomes the source of the
                // relationship; with no such level nothing is added.
                tableKey = levels.Find(m => m.ExtData.GetValue("IsTableKey") == "true" && m.DwTable == levelInfo.DwTable);
                if (tableKey != null)
                {
                    mddb.CreateAttributeRelationships(tableKey.Name, levelInfo.Name);
                }

            }
            //虚拟的属性必须配置关系字段
            keyAttributes = levels.FindAll(m => m.ExtData.GetValue("IsTableKey") == "true");
            foreach (ILevelInfo key in keyAttributes)
            {
                string relationships = key.ExtData.GetValue("Relationships");
                if (!string.IsNullOrEmpty(relationships))
                {
                    // For example "Month,,Quarter" yields Month and Quarter with the empty entry
                    // skipped; names must match exactly, so " Quarter" with a space matches no
                    // level and is ignored.
                    string[] relationshipNames = relationships.Split(',');
                    foreach (string relationship in relationshipNames)
                    {
                        if (!string.IsNullOrEmpty(relationship))
                        {
                            if (levels.Exists(m => m.Name == relationship))
                            {
                                mddb.CreateAttributeRelationships(key.Name, relationship);
                            }
                        }
                    }
                }
                
            }
        }

        protected void CreateLevelByDate(ILevelInfo levelInfo, IOlapHelper mddb, bool isKey)
        {
            //判断主键和非主键属性
            AttributeUsage key =  isKey? AttributeUsage.Key: AttributeUsage.Regular;
            OrderBy orderBy = GetExtendData<OrderBy>(levelInfo);
            AttributeType type = GetExtendData<AttributeType>(levelInfo);
            string name = levelInfo.Name;
            string defaultAlias = AliasHelper.GetDefaultAlias(levelInfo.Alias, levelInfo.Name);

            mddb.CreateLevel(defaultAlias, name, levelInfo.DwTable, levelInfo.DwKey, levelInfo.DwValue, key, orderBy, type, levelInfo.Visible);
        }

        protected T GetExtendData<T>(ILevelInfo levelInfo)
        {
            // The key is the enum's type name, e.g. "OrderBy"; its value is parsed ignoring case,
            // while a missing entry yields default(T), the enum's zero value.
            string typeName = typeof(T).Name;
            if (levelInfo.ExtData.HasExtendData(typeName))
            {
                string value = levelInfo.ExtData.GetValue(typeName);
                return (T)Enum.Parse(typeof(T), value, true);
                
            }
            return default(T);

        }
    }
}
