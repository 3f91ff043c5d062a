/*
 * Builds the sample's data. Create runs a SQL script into a SQLite file, then registers each table
 * it finds with BIDatatableInfoContainer under the key DW.<table>. It reads primary and foreign
 * keys back from SQLite's own schema rather than from the script text. The Level, Hierarchy, Dim,
 * Group and Measure helpers build metadata objects, and DateDim, ProductDim and Theme combine them
 * into one theme whose single group reads the Sales table by date and product.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using VALRELIO.BI.Common;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BI;
using VALRELIO.Runtime.Metadata.Model.Function;

namespace VALRELIO.BI.Cube.Example
{
    /// <summary>
    /// A small data warehouse in a SQLite file, its tables registered with the library, and a theme over it.
    /// </summary>
    public static class SampleWarehouse
    {
        /// <summary>
        /// Used as the prefix for registry keys and foreign-key master table names, and as the
        /// namespace of the theme and every dimension.
        /// </summary>
        public const string Namespace = "DW";

        /// <summary>
        /// Date keys are yyyymmdd integers and Month is yyyymm. For example, 20240125 has Year 2024
        /// and Month 202401.
        /// </summary>
        public const string Script = @"
CREATE TABLE DimDate (DateKey INTEGER PRIMARY KEY, Year INTEGER, Month INTEGER, Day TEXT);
CREATE TABLE Category (CategoryId INTEGER PRIMARY KEY, CategoryName TEXT);
CREATE TABLE Product (ProductId INTEGER PRIMARY KEY, ProductName TEXT, CategoryId INTEGER REFERENCES Category(CategoryId));
CREATE TABLE Sales (SalesId INTEGER PRIMARY KEY, DateKey INTEGER REFERENCES DimDate(DateKey),
  ProductId INTEGER REFERENCES Product(ProductId), Quantity INTEGER, Amount REAL);
INSERT INTO DimDate VALUES (20231105, 2023, 202311, '2023-11-05'), (20231220, 2023, 202312, '2023-12-20'),
  (20240110, 2024, 202401, '2024-01-10'), (20240125, 2024, 202401, '2024-01-25'), (20240214, 2024, 202402, '2024-02-14');
INSERT INTO Category VALUES (1, 'Fruit'), (2, 'Dairy');
INSERT INTO Product VALUES (1, 'Apple', 1), (2, 'Pear', 1), (3, 'Milk', 2);
INSERT INTO Sales VALUES (1, 20231105, 1, 3, 4.5), (2, 20231220, 2, 1, 2.0), (3, 20231220, 3, 2, 3.2),
  (4, 20240110, 1, 5, 7.5), (5, 20240125, 3, 4, 6.4), (6, 20240214, 2, 2, 4.0), (7, 20240214, 1, 1, 1.5);
";

        /// <summary>
        /// Creates the warehouse file from SQL and registers its tables, keys taken from the file's own schema.
        /// </summary>
        public static void Create(string path, string script)
        {
            // Pooling=False means disposing the connection closes the file, so the temporary
            // folder can be deleted later.
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                connection.Open();
                // The whole script runs as one command, with each statement executed in turn. If
                // the file already holds these tables, the CREATE TABLE statements fail.
                Execute(connection, script);
                // Query returns column 0 of each result row as a string, so this yields one table
                // name per row of sqlite_master.
                foreach (string table in Query(connection, "SELECT name FROM sqlite_master WHERE type = 'table'", 0))
                {
                    var info = new DataTableInfo { Name = table, PrimaryKey = new PrimaryKeyInfo() };
                    // The filter pk > 0 keeps only key columns. A composite key would add several
                    // columns, in table-column order.
                    foreach (string column in Query(connection, "SELECT name FROM pragma_table_info('" + table + "') WHERE pk > 0", 0))
                    {
                        info.PrimaryKey.Columns.Add(new KeyColumnInfo { ColumnName = column });
                    }
                    // Each foreign-key row is packed into one comma-joined string; for example,
                    // Product gives CategoryId,Category,CategoryId. The split below expects no
                    // name to contain a comma, and a composite foreign key would yield one row,
                    // and one ForeignKeyInfo, per column.
                    List<string> fks = Query(connection, "SELECT \"from\" || ',' || \"table\" || ',' || \"to\" FROM pragma_foreign_key_list('" + table + "')", 0);
                    foreach (string fk in fks)
                    {
                        string[] parts = fk.Split(',');
                        // The master name is qualified the same way as the registry key, for
                        // example DW.Category, so the two can be matched.
                        var foreignKey = new ForeignKeyInfo { MasterTableName = Namespace + "." + parts[1] };
                        foreignKey.Columns.Add(new KeyColumnInfo { ColumnName = parts[0], RefColumnName = parts[2] });
                        info.ForeignKeys.Add(foreignKey);
                    }
                    // Registering the same name again replaces the earlier entry.
                    BIDatatableInfoContainer.Instance.AddDataTable(Namespace + "." + table, info);
                }
            }
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads one column of every row as text. A NULL column value arrives as DBNull, whose
        /// ToString gives an empty string.
        /// </summary>
        private static List<string> Query(SqliteConnection connection, string sql, int column)
        {
            var values = new List<string>();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) values.Add(reader.GetValue(column).ToString());
                }
            }
            return values;
        }

        /// <summary>
        /// extData is read as key,value pairs. For example, AttributeType,Years,OrderBy,Key sets
        /// two entries. An odd trailing item is ignored because the loop needs i + 1 in range, and
        /// a repeated key keeps its last value.
        /// </summary>
        public static LevelInfo Level(string name, string alias, string table, string key, string value, params string[] extData)
        {
            var level = new LevelInfo { Name = name, Alias = alias, DwTable = table, DwKey = key, DwValue = value };
            for (int i = 0; i + 1 < extData.Length; i += 2) level.ExtData[extData[i]] = extData[i + 1];
            return level;
        }

        /// <summary>
        /// Each level is wrapped in a new LevelRefInfo, enabled by default, in the order given.
        /// </summary>
        public static HieInfo Hierarchy(string name, string alias, params ILevelInfo[] levels)
        {
            var hie = new HieInfo { Name = name, Alias = alias };
            foreach (ILevelInfo level in levels) hie.LevelRefs.Add(new LevelRefInfo { LevelInfo = level });
            return hie;
        }

        /// <summary>
        /// Levels keep the order given, and MinLevel takes the last one, so the finest level must
        /// be passed last.
        /// </summary>
        public static DimInfo Dim(string name, string alias, DimType type, params LevelInfo[] levels)
        {
            var dim = new DimInfo { Name = name, Alias = alias, Namespace = Namespace, DimType = type };
            foreach (LevelInfo level in levels) dim.LevelInfos.Add(level);
            return dim;
        }

        /// <summary>
        /// The date dimension: Year > Month > Day, the day the table's key.
        /// </summary>
        public static DimInfo DateDim()
        {
            LevelInfo year = Level("LvYear", "Year", "DimDate", "Year", "Year", "AttributeType", "Years", "OrderBy", "Key");
            LevelInfo month = Level("LvMonth", "Month", "DimDate", "Month", "Month", "AttributeType", "Months", "OrderBy", "Key");
            // Day is the only level marked IsTableKey. Its key, DateKey, is the column that Sales
            // references. Year and Month key on their own columns of the same table.
            LevelInfo day = Level("LvDay", "Day", "DimDate", "DateKey", "Day", "AttributeType", "Date", "OrderBy", "Key", "IsTableKey", "true");
            DimInfo dim = Dim("DateDim", "Date", DimType.Date, year, month, day);
            dim.HieInfos.Add(Hierarchy("DateHie", "Calendar", year, month, day));
            return dim;
        }

        /// <summary>
        /// The product dimension: Category > Product, each level in its own table.
        /// </summary>
        public static DimInfo ProductDim()
        {
            // Product keys on ProductId, which Sales references, and Category keys on CategoryId,
            // which Product references. This matches the foreign keys that Create registers.
            LevelInfo category = Level("LvCategory", "Category", "Category", "CategoryId", "CategoryName");
            LevelInfo product = Level("LvProduct", "Product", "Product", "ProductId", "ProductName");
            DimInfo dim = Dim("ProductDim", "Product", DimType.Entity, category, product);
            dim.HieInfos.Add(Hierarchy("ProductHie", "Categories", category, product));
            return dim;
        }

        public static GroupInfo Group(string name, string alias, string table, params IDimInfo[] dims)
        {
            var group = new GroupInfo { Name = name, Alias = alias, DwTable = table };
            foreach (IDimInfo dim in dims) group.Dims.Add(new DimRefInfo { DimInfo = dim });
            return group;
        }

        public static MeasureInfo Measure(string name, string alias, string field, AggregateFunction aggFun, string format)
        {
            return new MeasureInfo { Name = name, Alias = alias, DwField = field, AggFun = aggFun, Format = format };
        }

        /// <summary>
        /// The sales theme: one group over Sales with Quantity and Amount, by date and product.
        /// </summary>
        public static ThemeInfo Theme()
        {
            // DateDim and ProductDim build new objects on each call, so every theme built here
            // gets its own dimension objects.
            GroupInfo sales = Group("SalesGroup", "Sales", "Sales", DateDim(), ProductDim());
            // Both measures sum their column. Traced through the script's rows, Quantity is
            // 3+1+2=6 in 2023 and 5+4+2+1=12 in 2024, and Amount is 9.7 and 19.4.
            sales.Measures.Add(Measure("MsrQuantity", "Quantity", "Quantity", AggregateFunction.Sum, "#,##0"));
            sales.Measures.Add(Measure("MsrAmount", "Amount", "Amount", AggregateFunction.Sum, "#,##0.00"));
            var theme = new ThemeInfo { Name = "SalesTheme", Alias = "Sales Analysis", Namespace = Namespace };
            theme.Groups.Add(sales);
            return theme;
        }
    }
}
