/*
 * Plain serializable classes describe a cube's metadata as a tree. A cube holds measure groups,
 * dimensions and measures. A group holds folders and measures, and a dimension holds hierarchies
 * and levels, with the naming data kept in AttribEntity objects. Each shown constructor creates
 * its collections empty, so a freshly built object has no null lists. The parameterless
 * constructors let XmlSerializer create instances, scalar properties marked XmlAttribute become
 * attributes, and lists and nested objects become child elements.
 */
using System;
using System.Xml.Serialization;
using VALRELIO.Runtime.Metadata.Model.BI;


namespace VALRELIO.BI.Cube
{
    [Serializable]
    public class CubeEntity
    {
        /// <summary>
        /// Both constructors build the same three empty lists, so callers can add to them at once
        /// whichever one created the cube.
        /// </summary>
        public CubeEntity(string name)
        {
            this.Name = name;
            this.Dimensions = new System.Collections.Generic.List<DimensionEntity>();
            this.Measures = new System.Collections.Generic.List<MeasureEntity>();
            this.MeasureGroups = new System.Collections.Generic.List<MeasureGroupEntity>();
        }
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; Name stays null until it is set
        /// or read from the attribute.
        /// </summary>
        public CubeEntity()
        {
            this.Dimensions = new System.Collections.Generic.List<DimensionEntity>();
            this.Measures = new System.Collections.Generic.List<MeasureEntity>();
            this.MeasureGroups = new System.Collections.Generic.List<MeasureGroupEntity>();
        }

        [System.Xml.Serialization.XmlAttribute()]
        public string Name { get; set; }
        /// <summary>
        /// A measure may be held here as well as in a group's or folder's Measures list; nothing in
        /// these classes keeps those lists in step or removes duplicates.
        /// </summary>
        public System.Collections.Generic.List<MeasureGroupEntity> MeasureGroups { get; set; }
        public System.Collections.Generic.List<DimensionEntity> Dimensions { get; set; }
        public System.Collections.Generic.List<MeasureEntity> Measures { get; set; }
    }

    [Serializable]
    public class MeasureGroupEntity
    {
        /// <summary>
        /// The name is only stored; it is not checked for null or uniqueness among the cube's
        /// groups.
        /// </summary>
        public MeasureGroupEntity(string name)
        {
            this.Name = name;
            this.MeasureFolders = new System.Collections.Generic.List<MeasureFolderEntity>();
            this.Measures = new System.Collections.Generic.List<MeasureEntity>();
        }
        public MeasureGroupEntity()
        {
            this.MeasureFolders = new System.Collections.Generic.List<MeasureFolderEntity>();
            this.Measures = new System.Collections.Generic.List<MeasureEntity>();
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string Name { get; set; }
        public System.Collections.Generic.List<MeasureFolderEntity> MeasureFolders { get; set; }
        public System.Collections.Generic.List<MeasureEntity> Measures { get; set; }
    }
    [Serializable]
    public class MeasureFolderEntity
    {
        public MeasureFolderEntity(string name)
        {
            this.Name = name;
            this.Measures = new System.Collections.Generic.List<MeasureEntity>();
        }
        public MeasureFolderEntity()
        {
            this.Measures = new System.Collections.Generic.List<MeasureEntity>();
        }
        [System.Xml.Serialization.XmlAttribute()]
        public string Name { get; set; }
        public System.Collections.Generic.List<MeasureEntity> Measures { get; set; }
    }

    [Serializable]
    public class DimensionEntity
    {
        /// <summary>
        /// The dimension's names live in DimensionAttrib, which starts as an empty AttribEntity, so
        /// its strings are null until filled.
        /// </summary>
        public DimensionEntity()
        {
            this.DimensionAttrib = new AttribEntity();
            Hierarchie = new System.Collections.Generic.List<HierarchieEntity>();
            this.Levels = new System.Collections.Generic.List<LevelEntity>();
        }
        public AttribEntity DimensionAttrib { get; set; }
        public System.Collections.Generic.List<LevelEntity> Levels { get; set; }
        /// <summary>
        /// Each hierarchy has its own Levels list, separate from the dimension's Levels, and
        /// nothing here ties the two together.
        /// </summary>
        public System.Collections.Generic.List<HierarchieEntity> Hierarchie { get; set; }
    }
    //层次结构
    [Serializable]
    public class HierarchieEntity
    {
        public HierarchieEntity()
        {
            this.Levels = new System.Collections.Generic.List<LevelEntity>();
            this.HierarchieAttrib = new AttribEntity();
        }

        public AttribEntity HierarchieAttrib { get; set; }
        public System.Collections.Generic.List<LevelEntity> Levels { get; set; }
    }
    //层次结构下的层次
    [Serializable]
    public class LevelEntity
    {
        /// <summary>
        /// LevelAttrib names the level itself, while Attribs starts empty and holds any further
        /// attributes attached to it.
        /// </summary>
        public LevelEntity()
        {
            this.LevelAttrib = new AttribEntity();
            this.Attribs = new System.Collections.Generic.List<AttribEntity>();
        }
        public AttribEntity LevelAttrib { get; set; }
        /// <summary>
        /// Stored as text and written as an attribute; nothing here parses or applies it.
        /// </summary>
        [XmlAttribute()]
        public string FormatString { get; set; }
        public System.Collections.Generic.List<AttribEntity> Attribs { get; set; }
    }
    /// <summary>
    /// Shared naming record for dimensions, hierarchies and levels; with no constructor, all three
    /// strings start null.
    /// </summary>
    [Serializable]
    public class AttribEntity
    {
        [XmlAttribute()]
        public string Name { get; set; }

        [XmlAttribute()]
        public string UniqueName { get; set; }

        /// <summary>
        /// The parent is referenced by a string rather than an object, so resolving it is left to
        /// the code that reads the model.
        /// </summary>
        [XmlAttribute()]
        public string ParentLevel { get; set; }
    }

    /// <summary>
    /// Links to cube, group, folder and connection are plain strings, so a measure can be
    /// serialized on its own without the rest of the tree.
    /// </summary>
    [Serializable]
    public class MeasureEntity
    {
        [System.Xml.Serialization.XmlAttribute()]
        public string Key { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Name { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string UniqueName { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string MeasureGroup { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Folder { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string DisplayName { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Cube { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Unit { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string ConnectionName { get; set; }
        /// <summary>
        /// Decimal, IsHigh and UnitPer are value types, so they default to 0, false and 0 and are
        /// still written as attributes when never set.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public int Decimal { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public bool IsHigh { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string HourName { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public int UnitPer { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string DimensionList { get; set; }
        /// <summary>
        /// Attrib1 to Attrib5 are untyped string slots; these classes give them no meaning.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute()]
        public string Attrib1 { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Attrib2 { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Attrib3 { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Attrib4 { get; set; }
        [System.Xml.Serialization.XmlAttribute()]
        public string Attrib5 { get; set; }
    }
}
