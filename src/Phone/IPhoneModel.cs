/*
 * Exposes a connected phone's data through one interface: storage, contacts, SMS, installed apps,
 * call records, music, videos, photos and screenshots. Most categories use the same set of
 * members. Is...Requesting, Is...Loaded and Is...LoadFailed report the load state, Take... hands
 * out the loaded data, Refersh...Async starts a reload, and a ...Requesting / ...Loaded event pair
 * marks the start and end of that reload. Contacts and photos add a separate detail-loading step
 * that can be cancelled. Screenshots are returned as raw byte arrays, not as typed objects.
 */
using System;
using System.Collections.Generic;
using Elvidor.Backup;

namespace Elvidor.Phone
{

    public interface IPhoneModel
    {
        /// <summary>
        /// SD card figures; capacity and available are unsigned 64-bit counts.
        /// </summary>
        bool IsSdcardMounted { get; }
        string SdcardMountedPath { get; }
        ulong SdcardCapacity { get; }
        ulong SdcardAvailable { get; }

        ulong MemoryCapacity { get; }
        ulong MemoryAvailable { get; }

        /// <summary>
        /// A merged storage figure, kept next to the separate SD card and memory values.
        /// </summary>
        ulong MergedStorageCapacity { get; }
        ulong MergedStorageAvailable { get; }

        /// <summary>
        /// Three separate flags describe the storage load state, so a failed load can be told apart
        /// from one that has not started.
        /// </summary>
        bool IsStorageInfoRequesting();
        bool IsStorageInfoLoaded();
        bool IsStorageInfoLoadFailed();
        /// <summary>
        /// Returns all three storage snapshots at once through out parameters, matching the
        /// ThreeStorageEventArgs carried by StorageSummaryLoaded.
        /// </summary>
        void TakeStorageInfo(out StorageInfo sdCard, out StorageInfo memory, out StorageInfo mergedStorage);
        void RefershStorageInfoAsync();
        //事件原型：void OnStorageSummaryRequesting(object sender, EventArgs e);
        event System.EventHandler StorageSummaryRequesting;
        //事件原型：void OnStorageSummaryLoaded(object sender, ThreeStorageEventArgs e);
        event System.EventHandler<ThreeStorageEventArgs> StorageSummaryLoaded;

        /// <summary>
        /// Contact summary state; the detail load below has its own completion check,
        /// IsAllContactDetailInfoLoaded.
        /// </summary>
        bool IsContactInfoRequesting();
        bool IsContactInfoLoaded();
        bool IsContactInfoLoadFailed();
        IList<Contact> TakeContacts();
        IList<ContactGroup> TakeContactGroups();
        void RefershContactAsync();

        /// <summary>
        /// Detail loading is a separate pass after the summary list; it reports progress through
        /// ContactDetailInfoLoading and can be stopped with CancelContactDetailLoading.
        /// </summary>
        void LoadContactDetailAsync();
        void CancelContactDetailLoading();
        bool IsAllContactDetailInfoLoaded();

        /// <summary>
        /// Create and update carry the Async suffix and ContactDelect does not; results arrive
        /// through ContactCreated, ContactUpdate and ContactDeleted, each with a
        /// ContactListEventArgs.
        /// </summary>
        void ContactCreateAsync(List<Contact> tempList);
        void ContactDelect(List<Contact> tempList);
        void ContactUpdateAsync(List<Contact> tempList);
        //每次更新或者加载过程中，加载的进度发生变化的时候触发这个事件
        event Action<int> ContactDetailInfoLoading;
        event System.EventHandler ContactSummaryRequesting;
        event System.EventHandler<ContactListEventArgs> ContactSummaryLoaded;
        event System.EventHandler<ContactListEventArgs> ContactDetailLoaded;
        event System.EventHandler<ContactListEventArgs> ContactDeleted;
        event System.EventHandler<ContactListEventArgs> ContactCreated;
        event System.EventHandler<ContactListEventArgs> ContactUpdate;

        /// <summary>
        /// SMS follows the same state, Take and refresh set as contacts.
        /// </summary>
        bool IsSmsInfoRequesting();
        bool IsSmsInfoLoaded();
        bool IsSmsInfoLoadFailed();
        IList<SMS> TakeShortMessages();
        void RefershMessagesAsync();

        void SmsDelete(List<SMS> tempList);

        /// <summary>
        /// simType is a raw byte; the single sent message comes back through MessageSended as a
        /// MessageEventArgs.
        /// </summary>
        void SmsSendAsync(SMS sms, byte simType);
        event System.EventHandler MessageSummaryRequesting;
        event System.EventHandler<MessageListEventArgs> MessageSummaryLoaded;
        event System.EventHandler<MessageListEventArgs> MessageDeleted;
        event System.EventHandler<MessageEventArgs> MessageSended;

        /// <summary>
        /// The four Take methods give the full list and the user, system and updatable subsets.
        /// </summary>
        bool IsApplicationInfoRequesting();
        bool IsApplicationInfoLoaded();
        bool IsApplicationInfoLoadFailed();
        IList<InstalledApplication> TakeInstalledApplications();
        IList<InstalledApplication> TakeInstalledUserApplications();
        IList<InstalledApplication> TakeInstalledSystemApplications();
        IList<InstalledApplication> TakeInstalledUpdatableApplications();
        void RefershInstalledAppsAsync();
        //事件原型：void OnAppSummaryRequesting(object sender, EventArgs e);
        event System.EventHandler AppSummaryRequesting;
        //事件原型：void OnAppSummaryLoaded(object sender, AppListEventArgs e);
        event System.EventHandler<AppListEventArgs> AppSummaryLoaded;
        //事件原型：void OnUpateSummaryLoaded(object sender, EventArgs e);
        event System.EventHandler UpdateSummaryLoaded;


        /// <summary>
        /// Call records have state checks, Take and events, but no refresh method in this
        /// interface.
        /// </summary>
        bool IsCallRecordInfoRequesting();
        bool IsCallRecordInfoLoaded();
        bool IsCallRecordInfoLoadFailed();
        IList<CallRecord> TakeCallRecords();
        event System.EventHandler CallRecordSummaryRequesting;
        event System.EventHandler<CallRecordListEventArgs> CallRecordSummaryLoaded;

        bool IsMusicInfoRequesting();
        bool IsMusicInfoLoaded();
        bool IsMusicInfoLoadFailed();
        IList<PhoneMusic> TakeMusics();
        void RefershMusicsAsync();

        /// <summary>
        /// Delete and import each have a single-item and a list overload, while update takes only a
        /// list of paths on the phone.
        /// </summary>
        void DeleteMusicAsync(PhoneMusic music);
        void DeleteMusicAsync(IList<PhoneMusic> musics);
        void ImportMusicAsync(string pathOnMobile);
        void ImportMusicAsync(IList<string> pathes);
        void UpdateMusicAsync(IList<string> pathes);

        event System.EventHandler MusicSummaryRequesting;
        event System.EventHandler<MusicListEventArgs> MusicSummaryLoaded;
        event System.EventHandler<MusicEventArgs> MusicDeleted;
        event System.EventHandler<MusicEventArgs> MusicCreated;

        /// <summary>
        /// WeChat and Meipai videos have their own loaded checks and events, separate from the
        /// general video state.
        /// </summary>
        bool IsWechatVedioInfoLoaded();
        bool IsMeipaiVedioInfoLoaded();
        bool IsVedioInfoRequesting();
        bool IsVedioInfoLoaded();
        bool IsVedioInfoLoadFailed();
        IList<PhoneVedio> TakeVedios();
        void RefershVediosAsync();

        /// <summary>
        /// videoType selects which video source the delete applies to; the parameters keep the name
        /// music.
        /// </summary>
        void DeleteVedioAsync(PhoneVedio music, VideoType videoType);
        void DeleteVedioAsync(IList<PhoneVedio> musics, VideoType videoType);
        void ImportVedioAsync(string pathOnMobile);
        void ImportVedioAsync(IList<string> pathes);
        void UpdateVedioAsync(IList<string> pathes);

        event EventHandler<VedioListEventArgs> WechatVedioSummaryLoaded;
        event EventHandler<VedioListEventArgs> MeipaiVedioSummaryLoaded;
        event System.EventHandler VedioSummaryRequesting;
        event System.EventHandler<VedioListEventArgs> VedioSummaryLoaded;
        event System.EventHandler<VedioEventArgs> VedioDeleted;
        event System.EventHandler<VedioEventArgs> VedioCreated;

        bool IsPhotoInfoRequesting();
        bool IsPhotoInfoLoaded();
        bool IsPhotoInfoLoadFailed();
        IList<Photo> TakePhotos();
        void RefershPhotosAsync();

        /// <summary>
        /// Photo details load in a separate cancellable pass; PhotoDetailLoaded fires per photo and
        /// AllPhotoDetailLoaded when the pass ends.
        /// </summary>
        void LoadPhotoDetailAsync();
        void CancelPhotoDetailLoading();

        /// <summary>
        /// Returns success directly as a bool and also raises PhoneFileDeleted.
        /// </summary>
        bool DeleteSinglePhoneFile(BasePhoneFile PhoneFile);
        void ImportPhotoAsync(string pathOnMobile);
        void ImportPhotoAsync(IList<string> pathes);
        void UpdatePhotoAsync(IList<string> pathes);

        event System.EventHandler PhotoSummaryRequesting;
        event System.EventHandler<PhotoListEventArgs> PhotoSummaryLoaded;
        event System.EventHandler<PhotoEventArgs> PhotoDeleted;
        event System.EventHandler<PhotoEventArgs> PhotoCreated;

        event System.EventHandler<PhotoEventArgs> PhotoDetailLoaded;
        event System.EventHandler AllPhotoDetailLoaded;
        event System.EventHandler<PhoneFileEventArgs> PhoneFileDeleted;

        /// <summary>
        /// Full screenshot and thumbnail as byte arrays; ScreenDataLoaded carries plain EventArgs,
        /// so the data has to be read back through these getters.
        /// </summary>
        byte[] GetCurScreenData();
        byte[] GetCurScreenThumbData();

        void RefershScreenShotAsync();
        event EventHandler ScreenDataRequesting;
        event EventHandler ScreenDataLoaded;

        /// <summary>
        /// Takes a batch of BasePhoneFile entries at once.
        /// </summary>
        void ImportFileToDatabase(List<BasePhoneFile> listNewFiles);
    }

}
