/*
 * Progress of loading internet app data: not started, loading, failed or succeeded.
 */
using Elvidor.Phone;

namespace Elvidor.Local.Internal
{
    public enum InternetAppLoadingState
    {
        NotStart,
        Loading,
        LoadFailed,
        LoadSucceed
    }
}
