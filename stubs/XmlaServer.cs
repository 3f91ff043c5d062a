// Stand-in for the Analysis Services server's XMLA endpoint: plain SOAP over HTTP on a loopback URL, serving the same
// in-process store that the AMO stand-in writes under that URL as server name, so the cube that CubeOper builds is
// the one that the real ADOMD.NET client reads. Discover answers schema rowsets from the store (CubeData.cs); Execute
// answers sessions, an MDX SELECT as a multidimensional data set, and an XMLA Process command. Errors go back as faults.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AnalysisServices;

namespace VALRELIO.BI.Stubs
{
    public sealed class XmlaServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Xmla = "urn:schemas-microsoft-com:xml-analysis";
        private static readonly XNamespace RowsetNs = "urn:schemas-microsoft-com:xml-analysis:rowset";
        private static readonly XNamespace MdNs = "urn:schemas-microsoft-com:xml-analysis:mddataset";
        private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace Sql = "urn:schemas-microsoft-com:xml-sql";
        private static readonly XNamespace Engine = "http://schemas.microsoft.com/analysisservices/2003/engine";

        private readonly HttpListener listener = new HttpListener();

        /// <summary>Starts serving the store of server name <paramref name="url"/> (http://127.0.0.1:PORT/) on that URL.</summary>
        public XmlaServer(string url)
        {
            Url = url;
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string answer;
                XElement header = null;
                try
                {
                    XDocument request = XDocument.Load(context.Request.InputStream);
                    XElement body = request.Root.Element(Soap + "Body").Elements().First();
                    answer = body.Name.LocalName == "Discover" ? Discover(body) : Execute(request, body, out header);
                }
                catch (Exception e)
                {
                    // Every error gets the same fault code and error code, whatever its cause; a
                    // real server sends a code that matches the error.
                    answer = new XElement(Soap + "Fault", new XElement("faultcode", "XMLAnalysisError.0xc10a0000"), new XElement("faultstring", e.Message),
                        new XElement("detail", new XElement(Xmla + "Error", new XAttribute("ErrorCode", "3238658048"), new XAttribute("Description", e.Message)))).ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"" + Soap + "\">" + (header == null ? "" : "<soap:Header>" + header + "</soap:Header>")
                    + "<soap:Body>" + answer + "</soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private Database Catalog(XElement request, Dictionary<string, string> restrictions)
        {
            var server = new Server();
            server.Connect(Url);
            string name = request.Descendants(Xmla + "Catalog").Select(c => c.Value).FirstOrDefault();
            if (restrictions != null && restrictions.ContainsKey("CATALOG_NAME")) name = restrictions["CATALOG_NAME"];
            if (string.IsNullOrEmpty(name)) return server.Databases.FirstOrDefault();
            if (!server.Databases.ContainsName(name)) throw new InvalidOperationException("The database '" + name + "' does not exist.");
            return server.Databases.GetByName(name);
        }

        private CubeData CubeData(Database db, string cubeName)
        {
            Microsoft.AnalysisServices.Cube cube = db.Cubes.FirstOrDefault(c => string.Equals(c.Name, cubeName, StringComparison.OrdinalIgnoreCase));
            if (cube == null || cube.State != AnalysisState.Processed)
            {
                throw new InvalidOperationException("The '" + cubeName + "' cube either does not exist or has not been processed.");
            }
            return new CubeData(db, cube);
        }

        private IEnumerable<CubeData> Cubes(Database db, Dictionary<string, string> restrictions)
        {
            if (restrictions.ContainsKey("CUBE_NAME")) return new[] { CubeData(db, restrictions["CUBE_NAME"]) };
            return db.Cubes.Where(c => c.State == AnalysisState.Processed).Select(c => new CubeData(db, c)).ToList();
        }

        private string Discover(XElement discover)
        {
            string type = discover.Element(Xmla + "RequestType").Value;
            var restrictions = discover.Descendants(Xmla + "RestrictionList").Elements().GroupBy(e => e.Name.LocalName).ToDictionary(g => g.Key, g => g.First().Value);
            // The CUBE_SOURCE restriction is ignored here, so dimension cubes are never listed; a
            // real server uses it to choose between cubes and dimension cubes.
            restrictions.Remove("CUBE_SOURCE");
            Rowset rowset;
            switch (type)
            {
                case "DISCOVER_PROPERTIES":
                    rowset = new Rowset("PropertyName,PropertyDescription,PropertyType,PropertyAccessType,IsRequired:boolean,Value");
                    Database current = Catalog(discover, null);
                    rowset.Add("Catalog", "Catalog", "string", "ReadWrite", false, current == null ? "" : current.Name);
                    rowset.Add("LocaleIdentifier", "LocaleIdentifier", "int", "ReadWrite", false, "1033");
                    // The version strings are fixed here; a real server reports its own build.
                    rowset.Add("DBMSVersion", "DBMSVersion", "string", "Read", false, "15.0.2000.0");
                    rowset.Add("ProviderVersion", "ProviderVersion", "string", "Read", false, "15.0.2000.0");
                    break;
                case "DISCOVER_DATASOURCES":
                    rowset = new Rowset("DataSourceName,DataSourceDescription,URL,DataSourceInfo,ProviderName,ProviderType,AuthenticationMode");
                    rowset.Add("Local", "Analysis Services stand-in", Url, "", "", "MDP", "Unauthenticated");
                    break;
                default:
                    rowset = SchemaRowset(type, Catalog(discover, restrictions), restrictions);
                    break;
            }
            return new XElement(Xmla + "DiscoverResponse", new XElement(Xmla + "return", rowset.ToXml(restrictions))).ToString();
        }

        private Rowset SchemaRowset(string type, Database db, Dictionary<string, string> restrictions)
        {
            Rowset rowset;
            switch (type)
            {
                case "MDSCHEMA_CUBES":
                    rowset = new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME,CUBE_TYPE,LAST_SCHEMA_UPDATE:dateTime,LAST_DATA_UPDATE:dateTime,DESCRIPTION,CUBE_CAPTION,CUBE_SOURCE:unsignedShort");
                    foreach (Microsoft.AnalysisServices.Cube c in db.Cubes.Where(c => c.State == AnalysisState.Processed))
                    {
                        rowset.Add(db.Name, null, c.Name, "CUBE", c.LastProcessed, c.LastProcessed, "", c.Name, 1);
                    }
                    return rowset;
                case "MDSCHEMA_MEASURES":
                    rowset = new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME,MEASURE_NAME,MEASURE_UNIQUE_NAME,MEASURE_CAPTION,MEASURE_AGGREGATOR:int,DATA_TYPE:unsignedShort,"
                        + "MEASURE_IS_VISIBLE:boolean,DESCRIPTION,EXPRESSION,MEASUREGROUP_NAME,MEASURE_DISPLAY_FOLDER,DEFAULT_FORMAT_STRING");
                    foreach (CubeData cube in Cubes(db, restrictions))
                    {
                        foreach (OlapMember m in cube.Dimensions[0].Hierarchies[0].Levels[0].Members)
                        {
                            Measure measure = m.Measure;
                            rowset.Add(db.Name, null, cube.Cube.Name, m.Caption, m.UniqueName, m.Caption, measure == null ? 127 : (int)measure.AggregateFunction + 1, 5, true,
                                measure == null ? "" : measure.Description, m.Expression, measure == null ? "" : ((MeasureGroup)measure.Parent).Name,
                                measure == null ? "" : measure.DisplayFolder, measure == null ? "" : measure.FormatString);
                        }
                    }
                    return rowset;
                case "MDSCHEMA_DIMENSIONS":
                    rowset = new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME,DIMENSION_NAME,DIMENSION_UNIQUE_NAME,DIMENSION_CAPTION,DIMENSION_ORDINAL:unsignedInt,"
                        + "DIMENSION_TYPE:short,DIMENSION_CARDINALITY:unsignedInt,DEFAULT_HIERARCHY,DESCRIPTION,IS_VIRTUAL:boolean,IS_READWRITE:boolean,DIMENSION_IS_VISIBLE:boolean");
                    foreach (CubeData cube in Cubes(db, restrictions))
                    {
                        foreach (OlapDimension d in cube.Dimensions)
                        {
                            int dimType = d.CubeDimension == null ? 2 : d.CubeDimension.Dimension.Type == DimensionType.Time ? 1 : 3;
                            rowset.Add(db.Name, null, cube.Cube.Name, d.Name, d.UniqueName, d.Name, cube.Dimensions.IndexOf(d), dimType,
                                d.Hierarchies[0].Levels.Last().Members.Count, d.Hierarchies[0].UniqueName, "", false, false, true);
                        }
                    }
                    return rowset;
                case "MDSCHEMA_HIERARCHIES":
                    rowset = new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME,DIMENSION_UNIQUE_NAME,HIERARCHY_NAME,HIERARCHY_UNIQUE_NAME,HIERARCHY_CAPTION,DIMENSION_TYPE:short,"
                        + "HIERARCHY_CARDINALITY:unsignedInt,DEFAULT_MEMBER,ALL_MEMBER,DESCRIPTION,STRUCTURE:short,IS_VIRTUAL:boolean,IS_READWRITE:boolean,DIMENSION_IS_VISIBLE:boolean,"
                        + "HIERARCHY_ORDINAL:unsignedInt,DIMENSION_IS_SHARED:boolean,HIERARCHY_IS_VISIBLE:boolean,HIERARCHY_ORIGIN:unsignedShort,HIERARCHY_DISPLAY_FOLDER");
                    foreach (CubeData cube in Cubes(db, restrictions))
                    {
                        foreach (OlapHierarchy h in cube.Hierarchies)
                        {
                            bool measures = h.Dimension.CubeDimension == null;
                            rowset.Add(db.Name, null, cube.Cube.Name, h.Dimension.UniqueName, h.Name, h.UniqueName, h.Name, measures ? 2 : 3, h.Levels.Sum(l => l.Members.Count),
                                h.Levels[0].Members.Count > 0 ? h.Levels[0].Members[0].UniqueName : null, h.AllMember == null ? null : h.AllMember.UniqueName, "", 0, false, false, true,
                                h.Dimension.Hierarchies.IndexOf(h), true, true, h.Origin, "");
                        }
                    }
                    return rowset;
                case "MDSCHEMA_LEVELS":
                    rowset = new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME,DIMENSION_UNIQUE_NAME,HIERARCHY_UNIQUE_NAME,LEVEL_NAME,LEVEL_UNIQUE_NAME,LEVEL_CAPTION,"
                        + "LEVEL_NUMBER:unsignedInt,LEVEL_CARDINALITY:unsignedInt,LEVEL_TYPE:int,DESCRIPTION,CUSTOM_ROLLUP_SETTINGS:int,LEVEL_UNIQUE_SETTINGS:int,LEVEL_IS_VISIBLE:boolean,"
                        + "LEVEL_ORIGIN:unsignedShort,LEVEL_ATTRIBUTE_HIERARCHY_NAME");
                    foreach (CubeData cube in Cubes(db, restrictions))
                    {
                        foreach (OlapLevel l in cube.Levels)
                        {
                            bool all = l.Attribute == null && l.Hierarchy.Dimension.CubeDimension != null;
                            rowset.Add(db.Name, null, cube.Cube.Name, l.Hierarchy.Dimension.UniqueName, l.Hierarchy.UniqueName, l.Name, l.UniqueName, l.Name, l.Number,
                                l.Members.Count, all ? 1 : 0, "", 0, 0, true, l.Hierarchy.Origin, l.Attribute == null ? null : l.Attribute.Name);
                        }
                    }
                    return rowset;
                case "MDSCHEMA_MEMBERS":
                    rowset = new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME,DIMENSION_UNIQUE_NAME,HIERARCHY_UNIQUE_NAME,LEVEL_UNIQUE_NAME,LEVEL_NUMBER:unsignedInt,"
                        + "MEMBER_ORDINAL:unsignedInt,MEMBER_NAME,MEMBER_UNIQUE_NAME,MEMBER_TYPE:int,MEMBER_CAPTION,CHILDREN_CARDINALITY:unsignedInt,PARENT_LEVEL:unsignedInt,"
                        + "PARENT_UNIQUE_NAME,PARENT_COUNT:unsignedInt,DESCRIPTION,EXPRESSION,MEMBER_KEY");
                    foreach (CubeData cube in Cubes(db, restrictions))
                    {
                        IEnumerable<OlapMember> members = cube.Members;
                        if (restrictions.ContainsKey("MEMBER_UNIQUE_NAME") && restrictions.ContainsKey("TREE_OP"))
                        {
                            OlapMember member = cube.Member(restrictions["MEMBER_UNIQUE_NAME"]);
                            int treeOp = int.Parse(restrictions["TREE_OP"], CultureInfo.InvariantCulture);
                            members = ((treeOp & 8) != 0 ? new[] { member } : new OlapMember[0])
                                .Concat((treeOp & 1) != 0 ? member.Children : new List<OlapMember>())
                                .Concat((treeOp & 4) != 0 && member.Parent != null ? new[] { member.Parent } : new OlapMember[0]);
                            restrictions.Remove("MEMBER_UNIQUE_NAME");
                        }
                        foreach (OlapMember m in members)
                        {
                            // MEMBER_ORDINAL is always 0 and PARENT_COUNT is at most 1 in this
                            // stub; a real server fills in the member's actual ordinal.
                            rowset.Add(db.Name, null, cube.Cube.Name, m.Level.Hierarchy.Dimension.UniqueName, m.Level.Hierarchy.UniqueName, m.Level.UniqueName, m.Level.Number,
                                0, m.Caption, m.UniqueName, m.Type, m.Caption, m.Children.Count, m.Parent == null ? (object)null : m.Parent.Level.Number,
                                m.Parent == null ? null : m.Parent.UniqueName, m.Parent == null ? 0 : 1, "", m.Expression, m.Key);
                        }
                    }
                    return rowset;
                case "MDSCHEMA_PROPERTIES":
                    rowset = new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME,DIMENSION_UNIQUE_NAME,HIERARCHY_UNIQUE_NAME,LEVEL_UNIQUE_NAME,MEMBER_UNIQUE_NAME,PROPERTY_TYPE:short,"
                        + "PROPERTY_NAME,PROPERTY_CAPTION,DATA_TYPE:unsignedShort,DESCRIPTION,PROPERTY_CONTENT_TYPE:short,PROPERTY_ORIGIN:unsignedShort,PROPERTY_IS_VISIBLE:boolean");
                    if (!restrictions.ContainsKey("CUBE_NAME")) return rowset;
                    foreach (CubeData cube in Cubes(db, restrictions))
                    {
                        foreach (OlapLevel l in cube.Levels.Where(x => x.Attribute != null))
                        {
                            Dimension dimension = l.Hierarchy.Dimension.CubeDimension.Dimension;
                            foreach (AttributeRelationship r in l.Attribute.AttributeRelationships)
                            {
                                string name = dimension.Attributes[r.AttributeID].Name;
                                rowset.Add(db.Name, null, cube.Cube.Name, l.Hierarchy.Dimension.UniqueName, l.Hierarchy.UniqueName, l.UniqueName, null, 1, name, name, 130, "", 0, 1, true);
                            }
                        }
                    }
                    return rowset;
                default:
                    // An unknown request type gets an empty three-column rowset here; a real
                    // server answers with an error saying that the request type was not
                    // recognized.
                    return new Rowset("CATALOG_NAME,SCHEMA_NAME,CUBE_NAME");
            }
        }

        private string Execute(XDocument request, XElement execute, out XElement header)
        {
            header = null;
            XElement soapHeader = request.Root.Element(Soap + "Header");
            // A new session id is handed out only on BeginSession. A Session header that names an
            // id is not checked, and EndSession does nothing, unlike a real server, which rejects
            // an unknown or ended session.
            if (soapHeader != null && soapHeader.Elements().Any(e => e.Name.LocalName == "BeginSession"))
            {
                header = new XElement(Xmla + "Session", new XAttribute("SessionId", Guid.NewGuid().ToString().ToUpperInvariant()));
            }
            XElement command = execute.Element(Xmla + "Command");
            XElement statement = command.Element(Xmla + "Statement");
            string text = statement == null ? "" : statement.Value.Trim();
            // Process is the only XMLA command carried out here. Any other command, such as
            // Create, Alter or Delete, goes on to be read as MDX and fails there, whereas a real
            // server runs it.
            XElement process = command.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "Process");
            if (process == null && text.StartsWith("<")) process = XElement.Parse(text).DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "Process");
            if (process != null)
            {
                Process(process);
                text = "";
            }
            XElement root = text.Length == 0
                ? new XElement(XNamespace.Get("urn:schemas-microsoft-com:xml-analysis:empty") + "root")
                : CellSet(Catalog(execute, null), text);
            return new XElement(Xmla + "ExecuteResponse", new XElement(Xmla + "return", root)).ToString();
        }

        /// <summary>An XMLA Process command for a database, cube or dimension, processed through the store.</summary>
        private void Process(XElement process)
        {
            Func<string, string> id = name => process.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
            var server = new Server();
            server.Connect(Url);
            Database db = server.Databases.Find(id("DatabaseID"));
            ProcessableMajorObject target = db == null ? null : id("CubeID") != null ? db.Cubes.Find(id("CubeID"))
                : id("DimensionID") != null ? (ProcessableMajorObject)db.Dimensions.Find(id("DimensionID")) : db;
            if (target == null) throw new InvalidOperationException("The object to process was not found: " + process.Element(Engine + "Object"));
            // The Type element must name a ProcessType member exactly, or Enum.Parse throws and
            // the client gets a fault.
            target.Process((ProcessType)Enum.Parse(typeof(ProcessType), id("Type") ?? "ProcessDefault"));
        }

        private XElement CellSet(Database db, string mdx)
        {
            // The statement is not parsed as MDX here. The cube is whatever the first FROM [name]
            // gives, and a statement without one looks up a cube with an empty name and fails. A
            // real server parses the whole statement.
            var cubeName = System.Text.RegularExpressions.Regex.Match(mdx, @"FROM\s+\[([^\]]+)\]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
            CubeData cube = CubeData(db, cubeName);
            var properties = new List<List<string>>();
            List<List<OlapMember>> axes = cube.Axes(mdx, properties);
            var axesInfo = new XElement(MdNs + "AxesInfo");
            var axesXml = new XElement(MdNs + "Axes");
            for (int i = 0; i < axes.Count; i++)
            {
                string name = "Axis" + i;
                List<OlapHierarchy> hierarchies = axes[i].Select(m => m.Level.Hierarchy).Distinct().ToList();
                List<string> asked = properties[i].Where(p => axes[i].All(m => m.Property(p) != null)).ToList();
                axesInfo.Add(new XElement(MdNs + "AxisInfo", new XAttribute("name", name), hierarchies.Select(h => HierarchyInfo(h, asked))));
                axesXml.Add(new XElement(MdNs + "Axis", new XAttribute("name", name), new XElement(MdNs + "Tuples",
                    axes[i].Select(m => new XElement(MdNs + "Tuple", MemberXml(m, asked))))));
            }
            var cells = new XElement(MdNs + "CellData");
            int columns = axes[0].Count;
            // Only the first two axes are combined into cells, so a third axis is returned in the
            // axes but takes no part in the cell values. A real server computes cells over every
            // axis.
            int rows = axes.Count > 1 ? axes[1].Count : 1;
            OlapMember defaultMeasure = cube.Dimensions[0].Hierarchies[0].Levels[0].Members.FirstOrDefault();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    var tuple = new List<OlapMember> { axes[0][c] };
                    if (axes.Count > 1) tuple.Add(axes[1][r]);
                    OlapMember measure = tuple.FirstOrDefault(m => m.Level.Hierarchy.Dimension.CubeDimension == null) ?? defaultMeasure;
                    double? value = measure == null ? null : cube.Value(measure, tuple);
                    // A cell with no value is left out, so CellOrdinal numbers can skip. For 3
                    // columns, the cell at row 1, column 2 is ordinal 1*3+2 = 5.
                    if (value == null) continue;
                    cells.Add(new XElement(MdNs + "Cell", new XAttribute("CellOrdinal", r * columns + c),
                        new XElement(MdNs + "Value", new XAttribute(Xsi + "type", "xsd:double"), value.Value.ToString("R", CultureInfo.InvariantCulture)),
                        new XElement(MdNs + "FmtValue", cube.Format(measure, value))));
                }
            }
            var olapInfo = new XElement(MdNs + "OlapInfo",
                new XElement(MdNs + "CubeInfo", new XElement(MdNs + "Cube", new XElement(MdNs + "CubeName", cube.Cube.Name),
                    new XElement(Engine + "LastDataUpdate", cube.Cube.LastProcessed.ToString("s")), new XElement(Engine + "LastSchemaUpdate", cube.Cube.LastProcessed.ToString("s")))),
                axesInfo,
                new XElement(MdNs + "CellInfo", new XElement(MdNs + "Value", new XAttribute("name", "VALUE")), new XElement(MdNs + "FmtValue", new XAttribute("name", "FORMATTED_VALUE")),
                    new XElement(MdNs + "CellOrdinal", new XAttribute("name", "CELL_ORDINAL"), new XAttribute("type", "xsd:unsignedInt"))));
            return new XElement(MdNs + "root", new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XAttribute(XNamespace.Xmlns + "xsd", Xsd), olapInfo, axesXml, cells);
        }

        private static XElement HierarchyInfo(OlapHierarchy h, List<string> asked)
        {
            Func<string, string, string, XElement> property = (element, name, type) =>
                new XElement(MdNs + element, new XAttribute("name", h.UniqueName + ".[" + name + "]"), new XAttribute("type", type));
            return new XElement(MdNs + "HierarchyInfo", new XAttribute("name", h.UniqueName),
                property("UName", "MEMBER_UNIQUE_NAME", "xsd:string"), property("Caption", "MEMBER_CAPTION", "xsd:string"),
                property("LName", "LEVEL_UNIQUE_NAME", "xsd:string"), property("LNum", "LEVEL_NUMBER", "xsd:int"),
                property("DisplayInfo", "DISPLAY_INFO", "xsd:unsignedInt"),
                asked.Select(p => property(p, p, p == "MEMBER_TYPE" ? "xsd:int" : p == "CHILDREN_CARDINALITY" ? "xsd:unsignedInt" : "xsd:string")));
        }

        private static XElement MemberXml(OlapMember m, List<string> asked)
        {
            return new XElement(MdNs + "Member", new XAttribute("Hierarchy", m.Level.Hierarchy.UniqueName),
                new XElement(MdNs + "UName", m.UniqueName), new XElement(MdNs + "Caption", m.Caption), new XElement(MdNs + "LName", m.Level.UniqueName),
                new XElement(MdNs + "LNum", m.Level.Number), new XElement(MdNs + "DisplayInfo", Math.Min(m.Children.Count, 0xFFFF)),
                asked.Select(p => new XElement(MdNs + p, m.Property(p))));
        }

        /// <summary>A schema rowset: its columns, as name or name:xsdType, and its rows.</summary>
        private class Rowset
        {
            private readonly string[][] columns;
            private readonly List<object[]> rows = new List<object[]>();

            public Rowset(string columns)
            {
                this.columns = columns.Split(',').Select(c => c.Contains(':') ? c.Split(':') : new[] { c, "string" }).ToArray();
            }

            public void Add(params object[] values)
            {
                rows.Add(values);
            }

            private static string Text(object value)
            {
                if (value is bool) return (bool)value ? "true" : "false";
                if (value is DateTime) return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            /// <summary>The rows that meet the restrictions on this rowset's columns, with the schema the client reads them by.</summary>
            public XElement ToXml(Dictionary<string, string> restrictions)
            {
                List<int> restricted = Enumerable.Range(0, columns.Length).Where(i => restrictions.ContainsKey(columns[i][0])).ToList();
                var schema = new XElement(Xsd + "schema", new XAttribute("targetNamespace", RowsetNs.NamespaceName), new XAttribute("elementFormDefault", "qualified"),
                    new XElement(Xsd + "element", new XAttribute("name", "root"), new XElement(Xsd + "complexType", new XElement(Xsd + "sequence",
                        new XAttribute("minOccurs", 0), new XAttribute("maxOccurs", "unbounded"), new XElement(Xsd + "element", new XAttribute("name", "row"), new XAttribute("type", "row"))))),
                    new XElement(Xsd + "complexType", new XAttribute("name", "row"), new XElement(Xsd + "sequence", columns.Select(c => new XElement(Xsd + "element",
                        new XAttribute(Sql + "field", c[0]), new XAttribute("name", c[0]), new XAttribute("type", "xsd:" + c[1]), new XAttribute("minOccurs", 0))))));
                return new XElement(RowsetNs + "root", new XAttribute(XNamespace.Xmlns + "xsd", Xsd), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
                    new XAttribute(XNamespace.Xmlns + "sql", Sql), schema,
                    rows.Where(r => restricted.All(i => string.Equals(Text(r[i]), restrictions[columns[i][0]], StringComparison.OrdinalIgnoreCase)))
                        .Select(r => new XElement(RowsetNs + "row", columns.Select((c, i) => r[i] == null ? null : new XElement(RowsetNs + c[0], Text(r[i]))))));
            }
        }
    }
}
