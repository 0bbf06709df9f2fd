using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elvidor.Backup;
using Elvidor.Phone;
using Elvidor.PhoneManagementCenter;
using Elvidor.PhoneManagementCenter.Internel;
using Elvidor.Stubs;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// The contact and SMS pages of the phone manager against the phone stand-in: the view-models as the pages create them,
    /// or, where a view-model needs the WPF dispatcher, the MobileModel calls it makes.
    /// </summary>
    [Collection(Phones.Collection)]
    public class ContactSmsTests
    {
        private static IPhoneModel Model
        {
            get { return PhoneModuleInterface.PhoneModel; }
        }

        // A seed phone, connected, once the program's phone model has loaded its contacts and SMS by itself.
        private static PhoneStandIn Plug()
        {
            PhoneStandIn phone = Phones.Plug();
            Phones.Connect(phone);
            // Tests start only after the model has loaded both contacts and SMS itself, so its own
            // first load never runs alongside theirs.
            Assert.True(SpinWait.SpinUntil(() => Model.IsAllContactDetailInfoLoaded() && Model.IsSmsInfoLoaded(), 30000));
            return phone;
        }

        /// <summary>
        /// Waits for one raising of the event that start triggers, up to 15000 ms, and returns its
        /// arguments. The handler is passed in to be attached and detached again.
        /// </summary>
        private static T Wait<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, Action start)
        {
            return Phones.Await(add, remove, start, 1, 15000)[0];
        }

        // RefreshCommand of the contact page: the phone's contacts as its rows (ContactItem) show them.
        private static List<ContactItem> Contacts()
        {
            // The contacts are read from the phone again on every call, so the rows show edits
            // made earlier in the same test.
            ContactListEventArgs e = Wait<ContactListEventArgs>(h => Model.ContactDetailLoaded += h, h => Model.ContactDetailLoaded -= h, Model.RefershContactAsync);
            return e.Contacts.Select(c => new ContactItem(c)).ToList();
        }

        private static List<string> Rows()
        {
            // Row text for assertions is the trimmed name, a space, then the number text, e.g. "张伟
            // 13800138000". Several numbers show as "+8613912345678, 01062345678".
            return Contacts().Select(i => i.ContactName.Trim() + " " + i.PhoneNumber).ToList();
        }

        private static List<SMS> Messages()
        {
            return Wait<MessageListEventArgs>(h => Model.MessageSummaryLoaded += h, h => Model.MessageSummaryLoaded -= h, Model.RefershMessagesAsync).Messages.ToList();
        }

        /// <summary>
        /// Runs a progress-window operation and returns its ok flag and warning as a pair, e.g.
        /// (true, "") for a run with no warning. Fails if nothing completes within 15 s.
        /// </summary>
        private static Tuple<bool, string> Run(FileOperationViewModelBase operation)
        {
            Tuple<bool, string> result = null;
            var done = new ManualResetEventSlim();
            // The handler is attached before Execute, so a completion raised during Execute itself
            // is not missed.
            operation.ExecuteCompleted += (ok, warning) => { result = Tuple.Create(ok, warning); done.Set(); };
            operation.Execute();
            Assert.True(done.Wait(15000));
            return result;
        }

        [Fact]
        public void ContactsAreListedWithTheHomeAreaOfTheirFirstNumber()
        {
            using (Plug())
            {
                List<ContactItem> items = Contacts();
                // as ContactManagerViewModel.QueryPhoneNumberAttribution for the rows it added
                Assert.True(PhoneModuleInterface.GetOpenedConnection().PimQueryPhoneNumberAttribution(items));
                // The home area comes from each contact's first number only. 李娜's landline after
                // the comma does not change her row.
                Assert.Equal(new[] { "张伟 13800138000 北京", "李娜 +8613912345678, 01062345678 北京", "Wang Fang 10086 中国移动" },
                    items.Select(i => i.ContactName.Trim() + " " + i.PhoneNumber + " " + i.FristPhoneNumAttribution));
            }
        }

        [Fact]
        public void ANewContactIsCreatedOnThePhone()
        {
            using (Plug())
            {
                // ContactManagerViewModel.NewOneContact with the NewContactWindow's name and number
                var contact = new Contact();
                contact.Names.Add(new ContactDataItem(contact) { NameFirstName = "赵六" });
                contact.Phones.Add(new ContactDataItem(contact) { PhoneNumber = "13700000001" });
                ContactListEventArgs e = Wait<ContactListEventArgs>(h => Model.ContactCreated += h, h => Model.ContactCreated -= h,
                    () => Model.ContactCreateAsync(new List<Contact> { contact }));
                // A non-zero RecordId shows that the phone gave the new contact an id.
                Assert.NotEqual(0, e.Contacts.Single().RecordId);
                Assert.Contains("赵六 13700000001", Rows());
            }
        }

        [Fact]
        public void AnEditedContactIsSavedOnThePhone()
        {
            using (Plug())
            {
                // ContactManagerViewModel.EditCurSelContect on the selected row: new name, new first number
                Contact contact = Contacts().Single(i => i.ContactName == "张伟").PhoneContactEntity;
                // Names and Phones are cleared first, so the edit replaces the name and number
                // instead of adding second ones.
                contact.Names.Clear();
                contact.Names.Add(new ContactDataItem(contact) { NameFirstName = "张伟伟" });
                contact.Phones.Clear();
                contact.Phones.Add(new ContactDataItem(contact) { PhoneNumber = "13800138001" });
                Assert.NotNull(Wait<ContactListEventArgs>(h => Model.ContactUpdate += h, h => Model.ContactUpdate -= h,
                    () => Model.ContactUpdateAsync(new List<Contact> { contact })));
                // The edit keeps the row order, and the other two contacts stay as seeded.
                Assert.Equal(new[] { "张伟伟 13800138001", "李娜 +8613912345678, 01062345678", "Wang Fang 10086" }, Rows());
            }
        }

        [Fact]
        public void SelectedContactsAreDeletedFromThePhone()
        {
            using (Plug())
            {
                // ContactManagerViewModel.DeleteContactList: the progress window runs this view-model
                List<Contact> selected = Contacts().Where(i => i.ContactName != "张伟").Select(i => i.PhoneContactEntity).ToList();
                ContactListEventArgs deleted = null;
                EventHandler<ContactListEventArgs> handler = (s, e) => deleted = e;
                // Attached before the delete runs and removed in finally, so a failed assertion
                // leaves no handler on the shared model.
                Model.ContactDeleted += handler;
                try
                {
                    Assert.Equal(Tuple.Create(true, ""), Run(new ContactDeleteViewModel("联系人删除", "正在删除联系人...", selected)));
                }
                finally
                {
                    Model.ContactDeleted -= handler;
                }
                // the page removes the rows later on a task: the event hands on its own list, not the one the delete clears
                Assert.Equal(2, deleted.Contacts.Count);
                Assert.Equal(new[] { "张伟 13800138000" }, Rows());
            }
        }

        [Fact]
        public void AnSmsSentIsListedInItsConversation()
        {
            using (Plug())
            {
                // SmsManagerViewModel.OnSendMessage in the open conversation, with the SIM the phone reported
                var sms = new SMS { Status = SmsStatus.SMS_INIT, PhoneNumber = "10086", Timestamp = 1700200000000, Content = "查询余额" };
                MessageEventArgs sent = Wait<MessageEventArgs>(h => Model.MessageSended += h, h => Model.MessageSended -= h,
                    () => Model.SmsSendAsync(sms, (byte)SimSendType.sim_send));
                Assert.NotEqual(0, sent.Sms.MessageId);
                // The new message comes after the seeded reply in the same conversation.
                Assert.Equal(new[] { "您的话费余额为 35.20 元。", "查询余额" }, Messages().Where(m => m.PhoneNumber == "10086").Select(m => m.Content));
            }
        }

        [Fact]
        public void SelectedSmsAreDeletedFromThePhone()
        {
            using (Plug())
            {
                // SmsManagerViewModel.DeleteSmsList for the selected conversation 13800138000
                List<SMS> selected = Messages().Where(m => m.PhoneNumber == "13800138000").ToList();
                // Run starts inside the wait, so the MessageDeleted handler is already attached
                // when the delete raises it. The event carries both deleted messages.
                Assert.Equal(2, Wait<MessageListEventArgs>(h => Model.MessageDeleted += h, h => Model.MessageDeleted -= h,
                    () => Assert.Equal(Tuple.Create(true, ""), Run(new SmsDeleteViewModel("短信删除", "正在删除短信...", selected)))).Messages.Count);
                Assert.Equal(new[] { "10086" }, Messages().Select(m => m.PhoneNumber));
            }
        }

        [Fact]
        public void SmsPageShowsOneNumbersConversationAndSendsNoEmptyText()
        {
            using (Plug())
            {
                // PageSmsManager's view-model, created with the phone connected: takes its SIM, loads SMS and contacts
                SmsManagerViewModel viewModel = PhoneManagementCenter.ModuleInterface.GetSmsManagerViewModelUniqueInstance();
                try
                {
                    // choosing a conversation writes its messages for the SMS view (message/MessageView.htm)
                    string js = Path.Combine(Elvidor.Directory.ModuleInterface.DirectoryService.GetInstalledPath(), "message", "MessageView.js");
                    var conversation = new SmsItemViewModel(new SmsItemModel { Name = "张伟", PhoneNumber = "13800138000" });
                    // Clearing and then reselecting the conversation on each try sets the
                    // selection again until the file holds its messages.
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        viewModel.CurSelectedSmsItem = null;
                        viewModel.CurSelectedSmsItem = conversation;
                        return File.Exists(js) && File.ReadAllText(js).Contains("晚上一起吃饭？");
                    }, 15000));
                    string text = File.ReadAllText(js);
                    Assert.Contains("new Sms(22,'我',", text);
                    Assert.Contains("好的，七点见", text);
                    // Only the chosen number's messages are written. The 10086 balance reply must
                    // be absent.
                    Assert.DoesNotContain("余额", text);
                    Assert.Equal(2, conversation.SmsCount);

                    // IsCanSend follows PreparedMessage: false with no text, true once text is
                    // set, false again when the text is emptied.
                    Assert.False(viewModel.IsCanSend);
                    viewModel.PreparedMessage = "到了";
                    Assert.True(viewModel.IsCanSend);
                    viewModel.PreparedMessage = "";
                    Assert.False(viewModel.IsCanSend);
                }
                finally
                {
                    viewModel.CancelSubscribes();
                }
            }
        }

        [Fact]
        public void DeletingNoSelectedContactLeavesThePhoneAsItIs()
        {
            using (Plug())
            {
                // An empty selection still completes with (true, "") and leaves all three seeded
                // contacts.
                Assert.Equal(Tuple.Create(true, ""), Run(new ContactDeleteViewModel("联系人删除", "正在删除联系人...", new List<Contact>())));
                Assert.Equal(3, Rows().Count);
            }
        }
    }
}
