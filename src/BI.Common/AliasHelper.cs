/*
 * Returns the alias when it has text, otherwise the name. For example, a null alias with name
 * SalesTheme gives SalesTheme.
 */
namespace VALRELIO.BI.Common
{
    public static class AliasHelper
    {
        /// <summary>
        /// 别名为空时取名称
        /// </summary>
        public static string GetDefaultAlias(string alias, string name)
        {
            return string.IsNullOrEmpty(alias) ? name : alias;
        }
    }
}
