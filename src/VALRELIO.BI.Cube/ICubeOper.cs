namespace VALRELIO.BI.Cube
{
    using VALRELIO.Runtime.Metadata.Model.BI;

    /// <summary>
    /// 多维模型元数据操作
    /// </summary>
    public interface ICubeOper
    {
        /// <summary>
        /// 删除多维库
        /// </summary>
        void DeleteDataBase();

        /// <summary>
        /// 创建多维模型
        /// </summary>
        /// <param name="themeInfo"></param>
        void Create(IThemeInfo themeInfo);

        /// <summary>
        /// 删除多维模型
        /// </summary>
        /// <param name="themeInfo"></param>
        void Delete(IThemeInfo themeInfo);

        /// <summary>
        /// 修改多维模型
        /// </summary>
        /// <param name="themeInfo"></param>
        void Update(IThemeInfo themeInfo);

        /// <summary>
        /// 通过多维模型的逻辑对数据数据进行处理
        /// </summary>
        /// <param name="themeInfo"></param>
        void ProcessByData(IThemeInfo themeInfo);
    }
}
