/*
 * Loads details for a list of installed apps one at a time on a background thread and reports each
 * result through AppDetailLoaded. SetWorkItems fills a shared queue, PriorityLevelUp moves an app
 * ahead, and StartAsync drains the queue, taking level 1 items first, until it is empty, after
 * which the thread ends. An app is filled from a local icon record when one with a logo exists,
 * otherwise queried over the open phone connection. InstalledAppDetailEventArgs records which
 * source was used and why a phone load failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Built only through the three factories, so the flags come in exactly three combinations:
    /// database, phone succeeded, or phone failed with a reason.
    /// </summary>
    public class InstalledAppDetailEventArgs : EventArgs
    {
        private InstalledAppDetailEventArgs() {}

        public static InstalledAppDetailEventArgs BuildUseDataInDatabase(InstalledApplication app)
        {
            // The database case also sets a reason, so LoadFromPhoneFailReason is non-null
            // whenever IsLoadFromPhoneSucceed is false.
            return new InstalledAppDetailEventArgs() {App = app, IsUseDataInDatabase = true, IsLoadFromPhoneSucceed = false, LoadFromPhoneFailReason = "UseDataInDatabase"};
        }
        public static InstalledAppDetailEventArgs BuildUseDataFromPhoneSucceed(InstalledApplication app)
        {
            return new InstalledAppDetailEventArgs(){App = app, IsUseDataInDatabase = false, IsLoadFromPhoneSucceed = true, LoadFromPhoneFailReason = null};
        }
        public static InstalledAppDetailEventArgs BuildUseDataFromPhoneFailed(InstalledApplication app, string faileReason)
        {
            return new InstalledAppDetailEventArgs(){App = app, IsUseDataInDatabase = false, IsLoadFromPhoneSucceed = false, LoadFromPhoneFailReason = faileReason};
        }

        public InstalledApplication App { get; private set; }
        public bool IsUseDataInDatabase { get; private set; }
        public bool IsLoadFromPhoneSucceed { get; private set; }
        public string LoadFromPhoneFailReason { get; private set; }
    }

    internal class InstalledAppsDetailLoader
    {
        public event EventHandler<InstalledAppDetailEventArgs> AppDetailLoaded;

        /// <summary>
        /// Replaces the whole queue with level 0 items in list order; the item the worker already
        /// holds is unaffected, and items added after the worker has exited wait for another
        /// StartAsync.
        /// </summary>
        public void SetWorkItems(List<InstalledApplication> apps)
        {
            lock (_workItems)
            {
                _workItems.Clear();
                foreach (InstalledApplication app in apps)
                {
                    _workItems.Add(new WorkItem() { App = app, PriorityLevel = 0 });
                }
            }
        }

        public void PriorityLevelUp(InstalledApplication app)
        {
            // The item being processed is checked without the lock; raising it changes no ordering
            // since it is already taken, but makes HasPriorityTasks(1) true while it runs.
            if (_currentWorkItem != null)
            {
                if (_currentWorkItem.App == app)
                {
                    _currentWorkItem.PriorityLevel = 1;
                    return;
                }
            }

            lock (_workItems)
            {
                WorkItem item = _workItems.Find(t => t.App == app);
                // An app not in the queue, compared with ==, is ignored.
                if (item != null)
                {
                    item.PriorityLevel = 1;
                }
            }
        }

        /// <summary>
        /// True when the current item or any queued item has exactly this level; after
        /// PriorityLevelUp on a queued app, HasPriorityTasks(1) stays true until the worker moves
        /// past that app.
        /// </summary>
        public bool HasPriorityTasks(int level)
        {
            if (_currentWorkItem != null && _currentWorkItem.PriorityLevel == level)
            {
                return true;
            }

            lock (_workItems)
            {
                WorkItem item = _workItems.Find(t => t.PriorityLevel == level);
                if (item != null)
                {
                    return true;
                }
            }

            return false;
        }

        public void StartAsync()
        {
            // Each call starts a new thread over the same queue; it exits as soon as it finds no
            // item, so starting with an empty queue ends at once.
            _thread = new Thread(() =>
            {
                try
                {
                    WorkItem workItem = null;
                    while (true)
                    {
                        lock (_workItems)
                        {
                            // List.Find returns the earliest match, so within a level items run in
                            // list order, and each is removed under the lock so only the worker
                            // holds it.
                            workItem = _workItems.Find(t => t.PriorityLevel == 1);
                            if (workItem != null)
                            {
                                _workItems.Remove(workItem);
                            }
                            else
                            {
                                workItem = _workItems.Find(t => t.PriorityLevel == 0);
                                if (workItem != null)
                                {
                                    _workItems.Remove(workItem);
                                }
                            }
                        }

                        // Set outside the lock; a null here also clears it once the queue is
                        // empty.
                        _currentWorkItem = workItem;
                        if (workItem == null)
                        {
                            break;
                        }

                        Local.Internal.LocalModel2 localModel = Local.LocalModuleInterface.LocalModel as Local.Internal.LocalModel2;
                        Local.Internal.AppIconRecord appIconRecord = null;
                        // When the local model is not a LocalModel2 the icon lookup is skipped and
                        // the phone path is used.
                        if(localModel != null)
                        {
                             appIconRecord = localModel.FindAppIconRecord(workItem.App.PackageName);
                        }
                        if (appIconRecord != null && appIconRecord.LogoIcon != null)
                        {
                            workItem.App.Icon = appIconRecord.LogoIcon;
                            InstalledAppDetailEventArgs args1 = InstalledAppDetailEventArgs.BuildUseDataInDatabase(workItem.App);
                            OnAppDetailLoaded(args1);
                        }
                        else
                        {
                            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
                            if (connection == null)
                            {
                                InstalledAppDetailEventArgs args2 = InstalledAppDetailEventArgs.BuildUseDataFromPhoneFailed(workItem.App, "NoConnection");
                                OnAppDetailLoaded(args2);
                            }
                            else if (connection.PmQueryInstalledPackageDetail(workItem.App))
                            {
                                InstalledAppDetailEventArgs args3 = InstalledAppDetailEventArgs.BuildUseDataFromPhoneSucceed(workItem.App);
                                OnAppDetailLoaded(args3);
                            }
                            else
                            {
                                InstalledAppDetailEventArgs args4 = InstalledAppDetailEventArgs.BuildUseDataFromPhoneFailed(workItem.App, "QueryInstalledPackageDetail Failed");
                                OnAppDetailLoaded(args4);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the loop with the remaining items still queued; it is
                    // rethrown on this thread only when RethrowInGui returns false.
                    if (!DispatchedException.RethrowInGui(ex))
                    {
                        throw;
                    }
                }
            });
            // A background thread does not keep the process alive at exit.
            _thread.IsBackground = true;
            _thread.Name = "AppsDetailLoaderThread";
            _thread.Start();
        }

        protected void OnAppDetailLoaded(InstalledAppDetailEventArgs args)
        {
            // Handlers run on the worker thread, not on the UI thread.
            EventHandler<InstalledAppDetailEventArgs> callback = AppDetailLoaded;
            if (callback != null)
            {
                callback(this, args);
            }
        }

        private List<WorkItem> _workItems = new List<WorkItem>();
        private volatile WorkItem _currentWorkItem;
        private Thread _thread;

        private class WorkItem
        {
            public InstalledApplication App;

            public int PriorityLevel;
        }
    }
}
