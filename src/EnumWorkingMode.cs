namespace FS2XCameras
{
    /// <summary>
    /// 工作模式
    /// </summary>
    public enum EnumWorkingMode
    {
        /// <summary>
        ///默认模式
        /// </summary>
        CAM = 0,
        /// <summary>
        ///扫描模式
        /// </summary>
        SCAN = 1,
        /// <summary>
        /// 预览模式
        /// </summary>
        PREVIEW = 2,
    }
}
