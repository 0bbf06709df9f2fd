/*
 * Contract for checking installed apps for available updates: status queries, the resulting list,
 * an asynchronous refresh and events for request and load.
 */
using System;
using System.Collections.Generic;

namespace Elvidor.Phone
{
    public interface IAppUpdateModel
    {
        bool IsUpdatableRequesting();

        bool IsUpdatableLoaded();

        bool IsUpdatableLoadFailed();

        IList<ws.AppReturn> TakeUpdatableApplications();

        void RefershUpdatableApplicationsAsync(IList<InstalledApplication> installedList);

        event EventHandler UpdateSummaryRequesting;
        event EventHandler UpdateSummaryLoaded;
    }
}
