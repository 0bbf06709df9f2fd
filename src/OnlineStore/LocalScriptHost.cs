/*
 * A COM-visible object. Its statistics method passes all five arguments unchanged to the
 * statistics module, Reload does nothing, and the SMS detail control given to the constructor is
 * only stored.
 */
using System;
using System.Runtime.InteropServices;

namespace Elvidor.OnlineStore
{
    [ComVisibleAttribute(true)]
    public class LocalScriptHost
    {
        private Elvidor.PhoneManagementCenter.Internel.SmsDetailUserControl _smsContainerWindow;

        public LocalScriptHost(Elvidor.PhoneManagementCenter.Internel.SmsDetailUserControl smsContainerWindow)
        {
            _smsContainerWindow = smsContainerWindow;
        }

        public void OnStatisInWeb(int eventId, int count, int duration, string eventTag, string extraTag)
        {
            Elvidor.Statis.ModuleInterface.Action(eventId, count, duration, eventTag, extraTag);
        }

        public void Reload()
        {
        }
    }
}
