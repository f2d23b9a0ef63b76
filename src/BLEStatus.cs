namespace BLELib
{
    /// <summary>
    /// BLEStatusEvent与BLEMessageEvent的回调，publisher为报告的来源
    /// </summary>
    public delegate void BLEStatus(string publisher, BLEDevice device);
}
