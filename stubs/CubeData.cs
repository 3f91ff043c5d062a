// Part of the Analysis Services stand-in: what a cube of the in-process store answers. Its dimensions, hierarchies,
// levels and members are read from the warehouse through the cube's data source view; a cell aggregates the fact rows
// of its measure's group that fall under the tuple's members; calculated measures come from the cube's MDX script.
// MDX: SELECT <set> ON COLUMNS|0 [, <set> ON ROWS|1] FROM [cube], a set being {member, ...}, x.Members or m.Children.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.AnalysisServices;

namespace VALRELIO.BI.Stubs
{
    internal class OlapDimension
    {
        public string Name;
        public string UniqueName;
        public CubeDimension CubeDimension;
        public List<OlapHierarchy> Hierarchies = new List<OlapHierarchy>();
    }

    internal class OlapHierarchy
    {
        public OlapDimension Dimension;
        public string Name;
        public string UniqueName;
        /// <summary>1 user, 2 attribute, 3 parent-child hierarchy.</summary>
        public int Origin;
        public List<OlapLevel> Levels = new List<OlapLevel>();
        /// <summary>Null for the measures and for a non-aggregatable attribute, which have no All member.</summary>
        public OlapMember AllMember { get { return Levels[0].Members.FirstOrDefault(m => m.Type == 2); } }
    }

    internal class OlapLevel
    {
        public OlapHierarchy Hierarchy;
        public int Number;
        public string Name;
        public string UniqueName;
        public DimensionAttribute Attribute;
        public List<OlapMember> Members = new List<OlapMember>();
    }

    internal class OlapMember
    {
        public OlapLevel Level;
        public string Key;
        public string Caption;
        public string UniqueName;
        public OlapMember Parent;
        public List<OlapMember> Children = new List<OlapMember>();
        /// <summary>The keys of the dimension's key attribute under this member; null for an All member.</summary>
        public HashSet<string> DimKeys;
        public Measure Measure;
        public string Expression;

        /// <summary>MEMBER_TYPE: 1 regular, 2 all, 3 measure, 4 formula.</summary>
        public int Type { get { return Expression != null ? 4 : Measure != null ? 3 : DimKeys == null ? 2 : 1; } }

        /// <summary>An intrinsic member property that a query asks for by DIMENSION PROPERTIES; null for others.</summary>
        public object Property(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "MEMBER_NAME": return Caption;
                case "MEMBER_TYPE": return Type;
                case "MEMBER_KEY": return Key;
                case "CHILDREN_CARDINALITY": return Children.Count;
                case "PARENT_UNIQUE_NAME": return Parent == null ? "" : Parent.UniqueName;
                // Only the five properties above are answered. Any other intrinsic property, such
                // as LEVEL_NUMBER, gives null here, whereas Analysis Services returns a value for
                // each intrinsic member property.
                default: return null;
            }
        }
    }

    internal class CubeData
    {
        public readonly Database Database;
        public readonly Microsoft.AnalysisServices.Cube Cube;
        public readonly List<OlapDimension> Dimensions = new List<OlapDimension>();
        private readonly DataSourceView dsv;
        private readonly Dictionary<string, DataTable> tables = new Dictionary<string, DataTable>();
        private readonly Dictionary<MeasureGroup, DataTable> facts = new Dictionary<MeasureGroup, DataTable>();

        public CubeData(Database database, Microsoft.AnalysisServices.Cube cube)
        {
            Database = database;
            Cube = cube;
            dsv = database.DataSourceViews[cube.Source.DataSourceViewID];
            Dimensions.Add(MeasuresDimension());
            foreach (CubeDimension cd in cube.Dimensions) Dimensions.Add(ReadDimension(cd));
        }

        public IEnumerable<OlapHierarchy> Hierarchies { get { return Dimensions.SelectMany(d => d.Hierarchies); } }
        public IEnumerable<OlapLevel> Levels { get { return Hierarchies.SelectMany(h => h.Levels); } }
        public IEnumerable<OlapMember> Members { get { return Levels.SelectMany(l => l.Members); } }

        public static string Key(object value)
        {
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Bracket(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private OlapHierarchy AddHierarchy(OlapDimension dim, string name, int origin)
        {
            var h = new OlapHierarchy { Dimension = dim, Name = name, UniqueName = dim.UniqueName + "." + Bracket(name), Origin = origin };
            if (dim.CubeDimension == null) h.UniqueName = dim.UniqueName;
            dim.Hierarchies.Add(h);
            return h;
        }

        private OlapLevel AddLevel(OlapHierarchy h, string name, DimensionAttribute attribute)
        {
            var level = new OlapLevel { Hierarchy = h, Number = h.Levels.Count, Name = name, UniqueName = h.UniqueName + "." + Bracket(name), Attribute = attribute };
            h.Levels.Add(level);
            return level;
        }

        private OlapMember AddMember(OlapLevel level, string key, string caption, OlapMember parent)
        {
            var m = new OlapMember { Level = level, Key = key, Caption = caption, Parent = parent, DimKeys = new HashSet<string>() };
            m.UniqueName = level.Number == 0 ? level.Hierarchy.UniqueName + "." + Bracket(caption) : level.UniqueName + ".&" + Bracket(key);
            if (parent != null) parent.Children.Add(m);
            level.Members.Add(m);
            return m;
        }

        private OlapDimension MeasuresDimension()
        {
            var dim = new OlapDimension { Name = "Measures", UniqueName = "[Measures]" };
            OlapLevel level = AddLevel(AddHierarchy(dim, "Measures", 1), "MeasuresLevel", null);
            foreach (MeasureGroup g in Cube.MeasureGroups)
            {
                foreach (Measure measure in g.Measures) AddMember(level, measure.Name, measure.Name, null).Measure = measure;
            }
            foreach (MdxScript script in Cube.MdxScripts)
            {
                foreach (Command command in script.Commands)
                {
                    // Only commands of the form CREATE MEMBER CURRENTCUBE.[Measures].[name] AS ...
                    // are read, each up to the next semicolon. Other script commands and
                    // calculated members on other dimensions are not taken, whereas Analysis
                    // Services runs the whole script.
                    foreach (Match match in Regex.Matches(command.Text, @"Create\s+Member\s+CurrentCube\.\[Measures\]\.\[([^\]]+)\]\s+As\s+([^;]+)", RegexOptions.IgnoreCase))
                    {
                        AddMember(level, match.Groups[1].Value, match.Groups[1].Value, null).Expression = match.Groups[2].Value.Trim();
                    }
                }
            }
            return dim;
        }

        private DataTable Table(string name)
        {
            if (!tables.ContainsKey(name))
            {
                DataTable table = Warehouse.Read(dsv, name);
                table.TableName = name;
                tables[name] = table;
            }
            return tables[name];
        }

        /// <summary>Follows the view's relations from a row to the row of another table that it refers to.</summary>
        private DataRow Resolve(DataRow row, string table)
        {
            if (row.Table.TableName == table) return row;
            foreach (DataRelation r in dsv.Schema.Relations)
            {
                if (r.ChildTable.TableName != row.Table.TableName || r.ParentTable == r.ChildTable) continue;
                string value = Key(row[r.ChildColumns[0].ColumnName]);
                DataRow parent = Table(r.ParentTable.TableName).Rows.Cast<DataRow>().FirstOrDefault(p => Key(p[r.ParentColumns[0].ColumnName]) == value);
                DataRow found = parent == null ? null : Resolve(parent, table);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>An attribute's key and caption for a row of the dimension's key table.</summary>
        private string[] AttributeValue(DataRow keyRow, DimensionAttribute a)
        {
            DataItem key = a.KeyColumns[0];
            DataRow row = Resolve(keyRow, key.TableID);
            if (row == null || Key(row[key.ColumnID]) == null) return null;
            return new[] { Key(row[key.ColumnID]), Key(row[(a.NameColumn ?? key).ColumnID]) };
        }

        private OlapDimension ReadDimension(CubeDimension cd)
        {
            Dimension d = cd.Dimension;
            var dim = new OlapDimension { Name = cd.Name, UniqueName = Bracket(cd.Name), CubeDimension = cd };
            DimensionAttribute keyAttribute = d.Attributes.First(a => a.Usage == AttributeUsage.Key);
            List<DataRow> keyRows = Table(keyAttribute.KeyColumns[0].TableID).Rows.Cast<DataRow>().ToList();
            foreach (DimensionAttribute a in d.Attributes)
            {
                OlapHierarchy h = AddHierarchy(dim, a.Name, a.Usage == AttributeUsage.Parent ? 3 : 2);
                if (a.Usage == AttributeUsage.Parent) ReadParentChild(h, a, keyAttribute, keyRows);
                else ReadLevels(h, new List<DimensionAttribute> { a }, keyAttribute, keyRows);
            }
            foreach (Hierarchy hierarchy in d.Hierarchies)
            {
                ReadLevels(AddHierarchy(dim, hierarchy.Name, 1), hierarchy.Levels.Select(l => d.Attributes[l.SourceAttributeID]).ToList(), keyAttribute, keyRows,
                    hierarchy.Levels.Select(l => l.Name).ToList());
            }
            return dim;
        }

        /// <summary>Levels of attributes, each member the parent of the members below it that share its rows.</summary>
        private void ReadLevels(OlapHierarchy h, List<DimensionAttribute> attributes, DimensionAttribute keyAttribute, List<DataRow> keyRows, List<string> names = null)
        {
            OlapMember all = AddMember(AddLevel(h, "(All)", null), "", "All", null);
            all.DimKeys = null;
            var levels = attributes.Select((a, i) => AddLevel(h, names == null ? a.Name : names[i], a)).ToList();
            foreach (DataRow row in keyRows)
            {
                string dimKey = AttributeValue(row, keyAttribute)[0];
                OlapMember parent = all;
                foreach (OlapLevel level in levels)
                {
                    string[] value = AttributeValue(row, level.Attribute);
                    if (value == null) break;
                    OlapMember m = level.Members.FirstOrDefault(x => x.Key == value[0]) ?? AddMember(level, value[0], value[1], parent);
                    m.DimKeys.Add(dimKey);
                    parent = m;
                }
            }
            foreach (OlapLevel level in levels)
            {
                level.Members = level.Attribute.OrderBy == OrderBy.Name
                    ? level.Members.OrderBy(m => m.Caption, StringComparer.Ordinal).ToList()
                    : level.Members.OrderBy(m => m.Key, KeyComparer.Instance).ToList();
            }
            if (names == null && !attributes[0].IsAggregatable)
            {
                // a non-aggregatable attribute's hierarchy has no All level
                h.Levels.RemoveAt(0);
                levels[0].Number = 0;
                levels[0].Members.ForEach(m => m.Parent = null);
            }
        }

        /// <summary>A parent attribute's hierarchy: a member per key row, its parent the member of its parent key.</summary>
        private void ReadParentChild(OlapHierarchy h, DimensionAttribute parentAttribute, DimensionAttribute keyAttribute, List<DataRow> keyRows)
        {
            OlapMember all = AddMember(AddLevel(h, "(All)", null), "", "All", null);
            all.DimKeys = null;
            OlapLevel level = AddLevel(h, parentAttribute.Name, keyAttribute);
            var parents = new Dictionary<OlapMember, string>();
            foreach (DataRow row in keyRows)
            {
                string[] value = AttributeValue(row, keyAttribute);
                parents[AddMember(level, value[0], value[1], null)] = Key(row[parentAttribute.KeyColumns[0].ColumnID]);
            }
            foreach (OlapMember m in level.Members)
            {
                m.Parent = level.Members.FirstOrDefault(p => p.Key == parents[m]) ?? all;
                m.Parent.Children.Add(m);
            }
            foreach (OlapMember m in level.Members)
            {
                for (OlapMember a = m; a != all; a = a.Parent) a.DimKeys.Add(m.Key);
            }
        }

        private class KeyComparer : IComparer<string>
        {
            public static readonly KeyComparer Instance = new KeyComparer();

            public int Compare(string x, string y)
            {
                double a, b;
                if (double.TryParse(x, NumberStyles.Any, CultureInfo.InvariantCulture, out a) && double.TryParse(y, NumberStyles.Any, CultureInfo.InvariantCulture, out b)) return a.CompareTo(b);
                return string.CompareOrdinal(x, y);
            }
        }

        public OlapMember Member(string uniqueName)
        {
            // Only a member's exact unique name is matched, with case ignored. Below the top level
            // that is the .&[key] form, so a caption path such as [Dim].[Hier].[Caption], which
            // MDX can resolve, throws here.
            OlapMember m = Members.FirstOrDefault(x => string.Equals(x.UniqueName, uniqueName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (m == null) throw new InvalidOperationException("The member '" + uniqueName.Trim() + "' was not found in the cube '" + Cube.Name + "'.");
            return m;
        }

        /// <summary>The value of a measure at a tuple; null for an empty cell.</summary>
        public double? Value(OlapMember measure, IEnumerable<OlapMember> tuple)
        {
            if (measure.Expression != null)
            {
                // Each [Measures].[x] reference is replaced by that measure's value at the same
                // tuple, and an empty one counts as 0. DataTable.Compute then evaluates the rest,
                // so only its expression syntax works and MDX functions do not.
                string expression = Regex.Replace(measure.Expression, @"\[Measures\]\.\[[^\]]+\]", x =>
                    (Value(Member(x.Value), tuple) ?? 0).ToString("R", CultureInfo.InvariantCulture));
                return Convert.ToDouble(new DataTable().Compute(expression, null), CultureInfo.InvariantCulture);
            }
            MeasureGroup group = (MeasureGroup)measure.Measure.Parent;
            IEnumerable<DataRow> rows = Facts(group);
            foreach (OlapMember m in tuple.Where(x => x.DimKeys != null && x.Level.Hierarchy.Dimension.CubeDimension != null))
            {
                RegularMeasureGroupDimension link = group.Dimensions.Find(m.Level.Hierarchy.Dimension.CubeDimension.ID);
                if (link == null) continue;
                string column = link.Attributes[0].KeyColumns[0].ColumnID;
                rows = rows.Where(r => m.DimKeys.Contains(Key(r[column])));
            }
            List<double> values = rows.Select(r => r[measure.Measure.Source.ColumnID]).Where(v => !(v is DBNull))
                .Select(v => Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToList();
            if (values.Count == 0) return null;
            switch (measure.Measure.AggregateFunction)
            {
                case AggregationFunction.Count: return values.Count;
                case AggregationFunction.Min: return values.Min();
                case AggregationFunction.Max: return values.Max();
                case AggregationFunction.DistinctCount: return values.Distinct().Count();
                default: return values.Sum();
            }
        }

        public string Format(OlapMember measure, double? value)
        {
            if (value == null) return null;
            string format = measure.Measure == null ? null : measure.Measure.FormatString;
            return string.IsNullOrEmpty(format) ? value.Value.ToString(CultureInfo.InvariantCulture) : value.Value.ToString(format, CultureInfo.InvariantCulture);
        }

        private IEnumerable<DataRow> Facts(MeasureGroup group)
        {
            if (!facts.ContainsKey(group))
            {
                var rows = new DataTable();
                foreach (Partition p in group.Partitions) rows.Merge(Warehouse.Query(Database, p.Source));
                facts[group] = rows;
            }
            return facts[group].Rows.Cast<DataRow>();
        }

        /// <summary>The axes of an MDX SELECT, each a list of one-member positions, and the member properties each asks for.</summary>
        public List<List<OlapMember>> Axes(string mdx, List<List<string>> properties)
        {
            // The text must end at FROM [cube]. A WITH clause, a WHERE slicer or a subselect does
            // not match this pattern and throws, although MDX allows them.
            Match select = Regex.Match(mdx, @"^\s*SELECT\s+(.*)\s+FROM\s+\[([^\]]+)\]\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!select.Success) throw new InvalidOperationException("Query (MDX) not supported by this server: " + mdx);
            var axes = new List<List<OlapMember>>();
            string text = Regex.Replace(select.Groups[1].Value, @"PROPERTIES\s+[^\[\{]*?\s+ON\s", m => m.Value.Replace(",", " "), RegexOptions.IgnoreCase);
            foreach (string axis in SplitTopLevel(text, ','))
            {
                Match on = Regex.Match(axis, @"^(.*?)(\s+DIMENSION\s+PROPERTIES\s+(.*))?\s+ON\s+(COLUMNS|ROWS|0|1)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!on.Success) throw new InvalidOperationException("Axis not supported by this server: " + axis);
                axes.Add(Set(on.Groups[1].Value.Trim()));
                properties.Add(on.Groups[3].Value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList());
            }
            return axes;
        }

        private List<OlapMember> Set(string set)
        {
            if (set.StartsWith("{") && set.EndsWith("}"))
            {
                return SplitTopLevel(set.Substring(1, set.Length - 2), ',').SelectMany(Set).ToList();
            }
            if (set.Length == 0) return new List<OlapMember>();
            Match calculated = Regex.Match(set, @"^ADDCALCULATEDMEMBERS\s*\((.*)\)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // ADDCALCULATEDMEMBERS just returns its inner set, because the measures level already
            // holds the script's calculated measures. So [Measures].Members includes them here,
            // whereas in MDX it leaves them out until AddCalculatedMembers adds them.
            if (calculated.Success) return Set(calculated.Groups[1].Value.Trim());
            Match members = Regex.Match(set, @"^(.*)\.(ALL)?MEMBERS$", RegexOptions.IgnoreCase);
            if (members.Success)
            {
                string name = members.Groups[1].Value;
                OlapLevel level = Levels.FirstOrDefault(l => string.Equals(l.UniqueName, name, StringComparison.OrdinalIgnoreCase));
                if (level != null) return level.Members;
                OlapHierarchy h = Hierarchies.FirstOrDefault(x => string.Equals(x.UniqueName, name, StringComparison.OrdinalIgnoreCase));
                if (h == null) throw new InvalidOperationException("The level or hierarchy '" + name + "' was not found in the cube '" + Cube.Name + "'.");
                // A hierarchy's members come level by level: every member of level 0, then every
                // member of level 1, and so on. MDX instead gives hierarchical order, where each
                // member is followed by its descendants.
                return h.Levels.SelectMany(l => l.Members).ToList();
            }
            if (set.EndsWith(".Children", StringComparison.OrdinalIgnoreCase))
            {
                return Member(set.Substring(0, set.Length - ".Children".Length)).Children;
            }
            return new List<OlapMember> { Member(set) };
        }

        private static List<string> SplitTopLevel(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '[' || text[i] == '{' || text[i] == '(') depth++;
                else if (text[i] == ']' || text[i] == '}' || text[i] == ')') depth--;
                else if (text[i] == separator && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start).Trim());
            return parts;
        }
    }
}
