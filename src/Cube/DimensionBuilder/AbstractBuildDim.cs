/*
 * Base for dimension builders: subclasses implement CreateDim, and can use CreateHie to send each
 * hierarchy to the OLAP helper right after its enabled levels' aliases, and GetAllDim to gather a
 * theme's dimensions without repeats. CreateHie sends calls in order: each hierarchy first, then
 * its levels in LevelRefs order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model.BI;
using Microsoft.AnalysisServices;
using VALRELIO.BI.Common;

namespace VALRELIO.BI.Cube
{
    abstract class AbstractBuildDim
    {
        /// <summary>
        /// 建维度
        /// </summary>
        /// <param name="dim">维度元数据</param>
        /// <param name="mddb">多维公共操作类</param>
        public abstract void CreateDim(IDimInfo dim, IOlapHelper mddb);

        /// <summary>
        ///  创建层次结构
        /// </summary>
        /// <param name="hies">层次列表</param>
        /// <param name="mddb">多维公共类</param>
        protected void CreateHie(IList<IHieInfo> hies, IOlapHelper mddb)
        {
            //创建层次
            foreach (IHieInfo hieInfo in hies)
            {
                string name = hieInfo.Name;
                string defaultAlias = AliasHelper.GetDefaultAlias(hieInfo.Alias, hieInfo.Name);
                mddb.CreateHie(defaultAlias, name);

                foreach (ILevelRefInfo levelRef in hieInfo.LevelRefs)
                {
                    // Levels not enabled are skipped, so the hierarchy gets only its enabled
                    // levels.
                    if (levelRef.EnabledInHierarchy == true)
                    {
                        // The alias variable is reused here, so its value changes from the
                        // hierarchy's alias to each level's alias.
                        defaultAlias = AliasHelper.GetDefaultAlias(levelRef.LevelInfo.Alias, levelRef.LevelInfo.Name);
                        mddb.CreateHieLevel(defaultAlias);
                    }
                }
            }
        }

        /// <summary>
        /// 获得一个主题中的所有维度
        /// </summary>
        /// <param name="theme"></param>
        /// <returns></returns>
        protected List<IDimInfo> GetAllDim(IThemeInfo theme)
        {
            List<IDimInfo> allDims = new List<IDimInfo>();
            foreach (IGroupInfo group in theme.Groups)
            {
                foreach (IDimRefInfo dimRef in group.Dims)
                {
                    // Contains uses the list's default equality, so a dimension referenced by
                    // several groups is kept once, at its first position.
                    if (!allDims.Contains(dimRef.DimInfo))
                    {
                        allDims.Add(dimRef.DimInfo);
                    }
                }
            }
            return allDims;
        }
    }
}
