namespace QuavaRio
{
    /// <summary>
    /// 荧光染色信息
    /// </summary>
    public class FluorescenceInfo
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string strName;

        /// <summary>
        /// 颜色R
        /// </summary>
        public int iRed;

        /// <summary>
        /// 颜色G
        /// </summary>
        public int iGreen;

        /// <summary>
        /// 颜色B
        /// </summary>
        public int iBlue;

        /// <summary>
        /// 灰度最小值
        /// </summary>
        public int iGrayMin;

        /// <summary>
        /// 灰度最大值
        /// </summary>
        public int iGrayMax;
    }
}
