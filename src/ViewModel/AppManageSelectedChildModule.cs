/*
 * Selected app-management tab: updatable, user or system, numbered from 0.
 */
namespace Elvidor.ViewModel
{
    public enum AppManageSelectedChildModule
    {
        UpdatableApp = 0,
        UserApp = 1,
        SystemApp = 2,
    }
}
