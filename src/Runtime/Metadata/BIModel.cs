/*
 * Defines the metadata contracts a cube is described by. A theme holds measure groups, each over a
 * warehouse table with dimension references and measures. A dimension has ordered levels and
 * hierarchies of level references. Table, key and foreign-key descriptions are defined separately.
 * The interfaces expose getters only and leave construction to implementers. ExtendData holds
 * free-form string settings for levels, and MinLevel picks a dimension's finest level by position.
 */
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BI.Cube;

namespace VALRELIO.Runtime.Metadata.Model.BI
{
    /// <summary>
    /// 维度类型
    /// </summary>
    public enum DimType
    {
        Date,
        Entity,
        Enum,
        DataDict,
        Paternity
    }

    /// <summary>
    /// 主题元数据
    /// </summary>
    public interface IThemeInfo
    {
        string Name { get; }
        string Alias { get; }
        string Namespace { get; }
        IList<IGroupInfo> Groups { get; }
    }

    /// <summary>
    /// 度量组元数据
    /// </summary>
    public interface IGroupInfo
    {
        string Name { get; }
        string Alias { get; }
        string DwTable { get; }
        IList<IDimRefInfo> Dims { get; }
        IList<IMeasureInfo> Measures { get; }
    }

    /// <summary>
    /// 度量组对维度的引用
    /// </summary>
    public interface IDimRefInfo
    {
        IDimInfo DimInfo { get; }
    }

    /// <summary>
    /// 维度元数据
    /// </summary>
    public interface IDimInfo
    {
        string Name { get; }
        string Alias { get; }
        string Namespace { get; }
        DimType DimType { get; }
        IList<ILevelInfo> LevelInfos { get; }
        IList<IHieInfo> HieInfos { get; }
    }

    /// <summary>
    /// 维度层级元数据
    /// </summary>
    public interface ILevelInfo
    {
        string Name { get; }
        string Alias { get; }
        string DwTable { get; }
        string DwKey { get; }
        string DwValue { get; }
        bool Visible { get; }
        /// <summary>
        /// Free-form settings keyed by string, such as the AttributeType, OrderBy and IsTableKey
        /// entries the sample sets.
        /// </summary>
        ExtendData ExtData { get; }
    }

    /// <summary>
    /// A marker with no members of its own; a level class can implement this, IDataDictLevelInfo,
    /// or both.
    /// </summary>
    public interface IEntityLevelInfo : ILevelInfo
    {
    }

    public interface IDataDictLevelInfo : ILevelInfo
    {
    }

    /// <summary>
    /// 层次结构元数据
    /// </summary>
    public interface IHieInfo
    {
        string Name { get; }
        string Alias { get; }
        IList<ILevelRefInfo> LevelRefs { get; }
    }

    /// <summary>
    /// 层次结构对层级的引用
    /// </summary>
    public interface ILevelRefInfo
    {
        /// <summary>
        /// The flag sits on each reference, so the same level can be enabled in one hierarchy and
        /// not in another.
        /// </summary>
        bool EnabledInHierarchy { get; }
        ILevelInfo LevelInfo { get; }
    }

    public static class DimInfoExtensions
    {
        /// <summary>
        /// 维度的最小层级（最后一个层级）
        /// </summary>
        public static ILevelInfo MinLevel(this IDimInfo dim)
        {
            // Relies on levels being listed coarse to fine; for example, Year, Month, Day yields
            // Day. With an empty List the index is -1 and the call throws
            // ArgumentOutOfRangeException.
            return dim.LevelInfos[dim.LevelInfos.Count - 1];
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.BI.Cube
{
    using VALRELIO.Runtime.Metadata.Model.Function;

    /// <summary>
    /// 度量元数据
    /// </summary>
    public interface IMeasureInfo
    {
        string Name { get; }
        string Alias { get; }
        string DwField { get; }
        AggregateFunction AggFun { get; }
        string Description { get; }
        string Format { get; }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Function
{
    /// <summary>
    /// 聚合方式
    /// </summary>
    public enum AggregateFunction
    {
        Sum,
        Count,
        Min,
        Max,
        DistinctCount
    }
}

namespace VALRELIO.Runtime.Metadata.Model
{
    /// <summary>
    /// 扩展数据
    /// </summary>
    public class ExtendData : Dictionary<string, string>
    {
        /// <summary>
        /// Same as ContainsKey, so a null key throws ArgumentNullException.
        /// </summary>
        public bool HasExtendData(string key)
        {
            return ContainsKey(key);
        }

        /// <summary>
        /// Returns null for a missing key, where the indexer would throw.
        /// </summary>
        public string GetValue(string key)
        {
            string value;
            return TryGetValue(key, out value) ? value : null;
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Table
{
    /// <summary>
    /// 数据表元数据
    /// </summary>
    public interface IDataTableInfo
    {
        string Name { get; }
        IPrimaryKeyInfo PrimaryKey { get; }
        IList<IForeignKeyInfo> ForeignKeys { get; }
    }

    public interface IPrimaryKeyInfo
    {
        IList<IKeyColumnInfo> Columns { get; }
    }

    public interface IKeyColumnInfo
    {
        string ColumnName { get; }
    }

    /// <summary>
    /// Extends the key column with the referenced column, so one column class can serve in both
    /// primary and foreign keys.
    /// </summary>
    public interface IForeignKeyColumnInfo : IKeyColumnInfo
    {
        string RefColumnName { get; }
    }

    public interface IForeignKeyInfo
    {
        IList<IForeignKeyColumnInfo> Columns { get; }
        IDataTableInfo MasterTable { get; }
        string MasterTableName { get; }
    }
}
