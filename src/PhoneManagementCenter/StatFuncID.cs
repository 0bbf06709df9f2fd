namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// 系统升级（OTA）的操作统计编号
    /// </summary>
    internal enum StatFuncID
    {
        SendOtaRequestAndSucceed = 17001,
        StartDownloadOta = 17002,
        DownloadOta = 17003,
        DownloadOtaFailed = 17004,
        InsufficiendSdCardSpace = 17005,
        InsufficientPhoneBattery = 17006,
        StartOtaUpdate = 17007,
        SucceedUploadOta = 17008,
        FailedUploadOta = 17009,
    }
}
