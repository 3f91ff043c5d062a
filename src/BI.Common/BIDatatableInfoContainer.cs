/*
 * Keeps warehouse table metadata in one process-wide dictionary, reached through Instance and
 * keyed by namespace-qualified table name with case-sensitive matching. Adding under an existing
 * key replaces the entry.
 */
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model.Table;

namespace VALRELIO.BI.Common
{
    /// <summary>
    /// 数据仓库表元数据，以“命名空间.表名”为键
    /// </summary>
    public class BIDatatableInfoContainer
    {
        public static readonly BIDatatableInfoContainer Instance = new BIDatatableInfoContainer();

        private readonly Dictionary<string, IDataTableInfo> tables = new Dictionary<string, IDataTableInfo>();

        public void AddDataTable(string fullName, IDataTableInfo table)
        {
            tables[fullName] = table;
        }

        public IDataTableInfo GetDataTable(string fullName)
        {
            // An unregistered name throws KeyNotFoundException instead of returning null.
            return tables[fullName];
        }
    }
}
