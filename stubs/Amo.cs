// Stand-in for Microsoft.AnalysisServices (AMO), which NuGet does not serve: the object model that OlapHelper and the
// dimension builders call, called members only. The server behind it is a plain in-process store, one per server
// name: a new Server().Connect(sameName) sees what earlier calls made. Update leaves an object unprocessed and fails
// once the object is no longer in its database; Process reads the object's bound warehouse tables through its data
// source (see Warehouse.cs) and marks it processed.
// Lookups: GetByName/ContainsName/IndexOfName by Name; the string indexer by ID; Add(name) gives ID = name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using VALRELIO.BI.Stubs;

namespace Microsoft.AnalysisServices
{
    public enum DimensionType { Regular, Time }
    public enum UnknownMemberBehavior { Automatic, Visible, Hidden, None }
    public enum DimensionStorageMode { Molap, Rolap }
    public enum StorageMode { Molap, Rolap, Holap }
    public enum AttributeUsage { Regular, Key, Parent }
    public enum OrderBy { Key, Name }
    public enum AttributeType { Regular, Name, Years, HalfYears, Quarters, Months, Weeks, Days, Date }
    public enum OptimizationType { FullyOptimized, NotOptimized }
    public enum ProcessingMode { Regular, LazyAggregations }
    public enum MeasureGroupAttributeType { Regular, Granularity }
    public enum AggregationFunction { Sum, Count, Min, Max, DistinctCount }
    public enum ProcessType { ProcessDefault, ProcessFull, ProcessAdd, ProcessData, ProcessStructure }
    public enum UpdateOptions { Default, ExpandFull }
    public enum ReadAccess { None, Allowed }
    public enum ReadDefinitionAccess { None, Basic, Allowed }
    public enum AnalysisState { Unprocessed, Processed }

    public class ModelComponent
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public object Parent { get; internal set; }
        internal Action Detach;

        /// <summary>The database this object belongs to.</summary>
        internal Database Database
        {
            get
            {
                object o = this;
                while (o is ModelComponent m && !(o is Database)) o = m.Parent;
                return o as Database;
            }
        }
    }

    public class MajorObject : ModelComponent
    {
        public virtual void Update()
        {
            if (Database == null) throw new InvalidOperationException("'" + Name + "' is not in a database on the server.");
        }

        /// <summary>
        /// The options argument is ignored, so this is the same as Update(). In AMO, ExpandFull
        /// also sends the definitions of the objects this one contains.
        /// </summary>
        public void Update(UpdateOptions options) { Update(); }
        public void Drop()
        {
            if (Detach != null) Detach();
        }
    }

    public class ProcessableMajorObject : MajorObject
    {
        public AnalysisState State { get; set; }
        public DateTime LastProcessed { get; set; }

        public override void Update()
        {
            base.Update();
            State = AnalysisState.Unprocessed;
        }

        public void Process(ProcessType type)
        {
            ProcessCore(type);
            State = AnalysisState.Processed;
            LastProcessed = DateTime.Now;
        }

        protected virtual void ProcessCore(ProcessType type) { }
    }

    public class ModelComponentCollection<T> : IEnumerable<T> where T : ModelComponent, new()
    {
        private readonly List<T> items = new List<T>();
        protected readonly object Owner;

        internal ModelComponentCollection(object owner) { Owner = owner; }

        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index]; } }
        public T this[string id] { get { return Find(id); } }

        public T Find(string id) { return items.Find(i => i.ID == id); }
        public bool ContainsName(string name) { return IndexOfName(name) >= 0; }
        public int IndexOfName(string name) { return items.FindIndex(i => i.Name == name); }

        public T GetByName(string name)
        {
            int index = IndexOfName(name);
            if (index < 0) throw new ArgumentException("'" + name + "' was not found in the collection.");
            return items[index];
        }

        public T Add(string name) { return Add(name, name); }
        public T Add(string name, string id) { return Add(new T { Name = name, ID = id }); }

        public T Add(T item)
        {
            if (item.ID == null) item.ID = item.Name;
            if (Find(item.ID) != null) throw new InvalidOperationException("An object with ID '" + item.ID + "' already exists.");
            item.Parent = Owner;
            item.Detach = () => Remove(item);
            items.Add(item);
            return item;
        }

        public void Remove(T item)
        {
            items.Remove(item);
            item.Parent = null;
        }

        /// <summary>
        /// The cleanUp argument is ignored, and the item is removed just as Remove(item) removes
        /// it. In AMO, a cleanUp of true also removes references to the item from other objects.
        /// </summary>
        public void Remove(T item, bool cleanUp) { Remove(item); }
        public void Remove(string id) { items.Remove(Find(id)); }

        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Server : IDisposable
    {
        private static readonly Dictionary<string, ModelComponentCollection<Database>> stores = new Dictionary<string, ModelComponentCollection<Database>>();

        public bool Connected { get; private set; }
        public ModelComponentCollection<Database> Databases { get; private set; }

        /// <summary>
        /// No server is contacted. The connection string is only a key into a static store kept for
        /// the life of the process. A string spelled even slightly differently for the same server
        /// gets its own empty store.
        /// </summary>
        public void Connect(string connectionString)
        {
            lock (stores)
            {
                if (!stores.ContainsKey(connectionString)) stores[connectionString] = new ModelComponentCollection<Database>(this);
                Databases = stores[connectionString];
            }
            Connected = true;
        }

        /// <summary>
        /// Disconnect and Dispose only clear Connected. Databases still points at the same store,
        /// and its objects can still be updated and processed afterwards, whereas AMO closes the
        /// session.
        /// </summary>
        public void Disconnect() { Connected = false; }
        public void Dispose() { Connected = false; }
    }

    public class Database : ProcessableMajorObject
    {
        public Database()
        {
            DataSources = new ModelComponentCollection<RelationalDataSource>(this);
            DataSourceViews = new ModelComponentCollection<DataSourceView>(this);
            Dimensions = new ModelComponentCollection<Dimension>(this);
            Cubes = new ModelComponentCollection<Cube>(this);
            Roles = new ModelComponentCollection<Role>(this);
            DatabasePermissions = new DatabasePermissionCollection(this);
        }

        public ModelComponentCollection<RelationalDataSource> DataSources { get; private set; }
        public ModelComponentCollection<DataSourceView> DataSourceViews { get; private set; }
        public ModelComponentCollection<Dimension> Dimensions { get; private set; }
        public ModelComponentCollection<Cube> Cubes { get; private set; }
        public ModelComponentCollection<Role> Roles { get; private set; }
        public DatabasePermissionCollection DatabasePermissions { get; private set; }

        protected override void ProcessCore(ProcessType type)
        {
            foreach (Dimension d in Dimensions) d.Process(type);
            foreach (Cube c in Cubes) c.Process(type);
        }
    }

    public class RelationalDataSource : MajorObject
    {
        public string ConnectionString { get; set; }
        public string ManagedProvider { get; set; }
    }

    public class DataSourceView : MajorObject
    {
        public string DataSourceID { get; set; }
        public DataSet Schema { get; set; }
    }

    public class DataSourceViewBinding
    {
        public DataSourceViewBinding(string dataSourceViewId) { DataSourceViewID = dataSourceViewId; }
        public string DataSourceViewID { get; private set; }
    }

    public class QueryBinding
    {
        public QueryBinding(string dataSourceId, string queryDefinition)
        {
            DataSourceID = dataSourceId;
            QueryDefinition = queryDefinition;
        }
        public string DataSourceID { get; private set; }
        public string QueryDefinition { get; private set; }
    }

    public class DataItem
    {
        public DataItem(string tableId, string columnId, OleDbType dataType)
        {
            TableID = tableId;
            ColumnID = columnId;
            DataType = dataType;
        }
        public string TableID { get; private set; }
        public string ColumnID { get; private set; }
        public OleDbType DataType { get; private set; }
    }

    public static class OleDbTypeConverter
    {
        public static OleDbType GetRestrictedOleDbType(Type type)
        {
            if (type == typeof(byte[])) return OleDbType.Binary;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Int64: return OleDbType.BigInt;
                case TypeCode.Int32: return OleDbType.Integer;
                case TypeCode.Int16: return OleDbType.SmallInt;
                case TypeCode.Double: return OleDbType.Double;
                case TypeCode.Single: return OleDbType.Single;
                case TypeCode.Decimal: return OleDbType.Numeric;
                case TypeCode.Boolean: return OleDbType.Boolean;
                case TypeCode.DateTime: return OleDbType.Date;
                case TypeCode.String: return OleDbType.WChar;
                default: throw new NotSupportedException("No OleDbType for " + type);
            }
        }
    }

    public class Dimension : ProcessableMajorObject
    {
        public Dimension()
        {
            Attributes = new DimensionAttributeCollection(this);
            Hierarchies = new ModelComponentCollection<Hierarchy>(this);
        }

        public UnknownMemberBehavior UnknownMember { get; set; }
        public string AttributeAllMemberName { get; set; }
        public DimensionStorageMode StorageMode { get; set; }
        public DataSourceViewBinding Source { get; set; }
        public DimensionType Type { get; set; }
        public DimensionAttributeCollection Attributes { get; private set; }
        public ModelComponentCollection<Hierarchy> Hierarchies { get; private set; }

        /// <summary>Reads every key and name column of the attributes from the warehouse.</summary>
        protected override void ProcessCore(ProcessType type)
        {
            // The process type is not looked at here. Every ProcessType reads the same key and
            // name columns, while AMO handles types such as ProcessAdd or ProcessData differently
            // from ProcessFull.
            DataSourceView dsv = Database.DataSourceViews[Source.DataSourceViewID];
            foreach (DimensionAttribute a in Attributes)
            {
                foreach (DataItem item in a.KeyColumns) Warehouse.Read(dsv, item.TableID, item.ColumnID);
                if (a.NameColumn != null) Warehouse.Read(dsv, a.NameColumn.TableID, a.NameColumn.ColumnID);
            }
        }
    }

    public class DimensionAttributeCollection : ModelComponentCollection<DimensionAttribute>
    {
        internal DimensionAttributeCollection(object owner) : base(owner) { }
    }

    public class DimensionAttribute : ModelComponent
    {
        public AttributeUsage Usage { get; set; }
        public OrderBy OrderBy { get; set; }
        public AttributeType Type { get; set; }
        public bool AttributeHierarchyVisible { get; set; }
        public OptimizationType AttributeHierarchyOptimizedState { get; set; }
        public bool AttributeHierarchyOrdered { get; set; }
        public bool IsAggregatable { get; set; }
        public List<DataItem> KeyColumns { get; } = new List<DataItem>();
        public DataItem NameColumn { get; set; }
        public DataItem ValueColumn { get; set; }
        public List<AttributeRelationship> AttributeRelationships { get; } = new List<AttributeRelationship>();
    }

    public class AttributeRelationship
    {
        public AttributeRelationship(string attributeId) { AttributeID = attributeId; }
        public string AttributeID { get; private set; }
    }

    public class Hierarchy : ModelComponent
    {
        public Hierarchy() { Levels = new ModelComponentCollection<Level>(this); }
        public string AllMemberName { get; set; }
        public ModelComponentCollection<Level> Levels { get; private set; }
    }

    public class Level : ModelComponent
    {
        public string SourceAttributeID { get; set; }
    }

    public class Cube : ProcessableMajorObject
    {
        public Cube()
        {
            Dimensions = new CubeDimensionCollection(this);
            MeasureGroups = new ModelComponentCollection<MeasureGroup>(this);
            MdxScripts = new ModelComponentCollection<MdxScript>(this);
        }

        public DataSourceViewBinding Source { get; set; }
        public StorageMode StorageMode { get; set; }
        public bool Visible { get; set; }
        public CubeDimensionCollection Dimensions { get; private set; }
        public ModelComponentCollection<MeasureGroup> MeasureGroups { get; private set; }
        public ModelComponentCollection<MdxScript> MdxScripts { get; private set; }

        public override void Update()
        {
            base.Update();
            foreach (MeasureGroup g in MeasureGroups) g.Update();
        }

        /// <summary>ProcessFull and ProcessStructure process the unprocessed dimensions; all but ProcessStructure read the fact data.</summary>
        protected override void ProcessCore(ProcessType type)
        {
            if (type == ProcessType.ProcessFull || type == ProcessType.ProcessStructure)
            {
                foreach (CubeDimension cd in Dimensions)
                {
                    if (cd.Dimension.State != AnalysisState.Processed) cd.Dimension.Process(ProcessType.ProcessFull);
                }
            }
            if (type != ProcessType.ProcessStructure)
            {
                foreach (MeasureGroup g in MeasureGroups) g.Process(type);
            }
        }
    }

    public class CubeDimensionCollection : ModelComponentCollection<CubeDimension>
    {
        internal CubeDimensionCollection(object owner) : base(owner) { }

        /// <summary>Links the database dimension of that ID, under its name.</summary>
        public new CubeDimension Add(string dimensionId)
        {
            Dimension dim = ((Cube)Owner).Database.Dimensions[dimensionId];
            return Add(new CubeDimension { ID = dimensionId, Name = dim.Name, DimensionID = dimensionId });
        }
    }

    public class CubeDimension : ModelComponent
    {
        public string DimensionID { get; set; }
        public Dimension Dimension { get { return Database.Dimensions[DimensionID]; } }
    }

    public class MeasureGroup : ProcessableMajorObject
    {
        public MeasureGroup()
        {
            Dimensions = new MeasureGroupDimensionCollection(this);
            Partitions = new ModelComponentCollection<Partition>(this);
            Measures = new ModelComponentCollection<Measure>(this);
        }

        public StorageMode StorageMode { get; set; }
        public ProcessingMode ProcessingMode { get; set; }
        public MeasureGroupDimensionCollection Dimensions { get; private set; }
        public ModelComponentCollection<Partition> Partitions { get; private set; }
        public ModelComponentCollection<Measure> Measures { get; private set; }

        /// <summary>Runs each partition's query and checks the measure and granularity columns in its result.</summary>
        protected override void ProcessCore(ProcessType type)
        {
            foreach (Partition p in Partitions)
            {
                DataTable rows = Warehouse.Query(Database, p.Source);
                foreach (Measure m in Measures) Warehouse.CheckColumn(rows, m.Source.ColumnID);
                foreach (RegularMeasureGroupDimension d in Dimensions)
                {
                    foreach (MeasureGroupAttribute a in d.Attributes)
                    {
                        foreach (DataItem item in a.KeyColumns) Warehouse.CheckColumn(rows, item.ColumnID);
                    }
                }
                p.State = AnalysisState.Processed;
                p.LastProcessed = DateTime.Now;
            }
        }
    }

    public class MeasureGroupDimensionCollection : ModelComponentCollection<RegularMeasureGroupDimension>
    {
        internal MeasureGroupDimensionCollection(object owner) : base(owner) { }

        public new RegularMeasureGroupDimension Add(string cubeDimensionId)
        {
            return Add(new RegularMeasureGroupDimension { ID = cubeDimensionId, Name = cubeDimensionId, CubeDimensionID = cubeDimensionId });
        }
    }

    public class RegularMeasureGroupDimension : ModelComponent
    {
        public RegularMeasureGroupDimension() { Attributes = new MeasureGroupAttributeCollection(this); }
        public string CubeDimensionID { get; set; }
        public MeasureGroupAttributeCollection Attributes { get; private set; }
    }

    public class MeasureGroupAttributeCollection : ModelComponentCollection<MeasureGroupAttribute>
    {
        internal MeasureGroupAttributeCollection(object owner) : base(owner) { }

        public new MeasureGroupAttribute Add(string attributeId)
        {
            return Add(new MeasureGroupAttribute { ID = attributeId, Name = attributeId, AttributeID = attributeId });
        }
    }

    public class MeasureGroupAttribute : ModelComponent
    {
        public string AttributeID { get; set; }
        public MeasureGroupAttributeType Type { get; set; }
        public List<DataItem> KeyColumns { get; } = new List<DataItem>();
    }

    public class Partition : ProcessableMajorObject
    {
        public QueryBinding Source { get; set; }
        public StorageMode StorageMode { get; set; }
    }

    public class Measure : ModelComponent
    {
        public DataItem Source { get; set; }
        public AggregationFunction AggregateFunction { get; set; }
        public string FormatString { get; set; }
        public string Description { get; set; }
        public string DisplayFolder { get; set; }
    }

    public class MdxScript : MajorObject
    {
        public List<Command> Commands { get; } = new List<Command>();
    }

    public class Command
    {
        public string Text { get; set; }
    }

    public class Role : MajorObject
    {
        public List<RoleMember> Members { get; } = new List<RoleMember>();
    }

    public class RoleMember
    {
        public RoleMember(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class DatabasePermissionCollection : ModelComponentCollection<DatabasePermission>
    {
        internal DatabasePermissionCollection(object owner) : base(owner) { }

        public new DatabasePermission Add(string roleId)
        {
            return Add(new DatabasePermission { ID = roleId, Name = roleId, RoleID = roleId });
        }
    }

    public class DatabasePermission : MajorObject
    {
        public string RoleID { get; set; }
        public bool Administer { get; set; }
        public bool Process { get; set; }
        public ReadAccess Read { get; set; }
        public ReadDefinitionAccess ReadDefinition { get; set; }
    }
}
