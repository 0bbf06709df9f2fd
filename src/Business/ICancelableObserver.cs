/*
 * Contract for an observer that can be told to cancel its subscriptions.
 */
namespace Elvidor.Business
{
    public interface ICancelableObserver
    {
        void CancelSubscribes();
    }
}
