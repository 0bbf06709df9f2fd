namespace Elvidor.Phone
{
    public enum OperateStatus
    {
        /// <summary>
        /// None is 0, so an unset status means no operation.
        /// </summary>
        None = 0,   //无操作
        Successful = 1,//成功
        SuccessfulAndCover = 2,//覆盖成功
        Fail = 3,//失败
    }
}
