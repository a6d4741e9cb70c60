using System.Collections.Generic;

namespace QuavaRio
{
    /// <summary>
    /// ini文件片段
    /// </summary>
    public class FileSectionInfo
    {
        /// <summary>
        /// 片段名
        /// </summary>
        public string strSectionName;

        /// <summary>
        /// 片段数据
        /// </summary>
        public Dictionary<string, string> dicSectionInfo;
    }
}
