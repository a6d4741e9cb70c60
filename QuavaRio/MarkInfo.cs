namespace QuavaRio
{
    /// <summary>
    /// 标注信息
    /// </summary>
    public class MarkInfo
    {
        /// <summary>
        /// Id
        /// </summary>
        public string strId;

        /// <summary>
        /// 名称
        /// </summary>
        public string strName;

        /// <summary>
        /// 形状
        /// </summary>
        public string strShape;

        /// <summary>
        /// 描述
        /// </summary>
        public string strDescription;

        /// <summary>
        /// 信息
        /// </summary>
        public string strInfo;
    }
}
