/*
 * Maps a running process name to the display name of the phone-assistant suite it belongs to. The
 * constructor builds one CompetingProcessItem per suite; each holds several process names and the
 * AppName to report. IsCompetingProcess asks every item whether it claims a given name and returns
 * that item's AppName. CompetingProductsCollection uses the returned name, or the empty string
 * when there is no match, as it walks the process list.
 */
using System.Collections.Generic;

namespace Elvidor.Statis
{
    internal class ThirdProcessHelper
    {
        /// <summary>
        /// The table is fixed at construction and cannot be changed afterwards. The order items are
        /// added in matters only when more than one item claims the same name, because
        /// IsCompetingProcess keeps the last match.
        /// </summary>
        public ThirdProcessHelper()
        {
            _competingProcessList = new List<CompetingProcessItem>();

            //91助手
            var aProcessItem = new CompetingProcessItem();
            // AppendItem adds a process name this suite is known by. AppName, set after its names,
            // is the label reported when any of them is seen.
            aProcessItem.AppendItem("91DeviceService");
            aProcessItem.AppendItem("91Assist");
            aProcessItem.AppendItem("91AssistProxy");
            aProcessItem.AppendItem("AndroidDaemon");
            aProcessItem.AppName = ("91助手");
            _competingProcessList.Add(aProcessItem);

            var bProcessItem = new CompetingProcessItem();
            bProcessItem.AppendItem("baidushoujizhushou");
            bProcessItem.AppendItem("baiduhelper");
            bProcessItem.AppendItem("baidupcsuiteservice");
            bProcessItem.AppName = ("百度手机助手");
            _competingProcessList.Add(bProcessItem);

            var cProcessItem = new CompetingProcessItem();
            cProcessItem.AppendItem("AliPhoneManager");
            cProcessItem.AppendItem("AliPMServices");
            cProcessItem.AppendItem("tbadb");
            cProcessItem.AppName = ("淘宝手机助手");
            _competingProcessList.Add(cProcessItem);

            var dProcessItem = new CompetingProcessItem();
            dProcessItem.AppendItem("QQPhoneManager");
            dProcessItem.AppendItem("AndroidServer");
            dProcessItem.AppendItem("tadb");
            dProcessItem.AppendItem("QQPmSrv");
            dProcessItem.AppendItem("QQPCRtp");
            dProcessItem.AppName = ("应用宝");
            _competingProcessList.Add(dProcessItem);

            var eProcessItem = new CompetingProcessItem();
            eProcessItem.AppendItem("SogouMobileTool");
            eProcessItem.AppendItem("PhoneService");
            eProcessItem.AppendItem("SogouMobileToolHelper");
            eProcessItem.AppName = ("搜狗手机助手");
            _competingProcessList.Add(eProcessItem);

            var fProcessItem = new CompetingProcessItem();
            fProcessItem.AppendItem("PPAdbServer");
            fProcessItem.AppendItem("ahelper");
            fProcessItem.AppendItem("adevicehelpersvr");
            fProcessItem.AppName = ("PP安卓助手");
            _competingProcessList.Add(fProcessItem);

            var gProcessItem = new CompetingProcessItem();
            gProcessItem.AppendItem("wandoujia2");
            gProcessItem.AppendItem("wandoujia_helper");
            gProcessItem.AppendItem("wandoujia_update");
            gProcessItem.AppName = ("豌豆荚");
            _competingProcessList.Add(gProcessItem);

            var hProcessItem = new CompetingProcessItem();
            hProcessItem.AppendItem("shoujizhushou");
            hProcessItem.AppendItem("kupdate");
            hProcessItem.AppendItem("kphonesvc");
            hProcessItem.AppName = ("金山手机助手");
            _competingProcessList.Add(hProcessItem);

            var iProcessItem = new CompetingProcessItem();
            iProcessItem.AppendItem("360MobileMgr");
            iProcessItem.AppendItem("360MobileLink");
            iProcessItem.AppendItem("360MMProxy");
            iProcessItem.AppName = ("360手机助手");
            _competingProcessList.Add(iProcessItem);
        }

        /// <summary>
        /// The loop does not stop at the first match, so the last matching item in list order wins.
        /// For example, a name claimed by both the first and fourth items returns the fourth item's
        /// AppName. Returns string.Empty when no item claims the name.
        /// </summary>
        public string IsCompetingProcess(string name)
        {
            string Ret = string.Empty;

            foreach (CompetingProcessItem item in _competingProcessList)
            {
                if (item.IsThirdProcess(name) == true)
                {
                    Ret = item.AppName;
                }
            }

            return Ret;
        }

        /// <summary>
        /// Filled once by the constructor and only read afterwards.
        /// </summary>
        private List<CompetingProcessItem> _competingProcessList;
    }
}
