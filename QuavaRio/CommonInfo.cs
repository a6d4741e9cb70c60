namespace QuavaRio
{
    /// <summary>
    /// 通用信息
    /// </summary>
    public class CommonInfo
    {
        /// <summary>
        /// Id
        /// </summary>
        public string strCommonInfoId = "00";

        /// <summary>
        /// 名称
        /// </summary>
        public string strCommonName = "Unkown";

        /// <summary>
        /// 值类型
        /// </summary>
        public string strDataType = "text";

        /// <summary>
        /// 值
        /// </summary>
        public string strDataValue = "";
    }
}
