namespace BLELib
{
    /// <summary>
    /// 蓝牙状态报告
    /// </summary>
    public class BLEDevice
    {
        /// <summary>
        /// 1 连接流程，3 读取，4 写入
        /// </summary>
        public int OperationCode { get; set; }
        public string DeviceName { get; set; }
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
        /// <summary>
        /// 通知数据的十六进制文本
        /// </summary>
        public string Data { get; set; }
    }
}
