/*
 * Looks up available OTA updates for a phone and tracks patch transfer jobs. QueryOTAApi first
 * posts an XML request to one query endpoint. When that yields nothing, it falls back to a JSON
 * request to another, and either reply becomes an OtaModel with a patch list and a description
 * taken from a web page. ScheduleOtaJob hands a job to the upload scheduler when its local file
 * exists and to the download scheduler otherwise. A job enters the shared _otaJobs list only when
 * a scheduler raises JobScheduled, leaves it on completion or deletion, and each change is
 * re-raised as one of the module's own events. OtaModuleInterface holds one static instance, which
 * Initialize must create before Setup wires its events, and disposes it on application exit.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows;
using Yzf.Http;
using log4net;
using Elvidor.Business;
using Elvidor.JobCenter.Internal;
using Elvidor.WebService;
using System.Xml;

namespace Elvidor.SystemUpdate
{
    /// <summary>
    /// Query settings from BetaV1, BetaV2, Mode and Account are copied into every request body,
    /// while job state lives in _otaJobs and its two schedulers.
    /// </summary>
    public class OtaModule : ManagerModelBase, IOtaModule
    {
        /// <summary>
        /// All four settings start as empty strings, so a query sent before they are assigned
        /// carries empty beta, mode and user values.
        /// </summary>
        private string _betaV1 = "";
        private string _account = "";
        private string _betaV2 = "";
        private string _mode = "";

        /// <summary>
        /// Only creates the list and the schedulers; no scheduler event is subscribed until
        /// SetupEventHandler runs, so jobs cannot reach _otaJobs before then.
        /// </summary>
        public OtaModule()
        {

            _logger = LogManager.GetLogger("PhoneManagementCenter");
            _otaJobs = new List<OtaJob>();
            _downloadScheduler = new OtaDownloadScheduler();
            _uploadScheduler = new PatchUploadScheduler();
        }

        ~OtaModule()
        {
            DisposeInternal(false);
        }

        #region Properties

        /// <summary>
        /// 2代的Beta设置 （1:不进入Beta；2：进入Beta）
        /// </summary>
        public string BetaV2
        {
            get { return _betaV2; }
            set
            {
                if (value != _betaV2)
                {
                    _betaV2 = value;
                }
            }
        }

        /// <summary>
        /// 1代的Beta设置  (1:进入Beta；3：不进入Beta)
        /// </summary>
        public string BetaV1
        {
            get { return _betaV1; }
            set
            {
                if (value != _betaV1)
                {
                    _betaV1 = value;
                }
            }
        }

        public string Account
        {
            get { return _account; }
            set
            {
                if (value != _account)
                {
                    _account = value;
                }
            }
        }
        /// <summary>
        /// 连接终端类型 1个人用户pc，3：PAD终端类型
        /// </summary>
        public string Mode
        {
            get { return _mode; }
            set
            {
                if (value != _mode)
                {
                    _mode = value;
                }
            }
        }

        #endregion

        #region Public method IOtaModule

        /// <summary>
        /// Returns the V1 result whenever it is non-null, even with an empty patch list. V2 is
        /// tried only when V1 returns null, which happens on an empty HTTP reply or any exception
        /// while parsing. The brand and otaApi arguments are used by V1 only. Returns null when
        /// both queries fail.
        /// </summary>
        public OtaModel QueryOTAApi(string imei, string verOTA, string brand, string model, int otaApi)
        {
            OtaModel otaModel = this.QueryOTAApiV1(imei, verOTA, brand, model, otaApi);

            if (otaModel == null)
            {
                otaModel = this.QueryOTAApiV2(imei, verOTA, model);
            }
            return otaModel;
        }

        /// <summary>
        /// Copies under the lock so the caller can enumerate the result while scheduler callbacks
        /// add or remove jobs from the live list.
        /// </summary>
        public List<IOtaJob> GetOtaJobSnapshot()
        {
            List<IOtaJob> otaJobList = new List<IOtaJob>();

            lock (_otaJobs)
            {
                otaJobList.AddRange(_otaJobs);
            }

            return otaJobList;
        }

        /// <summary>
        /// Returns the first job whose PatchName matches, or null; a job appended to a scheduler
        /// but not yet reported through JobScheduled is not in the list and is not found.
        /// </summary>
        public IOtaJob FindOtaJobByPatchName(string patchName)
        {
            lock (_otaJobs)
            {
                return _otaJobs.Find(j => j.PatchName == patchName);
            }
        }

        /// <summary>
        /// Needs either an existing local file or a valid URL, plus a non-empty patch name;
        /// otherwise it logs a warning and schedules nothing. A patch name already in _otaJobs is
        /// ignored without a log, so the name acts as the job key.
        /// </summary>
        public void ScheduleOtaJob(string localFile, string fileUrl, string patchName, long fileSize)
        {

            bool isLocalExists = JobUtil.CheckFileExists(localFile);
            bool isUrlValid = JobUtil.CheckUrl(fileUrl);

            if (!isLocalExists && !isUrlValid)
            {
                _logger.Warn("fileUrl is not vaild url string, or localFile is not found.");
                return;
            }

            if (string.IsNullOrEmpty(patchName))
            {
                _logger.Warn("patchName cannot be null or empty string.");
                return;
            }

            lock (_otaJobs)
            {
                // Only jobs already added by a JobScheduled handler are seen by this duplicate
                // check.
                bool jobExists = _otaJobs.Exists(job => job.PatchName == patchName);

                if (jobExists)
                {
                    return;
                }

                OtaJob otaJob = OtaJob.BuildJob(fileUrl, localFile, patchName, fileSize);

                // 本地文件优先
                if (isLocalExists)
                {
                    // ScheduleNew makes the receiving scheduler's JobScheduled handler add the job
                    // to _otaJobs and raise OtaJobScheduled; both branches mark the job the same
                    // way and differ only in the scheduler.
                    otaJob.ScheduleFrom = ScheduleFromType.ScheduleNew;
                    _uploadScheduler.AppendJob(otaJob);

                }
                else
                {
                    otaJob.ScheduleFrom = ScheduleFromType.ScheduleNew;
                    _downloadScheduler.AppendJob(otaJob);

                }

            }
        }

        /// <summary>
        /// Suspends both schedulers while walking the jobs and resumes both afterwards. Because of
        /// the short-circuit ||, the upload scheduler is asked to pause a job only when the
        /// download scheduler did not, so each job counts at most once. Returns how many jobs were
        /// paused.
        /// </summary>
        public int PauseJobs()
        {
            int pausedCounter = 0;

            _downloadScheduler.Suspend(false);
            _uploadScheduler.Suspend(false);

            _otaJobs.ForEach(j =>
                {
                    if (_downloadScheduler.PauseJob(j) || _uploadScheduler.PauseJob(j))
                    {
                        ++pausedCounter;
                    }
                });

            _downloadScheduler.Resume();
            _uploadScheduler.Resume();

            return pausedCounter;
        }

        /// <summary>
        /// Only jobs in DownloadPaused or UploadPaused are re-appended, each to its own scheduler,
        /// marked ScheduleResume so the JobScheduled handlers raise OtaJobResumed instead of adding
        /// the job to the list a second time. Only jobs the scheduler accepts are counted.
        /// </summary>
        public int ResumeJobs()
        {
            int resumedCounter = 0;

            _downloadScheduler.Suspend(false);
            _uploadScheduler.Suspend(false);

            _otaJobs.ForEach(j =>
                {
                    if (j.RunningState == OtaJobRunningState.DownloadPaused)
                    {
                        j.ScheduleFrom = ScheduleFromType.ScheduleResume;

                        if (_downloadScheduler.AppendJob(j))
                        {
                            ++resumedCounter;
                        }
                    }
                    else if (j.RunningState == OtaJobRunningState.UploadPaused)
                    {
                        j.ScheduleFrom = ScheduleFromType.ScheduleResume;

                        if (_uploadScheduler.AppendJob(j))
                        {
                            ++resumedCounter;
                        }
                    }
                });

            _downloadScheduler.Resume();
            _uploadScheduler.Resume();

            return resumedCounter;
        }

        /// <summary>
        /// A job that either scheduler aborts is counted and not removed here. Only a job neither
        /// scheduler holds is removed directly and reported through OtaJobRemoved. Returns the
        /// total of both cases.
        /// </summary>
        public int DeleteJobs()
        {
            int deletedCounter = 0;

            _downloadScheduler.Suspend(false);
            _uploadScheduler.Suspend(false);

            // Iterates over a copy because List.ForEach on _otaJobs itself would fail once Remove
            // changes the list during the loop.
            new List<OtaJob>(_otaJobs).ForEach(j =>
            {

                if (_downloadScheduler.AbortJob(j))
                {
                    ++deletedCounter;
                    return;
                }

                if (_uploadScheduler.AbortJob(j))
                {
                    ++deletedCounter;
                    return;
                }

                lock (_otaJobs)
                {
                    if (_otaJobs.Remove(j))
                    {
                        ++deletedCounter;
                        OnOtaJobRemoved(j);
                    }
                }
            });

            _downloadScheduler.Resume();
            _uploadScheduler.Resume();

            return deletedCounter;
        }
        #endregion

        #region Public events IOtaModule
        /// <summary>
        /// Scheduled, Resumed and Retryed come from the schedulers' JobScheduled according to
        /// ScheduleFrom. Paused comes from JobPaused. Completed, DownloadSucceed and Removed come
        /// from JobCompleted, and Removed also from DeleteJobs.
        /// </summary>
        public event OtaJobEventHandler OtaJobScheduled;
        public event OtaJobEventHandler OtaJobRetryed;

        public event OtaJobEventHandler OtaJobPaused;
        public event OtaJobEventHandler OtaJobResumed;
        public event OtaJobEventHandler OtaJobRemoved;

        public event OtaJobEventHandler OtaJobCompleted;
        public event OtaJobEventHandler OtaJobDownloadSucceed;


        #region OnOtaJob
        /// <summary>
        /// Each raiser copies the delegate to a local first, so a handler removed on another thread
        /// between the null check and the call cannot leave a null invocation.
        /// </summary>
        private void OnOtaJobScheduled(IOtaJob job)
        {
            OtaJobEventHandler eventHandler = OtaJobScheduled;

            if (eventHandler != null)
            {
                eventHandler(job);
            }
        }

        private void OnOtaJobRetryed(IOtaJob job)
        {
            OtaJobEventHandler eventHandler = OtaJobRetryed;

            if (eventHandler != null)
            {
                eventHandler(job);
            }
        }

        private void OnOtaJobPaused(IOtaJob job)
        {
            OtaJobEventHandler eventHandler = OtaJobPaused;

            if (eventHandler != null)
            {
                eventHandler(job);
            }
        }

        private void OnOtaJobResumed(IOtaJob job)
        {
            OtaJobEventHandler eventHandler = OtaJobResumed;

            if (eventHandler != null)
            {
                eventHandler(job);
            }
        }

        private void OnOtaJobRemoved(IOtaJob job)
        {
            OtaJobEventHandler eventHandler = OtaJobRemoved;

            if (eventHandler != null)
            {
                eventHandler(job);
            }
        }

        private void OnOtaJobCompleted(IOtaJob job)
        {
            OtaJobEventHandler eventHandler = OtaJobCompleted;

            if (eventHandler != null)
            {
                eventHandler(job);
            }
        }

        private void OnOtaJobDownloadSucceed(IOtaJob job)
        {
            OtaJobEventHandler eventHandler = OtaJobDownloadSucceed;

            if (eventHandler != null)
            {
                eventHandler(job);
            }
        }
        #endregion

        #endregion

        #region Protected method

        /// <summary>
        /// Until this runs, scheduled jobs never enter _otaJobs and none of the module's events
        /// fire; the main window events it also attaches are handled by empty methods.
        /// </summary>
        public override void SetupEventHandler()
        {
            _downloadScheduler.JobScheduled += new OtaJobEventHandler(DownloadScheduler_JobScheduled);

            _downloadScheduler.JobPaused += new OtaJobEventHandler(DownloadScheduler_JobPaused);

            _downloadScheduler.JobCompleted += new OtaJobEventHandler(DownloadScheduler_JobCompleted);

            _uploadScheduler.JobScheduled += new OtaJobEventHandler(UploadScheduler_JobScheduled);

            _uploadScheduler.JobPaused += new OtaJobEventHandler(UploadScheduler_JobPaused);

            _uploadScheduler.JobCompleted += new OtaJobEventHandler(UploadScheduler_JobCompleted);

            Program.Instance.MainWindowLoaded += new EventHandler(this.OnMainWindowLoaded);
            Program.Instance.MainWindowClosed += new EventHandler(this.OnMainWindowClosed);
        }

        // 解除事件订阅:  应与SetupEventHandler配对出现(SetupEventHandler-->UnsetupEventHandler)
        protected override void UnsetupEventHandler()
        {
            // Removing a newly created delegate detaches the one added in SetupEventHandler
            // because delegate equality compares target and method, not instance.
            _downloadScheduler.JobScheduled -= new OtaJobEventHandler(DownloadScheduler_JobScheduled);

            _downloadScheduler.JobPaused -= new OtaJobEventHandler(DownloadScheduler_JobPaused);

            _downloadScheduler.JobCompleted -= new OtaJobEventHandler(DownloadScheduler_JobCompleted);

            _uploadScheduler.JobScheduled -= new OtaJobEventHandler(UploadScheduler_JobScheduled);

            _uploadScheduler.JobPaused -= new OtaJobEventHandler(UploadScheduler_JobPaused);

            _uploadScheduler.JobCompleted -= new OtaJobEventHandler(UploadScheduler_JobCompleted);

            Program.Instance.MainWindowLoaded -= new EventHandler(this.OnMainWindowLoaded);
            Program.Instance.MainWindowClosed -= new EventHandler(this.OnMainWindowClosed);
        }

        /// <summary>
        /// Job methods must not run after this, since PauseJobs, ResumeJobs, DeleteJobs and
        /// ScheduleOtaJob use both schedulers directly.
        /// </summary>
        protected override void FinalizeRelease()
        {
            _downloadScheduler = null;
            _uploadScheduler = null;
        }

        #endregion

        #region Private methods

        #region Subscribed event of Download Scheduler

        /// <summary>
        /// Only ScheduleNew adds the job to _otaJobs and raises OtaJobScheduled, both while holding
        /// the lock, which is reentrant, so a subscriber calling GetOtaJobSnapshot on this thread
        /// does not block. Resumed and retried jobs are already in the list and only raise their
        /// own event; any other ScheduleFrom raises nothing.
        /// </summary>
        private void DownloadScheduler_JobScheduled(IOtaJob job)
        {
            OtaJob otaJob = job as OtaJob;

            if (otaJob.ScheduleFrom == ScheduleFromType.ScheduleNew)
            {
                lock (_otaJobs)
                {
                    _otaJobs.Add(otaJob);
                    OnOtaJobScheduled(otaJob);
                }
            }
            else
            {
                if (otaJob.ScheduleFrom == ScheduleFromType.ScheduleResume)
                {
                    OnOtaJobResumed(otaJob);
                }
                else if (otaJob.ScheduleFrom == ScheduleFromType.ScheduleRetry)
                {
                    OnOtaJobRetryed(otaJob);
                }
            }
        }

        private void DownloadScheduler_JobPaused(IOtaJob job)
        {
            OtaJob otaJob = job as OtaJob;

            OnOtaJobPaused(otaJob);
        }

        /// <summary>
        /// The outcome depends on LastError. Success raises DownloadSucceed, removes the job and
        /// raises Removed, without Completed. A user abort removes it and raises Completed, then
        /// Removed. Any other error raises only Completed and keeps the job listed, so it still
        /// shows in snapshots and blocks a new job with the same patch name.
        /// </summary>
        private void DownloadScheduler_JobCompleted(IOtaJob job)
        {
            OtaJob otaJob = job as OtaJob;

            if (otaJob.LastError == OtaJobError.NONE)
            {
                OnOtaJobDownloadSucceed(otaJob);
                lock (_otaJobs)
                {
                    _otaJobs.Remove(otaJob);
                }
                OnOtaJobRemoved(otaJob);
            }
            else if (otaJob.LastError == OtaJobError.UserAborted)
            {
                lock (_otaJobs)
                {
                    _otaJobs.Remove(otaJob);
                }
                OnOtaJobCompleted(otaJob);
                OnOtaJobRemoved(otaJob);
            }
            else
            {
                OnOtaJobCompleted(otaJob);
            }
        }

        #endregion

        #region Subscribed event of Upload Scheduler

        /// <summary>
        /// Same dispatch as the download handler, except that all three branches, not only
        /// ScheduleNew, run under the list lock.
        /// </summary>
        private void UploadScheduler_JobScheduled(IOtaJob job)
        {
            OtaJob otaJob = job as OtaJob;

            lock (_otaJobs)
            {
                if (otaJob.ScheduleFrom == ScheduleFromType.ScheduleNew)
                {
                    _otaJobs.Add(otaJob);
                    OnOtaJobScheduled(otaJob);
                }
                else if (otaJob.ScheduleFrom == ScheduleFromType.ScheduleResume)
                {
                    OnOtaJobResumed(otaJob);
                }
                else if (otaJob.ScheduleFrom == ScheduleFromType.ScheduleRetry)
                {
                    OnOtaJobRetryed(otaJob);
                }
            }
        }

        private void UploadScheduler_JobPaused(IOtaJob job)
        {
            OtaJob otaJob = job as OtaJob;

            OnOtaJobPaused(otaJob);
        }

        /// <summary>
        /// Unlike download completion, every upload completion raises Completed, then removes the
        /// job and raises Removed, whatever LastError holds.
        /// </summary>
        private void UploadScheduler_JobCompleted(IOtaJob job)
        {
            OtaJob otaJob = job as OtaJob;

            OnOtaJobCompleted(job);

            lock (_otaJobs)
            {
                _otaJobs.Remove(otaJob);
            }

            OnOtaJobRemoved(otaJob);
        }

        #endregion


        /// <summary>
        /// Both main window handlers are empty, so attaching them changes no query or job state.
        /// </summary>
        private void OnMainWindowLoaded(object sender, EventArgs e)
        {
        }

        private void OnMainWindowClosed(object sender, EventArgs e)
        {
        }

        #endregion

        /// <summary>
        /// get later version information
        /// </summary>
        private OtaModel QueryOTAApiV2(string imei, string verOTA, string  model)
        {
            // Each $NAME placeholder is replaced in turn; _mode and _betaV2 come from Mode and
            // BetaV2, while language, version and type are fixed in the template.
            string otaPostData = "{\"version\":\"1\",\"mobile\":\"$MODEL\",\"ota_version\":\"$OTAVERSION\",\"imei\":\"$IMEI\",\"mode\":\"$MODE\",\"language\":\"zh-cn\",\"beta\":\"$BETA\",\"type\":\"0\"}";
            string postData = otaPostData.Replace("$IMEI", imei);
            postData = postData.Replace("$MODEL", model);
            postData = postData.Replace("$OTAVERSION", verOTA);
            postData = postData.Replace("$MODE", _mode);
            postData = postData.Replace("$BETA", _betaV2);

                string url = WebServiceApi.OtaJsonQueryUrl;
                // ASCII encoding turns any non-ASCII character in the substituted values into '?'.
                byte[] requestEncoding = ASCIIEncoding.ASCII.GetBytes(postData);
                var input = new MemoryStream();
                IHttpService httpService = Configurator.GetManager().CreateWebService("WebServiceStrategy");

                string macAddress = null;
                string osBit = null;
                string strUA = null;
                SystemInfoHelper.GetMacAddress(out macAddress);
                SystemInfoHelper.GetOSVersionName(out osBit);
                // Built from the MAC address, OS version name and the app's display version, in
                // the form UA/PC/{mac}/{os}/MISAVAN{version}.
                strUA = String.Format("UA/PC/{0}/{1}/MISAVAN{2}", macAddress, osBit, ((App)System.Windows.Application.Current).AppVersionDisplay);

                httpService.SetHeader("UserAgent", strUA);

                byte[] agentResponseString = httpService.Invoke(url, requestEncoding);
                // A missing or empty reply is written to trace and returns null, which QueryOTAApi
                // passes straight to its caller.
                if (agentResponseString == null || agentResponseString.Length == 0)
                {
                    Trace.WriteLine("ERROR: " + httpService.GetLastErrorMessage());
                    return null;
                }

                try
                {
                    // A parse failure, a non-numeric patch_size or a patch name without a dot all
                    // end in the catch and return null.
                    OtaResult otaResult = OtaResult.ParseFromMemory(agentResponseString);
                    if (otaResult != null)
                    {
                        OtaModel otaModel = new OtaModel();
                        otaModel.NewVersion = otaResult.new_version;
                        otaModel.Size = otaResult.patch_size;

                        string newDescription = otaResult.description;

                        // The description field is fetched as a URL; if the page cannot be read,
                        // GetHtmlTagV2 receives an empty string.
                        string strHtmlContent = GetHtmlContent(newDescription, Encoding.UTF8);

                        otaModel.Description = GetHtmlTagV2(strHtmlContent, "textarea");

                        PatchModel patchModel = new PatchModel();
                        patchModel.Name = otaResult.patch_name;
                        patchModel.Url = otaResult.down_url;
                        patchModel.Md5 = otaResult.patch_md5;
                        patchModel.Size = long.Parse(otaResult.patch_size);
                        // Drops the text from the last dot on, so "a.b.zip" becomes "a.b".
                        patchModel.Name = patchModel.Name.Remove(patchModel.Name.LastIndexOf('.'));
                        otaModel.Patchs = new List<PatchModel>();
                        otaModel.Patchs.Add(patchModel);

                        return otaModel;

                    }
                    else
                    {
                        return null;
                    }
                }
                catch(Exception e)
                {
                    _logger.Error("======QueryOTAInfo parse response data failed : " + e.Message);
                    return null;
                }

        }

        private OtaModel QueryOTAApiV1(string imei, string verOTA, string brand, string model, int otaApi)
        {

                //request xml
                StringBuilder content = new StringBuilder();
                // otaApi 7 or higher sends request version 4, and 6 or lower sends version 3.
                if (otaApi >= 7)
                {
                    content.Append("<request version=\"4\">");
                }
                else
                {
                    content.Append("<request version=\"3\">");
                }

                content.Append("<identity>");
                // The IMEI travels as Base64 of its ASCII bytes; "123", for example, becomes
                // "MTIz".
                content.Append(Convert.ToBase64String(Encoding.ASCII.GetBytes(imei)));
                content.Append("</identity>");
                content.Append("<mobileVersion>");
                content.Append(verOTA);
                content.Append("</mobileVersion>");
                content.Append("<mobile>");
                content.Append(brand);
                content.Append(" ");
                content.Append(model);
                content.Append("</mobile>");
                content.Append("<mode>");
                content.Append(_mode);
                content.Append("</mode>");
                content.Append("<language>");
                content.Append("zh-cn");
                content.Append("</language>");
                content.Append("<reqType>");
                content.Append(_betaV1);
                content.Append("</reqType>");
                content.Append("<user>");
                content.Append(_account);
                content.Append("</user>");
                content.Append("</request>");


            string url = WebServiceApi.OtaXmlQueryUrl;
            byte[] requestEncoding = ASCIIEncoding.ASCII.GetBytes(content.ToString());
            var input = new MemoryStream();
            IHttpService httpService = Configurator.GetManager().CreateWebService("WebServiceStrategy");

            byte[] agentResponseString = httpService.Invoke(url, requestEncoding);
            if (agentResponseString == null || agentResponseString.Length == 0)
            {
                Trace.WriteLine("ERROR: " + httpService.GetLastErrorMessage());
                return null;
            }
            try
            {
                // The reply is decoded as UTF-8, and with XmlResolver set to null, DTD and
                // external entity references are not fetched while loading.
                var utf8Str = Encoding.UTF8.GetString(agentResponseString, 0, agentResponseString.Length);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(utf8Str);
                OtaModel otaModel = new OtaModel();
                // SelectSingleNode returns null for a missing child, so a reply without
                // new_version, package_size or description throws, and the catch returns null,
                // letting QueryOTAApi try V2.
                otaModel.NewVersion = doc.DocumentElement.SelectSingleNode("new_version").InnerText;
                otaModel.Size = doc.DocumentElement.SelectSingleNode("package_size").InnerText;
                var oldDescription = doc.DocumentElement.SelectSingleNode("description").InnerText;
                // A description containing "http" is treated as a page address whose textarea
                // holds JSON; any other text is used as the description itself.
                if (oldDescription.Contains("http"))
                {

                    var strHtmlContent = GetHtmlContent(oldDescription, Encoding.UTF8);

                    otaModel.Description = GetHtmlTagV1(strHtmlContent, "textarea");
                }
                else
                {
                    otaModel.Description = oldDescription;
                }
                _logger.InfoFormat("QueryOTAApiV1 size is {0}, desc is {1}, otaModel.Description is {2}",
                    otaModel.Size, oldDescription, otaModel.Description);

                //获取patch列表
                XmlNodeList patchNodeList = doc.DocumentElement.SelectNodes("//patch");
                // The "//patch" query matches patch elements at any depth. Zero matches leave an
                // empty but non-null Patchs list, and that result is still returned without
                // falling back to V2.
                otaModel.Patchs = new List<PatchModel>();
                foreach (var node in patchNodeList)
                {
                    XmlElement xe = node as XmlElement;
                    PatchModel m = new PatchModel();
                    m.Name = xe.GetAttribute("patch_name");
                    m.Url = xe.GetAttribute("down_url");
                    m.Md5 = xe.GetAttribute("patch_md5");
                    // One patch with a bad patch_size or a dotless name discards the whole result,
                    // not just that patch.
                    m.Size = long.Parse(xe.GetAttribute("patch_size"));
                    m.Name = m.Name.Remove(m.Name.LastIndexOf('.'));
                    otaModel.Patchs.Add(m);
                }
                return otaModel;
            }
            catch (Exception ex)
            {
                _logger.Error("======QueryOTAInfo parse response data failed : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 获取htmlcontent
        /// </summary>
        private String GetHtmlContent(String url, Encoding encoding)
        {
            // Fetches the page with a 3 second timeout and redirects turned off, so a 3xx reply
            // fails the status check below and gives String.Empty. Any exception is swallowed and
            // also yields String.Empty.
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            StreamReader reader = null;

            try
            {
                request = WebRequest.Create(url) as HttpWebRequest;
                request.Timeout = 3000;
                request.AllowAutoRedirect = false;

                response = request.GetResponse() as HttpWebResponse;

                // Accepts only status 200 with a Content-Length under 1,048,576 bytes; an unknown
                // length is reported as -1 and so passes. A gzip Content-Encoding is decompressed
                // before reading with the given encoding.
                if (response.StatusCode == HttpStatusCode.OK && response.ContentLength < 1024 * 1024 * 1)
                {
                    if (response.ContentEncoding != null && response.ContentEncoding.Equals("gzip", StringComparison.InvariantCultureIgnoreCase))
                    {
                        reader = new StreamReader(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress), encoding);
                    }
                    else
                    {
                        reader = new StreamReader(response.GetResponseStream(), encoding);
                    }

                    return reader.ReadToEnd();
                }
            }
            catch
            {
            }
            finally
            {
                // The finally runs on every path, including after the return inside the try, so
                // the response is closed even when text is returned.
                if (response != null)
                {
                    response.Close(); response = null;
                }

                if (reader != null)
                {
                    reader.Close();
                }

                if (request != null)
                {
                    request = null;
                }
            }

            return String.Empty;
        }
        /// <summary>
        /// 通过htmlcontent，获取升级描述
        /// </summary>
        private String GetHtmlTagV1(String htmlContent, String tag)
        {
            // Takes the text between the first opening tag of the given name that has id="json"
            // and the next matching closing tag, ignoring case and spanning lines; "<textarea
            // id="json">{...}</textarea>" yields "{...}". With no match, Value is an empty string.
            string pattern = string.Format(@"(?is)(?<=<{0}.*?id=""json""[^>]*>).*?(?=</{1}>)", tag, tag);
            var m = Regex.Match(htmlContent, pattern);
            var txt = m.Value;
            Regex delHtml = new Regex("<p>([^<]*?)</p>");
            // Strips any remaining tags, then collapses the literal escape text \r\n\r\n (verbatim
            // strings, not real line breaks) to \r\n and removes &nbsp; before the JSON parse.
            var result = Regex.Replace(txt, "<[^>]*>", "").Replace(@"\r\n\r\n", @"\r\n").Replace("&nbsp;", "");
            try
            {
                // Returns the content2 field, or an empty string when parsing yields null or
                // throws.
                var otaDescription = DescriptionJson.ParseFromString(result);
                if (otaDescription != null)
                {
                    return otaDescription.content2;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                _logger.Error("======GetHtmlTagV1 parse data failed : " + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// 通过htmlcontent，获取升级描述
        /// </summary>
        private String GetHtmlTagV2(String htmlContent, String tag)
        {
            // Same extraction as GetHtmlTagV1, with a different cleanup step.
            string pattern = string.Format(@"(?is)(?<=<{0}.*?id=""json""[^>]*>).*?(?=</{1}>)", tag, tag);
            var m = Regex.Match(htmlContent, pattern);
            var txt = m.Value;
            // Here the literal escape texts \n\n and \n\t each become \n, instead of the \r\n
            // collapse used by V1.
            var result = Regex.Replace(txt, "<[^>]*>", "").Replace(@"\n\n", @"\n").Replace(@"\n\t", @"\n").Replace("&nbsp;", "");
            try
            {
                var otaDescription = DescriptionJson.ParseFromString(result);
                if (otaDescription != null)
                {
                    return otaDescription.content2;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                _logger.Error("======GetHtmlTagV2 parse data failed : " + ex.Message);
                return "";
            }
        }
        private ILog _logger;

        /// <summary>
        /// Holds a job only from its first JobScheduled until removal; callers lock on the list
        /// itself.
        /// </summary>
        private List<OtaJob> _otaJobs;
        private OtaDownloadScheduler _downloadScheduler;
        private PatchUploadScheduler _uploadScheduler;
    }

    public class OtaModuleInterface
    {
        #region Static Ctor
        static OtaModuleInterface()
        {

        }
        #endregion

        /// <summary>
        /// Creates the module only on the first call; later calls keep the existing instance.
        /// </summary>
        public static void Initialize()
        {
            if (s_otaModule == null)
            {
                s_otaModule = new OtaModule();
            }
        }

        /// <summary>
        /// Must follow Initialize, as it calls s_otaModule directly; each call adds the handlers
        /// again, so a second call subscribes them twice.
        /// </summary>
        public static void Setup()
        {
            s_otaModule.SetupEventHandler();

            Program.Instance.WpfApplicationExit += new EventHandler(OnWpfApplicationExit);
        }

        public static IOtaModule OtaSubject
        {
            get { return s_otaModule; }
        }

        /// <summary>
        /// Detaches itself first so it runs once, then disposes the module and clears the field;
        /// OtaSubject returns null afterwards until Initialize runs again.
        /// </summary>
        private static void OnWpfApplicationExit(object sender, EventArgs e)
        {
            Program.Instance.WpfApplicationExit -= new EventHandler(OnWpfApplicationExit);
            if (s_otaModule != null)
            {
                s_otaModule.Dispose();
                s_otaModule = null;
            }
        }

        private static OtaModule s_otaModule = null;
    }
}
