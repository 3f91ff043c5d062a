/*
 * Plain mutable implementations of the library's metadata interfaces, filled in by the sample's
 * builders and passed to cube creation as one theme. A theme holds groups. A group names a
 * warehouse table and holds dimension references and measures. A dimension holds levels and
 * hierarchies, and a hierarchy points back at levels through level references. Table metadata
 * (name, primary key, foreign keys) is built separately and registered by table name rather than
 * linked from the theme. Every collection property starts as an empty list, so builders can add to
 * it without a null check.
 */
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BI;
using VALRELIO.Runtime.Metadata.Model.BI.Cube;
using VALRELIO.Runtime.Metadata.Model.Function;
using VALRELIO.Runtime.Metadata.Model.Table;

namespace VALRELIO.BI.Cube.Example
{
    // The caller's side of the library: plain classes for the theme metadata and the warehouse tables.

    public class ThemeInfo : IThemeInfo
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Namespace { get; set; }
        public IList<IGroupInfo> Groups { get; set; } = new List<IGroupInfo>();
    }

    public class GroupInfo : IGroupInfo
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string DwTable { get; set; }
        public IList<IDimRefInfo> Dims { get; set; } = new List<IDimRefInfo>();
        public IList<IMeasureInfo> Measures { get; set; } = new List<IMeasureInfo>();
    }

    public class DimRefInfo : IDimRefInfo
    {
        public IDimInfo DimInfo { get; set; }
    }

    public class DimInfo : IDimInfo
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Namespace { get; set; }
        public DimType DimType { get; set; }
        public IList<ILevelInfo> LevelInfos { get; set; } = new List<ILevelInfo>();
        public IList<IHieInfo> HieInfos { get; set; } = new List<IHieInfo>();
    }

    /// <summary>
    /// One class implements both the entity and the data-dictionary level interfaces, so it serves
    /// levels of either kind. Visible defaults to true, and ExtData starts as an empty dictionary,
    /// so reading settings from it never meets null.
    /// </summary>
    public class LevelInfo : IEntityLevelInfo, IDataDictLevelInfo
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string DwTable { get; set; }
        public string DwKey { get; set; }
        public string DwValue { get; set; }
        public bool Visible { get; set; } = true;
        public ExtendData ExtData { get; set; } = new ExtendData();
    }

    public class HieInfo : IHieInfo
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public IList<ILevelRefInfo> LevelRefs { get; set; } = new List<ILevelRefInfo>();
    }

    public class LevelRefInfo : ILevelRefInfo
    {
        /// <summary>
        /// Defaults to true, so a level added to a hierarchy stays enabled unless a caller turns it
        /// off.
        /// </summary>
        public bool EnabledInHierarchy { get; set; } = true;
        public ILevelInfo LevelInfo { get; set; }
    }

    public class MeasureInfo : IMeasureInfo
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string DwField { get; set; }
        public AggregateFunction AggFun { get; set; }
        /// <summary>
        /// Starts empty rather than null, unlike the other strings here, which stay null until set.
        /// </summary>
        public string Description { get; set; } = "";
        public string Format { get; set; }
    }

    public class DataTableInfo : IDataTableInfo
    {
        public string Name { get; set; }
        public IPrimaryKeyInfo PrimaryKey { get; set; }
        public IList<IForeignKeyInfo> ForeignKeys { get; set; } = new List<IForeignKeyInfo>();
    }

    public class PrimaryKeyInfo : IPrimaryKeyInfo
    {
        public IList<IKeyColumnInfo> Columns { get; set; } = new List<IKeyColumnInfo>();
    }

    /// <summary>
    /// One class serves both primary-key columns, where RefColumnName stays null, and foreign-key
    /// columns, where it names the referenced column.
    /// </summary>
    public class KeyColumnInfo : IForeignKeyColumnInfo
    {
        public string ColumnName { get; set; }
        public string RefColumnName { get; set; }
    }

    public class ForeignKeyInfo : IForeignKeyInfo
    {
        public IList<IForeignKeyColumnInfo> Columns { get; set; } = new List<IForeignKeyColumnInfo>();
        /// <summary>
        /// The sample's builders set only MasterTableName, namespace-qualified, and leave
        /// MasterTable null.
        /// </summary>
        public IDataTableInfo MasterTable { get; set; }
        public string MasterTableName { get; set; }
    }
}
