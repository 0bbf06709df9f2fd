using Elvidor.Business;

namespace Elvidor.Phone
{
    /// <summary>
    /// 手机信息安全检查（备份状态）的数据模型，由PhoneModuleInterface创建和释放
    /// </summary>
    public class PhoneInfoSecurityCheckModel : ManagerModelBase
    {
    }
}
