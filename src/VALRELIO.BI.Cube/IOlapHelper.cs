/*
 * Declares the operations for building, changing and processing an Analysis Services model with
 * AMO, from the server connection down to measures, partitions, roles and processing. The
 * implementation keeps one current object of each kind. Create and Link calls set that context,
 * and the Update, Delete and Process calls then act on it.
 */
using Microsoft.AnalysisServices;
using System;
using System.Collections.Generic;

namespace VALRELIO.BI.Cube
{
    /// <summary>
    /// 多维模型元数据创建或管理帮助类
    /// 以下实现依赖微软ADO ADOMD操作
    /// </summary>
    public interface IOlapHelper
    {
        /// <summary>
        /// 链接服务器
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        bool Connect(string serverName);

        void CreateComputeMeasure(string name, string expression);


        /// <summary>
        /// The implementation returns false when the name is already taken, and the existing cube
        /// is then the current one.
        /// </summary>
        bool CreateCube(string cubeName, string id, string dataSourceViewName);


        void CreateCubeLinkDim(List<string> dimNames);


        void CreateCubeLinkDim(string dimName);


        /// <summary>
        /// Returns false when a database with that name exists, and that database is then the
        /// current one.
        /// </summary>
        bool CreateDatabase(string datatbaseName, string id);


        bool CreateDataSource(string dataSourceName, string connectionString);


        bool CreateDim(string dimName, string id);


        bool CreateDim(string dimName, string id, DimensionType dimType);


        bool CreateGroup(string groupName, string id);


        void CreateGroupLinkDim(string dimName, string fkTableName, string fkColumnName);


        bool CreateHie(string hieName, string id);


        bool CreateHie(string hieName, string id, List<string> levelNames);


        void CreateHieLevel(List<string> levelNames);



        void CreateHieLevel(string levelName);


        /// <summary>
        /// The implementation returns false only when no dimension has been created or linked. An
        /// existing level name returns true with no change.
        /// </summary>
        bool CreateLevel(string levelName, string id, string table, string keyColumn, string nameColumn);


        bool CreateLevel(string levelName, string id, string table, string keyColumn, string nameColumn, AttributeUsage attributeUsage, OrderBy orderBy, AttributeType attribType, bool visible);


        bool CreateMeasure(string tableName, string fieldName, string id, string name, string description, string format, string folderName, AggregationFunction aggregateFunction);


        void CreatePartition(string partitionName, string tableName, string partitionType, string partitionPath);


        void CreatePartition(string tableName, DateTime dateTime);

        /// <summary>
        /// Reads each table's schema from the warehouse through the given OLE DB connection string.
        /// A data source must be current, because the view is bound to it.
        /// </summary>
        bool CreateView(string viewName, string id, string dwConnectionString, List<string> tableNames);

        void CreateViewRelation(string parFkTableName, string parFkColumnName, string parPkTableName, string parPkColumnName);


        void DeleteCube(string cubeName);


        void DeleteCubeLinkDim(string dimName);

        void DeleteDatabase(string datatbaseName);


        void DeleteDataSource(string dataSourceName);


        void DeleteDim(string dimName);


        void DeleteGroup(string groupName);


        void DeleteGroupLinkDim(string dimName);


        void DeleteHie(string hieName);


        void DeleteHieLevel(string levelName);


        void DeleteLevel(string levelName);


        void DeleteMeasure(string measureName);


        void DeleteView(string viewName);


        void Disconnect();


        /// <summary>
        /// When the name is missing, the Link methods return false and leave the current object as
        /// it was.
        /// </summary>
        bool LinkCube(string cubeName);


        bool LinkDatabase(string datatbaseName);


        bool LinkDataSource(string dataSourceName);


        bool LinkDim(string dimName);


        bool LinkGroup(string groupName);


        bool LinkHie(string hieName);


        bool LinkView(string viewName);


        /// <summary>
        /// The overload without parameters updates with ExpandFull.
        /// </summary>
        void UpdateCube();


        void UpdateCube(UpdateOptions updateOptions);


        void UpdateDataSource();


        void UpdateDim();


        void UpdateGroup();


        void UpdateServer();


        void UpdateView();

        void CreateAttributeRelationships(string pLevelName, string fLevelName);

        /// <summary>
        /// ProcessCubeByFull also sets up a read role for Everyone before it processes.
        /// </summary>
        void ProcessCubeByFull();
        void ProcessCubeByAdd();
        void ProcessCubeByData();
        void ProcessCubeByStructure();
        void ProcessDataByDim();
        void ProcessDataByGroup();
    }
}
