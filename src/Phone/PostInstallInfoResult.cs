namespace Elvidor.Phone
{
    public enum PostInstallInfoResult
    {
        /// <summary>
        /// 上报安装总数成功
        /// </summary>
        Post_Succceed = 0,
        /// <summary>
        /// 上报安装总数失败因为其他错误
        /// </summary>
        Post_Failed_Unknow_Error = 1,
        /// <summary>
        /// 上报安装总数失败因为连接服务器失败
        /// </summary>
        Post_Failed_EventSocket_Connect_Failed = 2,
        /// <summary>
        /// 上报安装总数失败因为发送请求路径数据到服务器失败
        /// </summary>
        Post_Failed_EventSocket_Send2_Failed = 3,
        /// <summary>
        /// 上报安装总数失败因为接收服务器返回协同头失败
        /// </summary>
        Post_Failed_EventSocket_HeaderBuffer_Receive2_Failed = 4,
        /// <summary>
        /// 上报安装总数失败因为解析HTTP协议头失败
        /// </summary>
        Post_Failed_Create_ProtocalHeader_Failed = 5,
        /// <summary>
        /// 上报安装总数失败因为接收服务器返回数据失败
        /// </summary>
        Post_Failed_EventSocket_BodyBuffer_Receive2_Failed = 6,
        /// <summary>
        /// 上报安装总数失败因为解析结果失败
        /// </summary>
        Post_Failed_Parse_Result_Failed = 7,
        /// <summary>
        /// Codes 8 and 9 are unused; the two null cases start at 10 and 11, so do not reuse 8 or 9
        /// without checking how these numbers are read.
        /// </summary>
        Post_Failed_PackageName_Null = 10,
        Post_Failed_Recever_Data_Null = 11,
    }
}
