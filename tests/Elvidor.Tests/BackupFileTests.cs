using System;
using System.IO;
using System.Linq;
using Elvidor.Backup;
using Elvidor.Backup.Internal;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, removed in
    /// Dispose.
    /// </summary>
    public class BackupFileTests : IDisposable
    {
        // BackupContact/BackupSMS/BackupCallRecord and the Restore* loaders name the files as directory + "\\file".
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "elvidor-backup-" + Guid.NewGuid().ToString("N"));

        public BackupFileTests()
        {
            System.IO.Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(_folder, true);
        }

        private string BackupFolder
        {
            get { return Path.Combine(_folder, "MI 4LTE(2015-0601-100000)"); }
        }

        /// <summary>
        /// data1 goes into PhoneNumber. For group items that field carries the group's id as text.
        /// </summary>
        private static ContactDataItem Item(Contact contact, long recordId, byte dataType, string label, string data1)
        {
            return new ContactDataItem(contact) { RecordId = recordId, DataType = dataType, LabelName = label, PhoneNumber = data1 };
        }

        [Fact]
        public void BacksUpContactsWithTheirGroupsAndRestoresGroupsByName()
        {
            var family = new ContactGroup { RecordId = 3, Name = "家人" };
            // A group name with ';' and ',' must survive the file's separators.
            var friends = new ContactGroup { RecordId = 5, Name = "同事; 朋友, 同学" };
            var zhang = new Contact { RecordId = 101, Favorite = true, FaceIcon = new byte[] { 1, 2, 0, 255 } };
            var name = Item(zhang, 1, 0, null, null);
            name.NameFirstName = "三";
            // Slot 2 of Entires comes back as NameLastName.
            name.Entires[2] = "张";
            zhang.Names.Add(name);
            zhang.Phones.Add(Item(zhang, 2, 2, null, "138 0013 8000"));
            // The comma in the number must not split the field.
            zhang.Phones.Add(Item(zhang, 3, 0, "老家", "+86 10 1234,5678"));
            // The items carry the groups' RecordIds. Restore gives back the group names instead.
            zhang.Groups.Add(Item(zhang, 4, 0, null, "3"));
            zhang.Groups.Add(Item(zhang, 5, 0, null, "5"));
            // A CRLF and a backslash in the value, and an empty label that must stay "" rather
            // than null.
            zhang.Remarks.Add(Item(zhang, 6, 0, "", "第一行\r\n第二行 \\ 完"));
            var li = new Contact { RecordId = 102 };
            li.Phones.Add(Item(li, 7, 2, null, "10086"));

            // As BackupContact.ExecuteBackup writes the file ...
            var backup = new ContactCodec();
            backup.AddGroup(family);
            backup.AddGroup(friends);
            backup.AddContact(zhang);
            backup.AddContact(li);
            // The path is joined with "\\" as the backup modules join it.
            Assert.True(backup.SaveToFile(BackupFolder + "\\contact.vcf"));

            // ... and RestoreContact.ExecuteLoader reads it.
            var restore = new ContactCodec();
            Assert.True(restore.LoadFormFile(BackupFolder + "\\contact.vcf"));

            Assert.Equal(new[] { "家人", "同事; 朋友, 同学" }, Enumerable.Range(0, restore.GroupsCount).Select(i => restore.GetGroup(i).Name));
            Assert.Equal(2, restore.ContactsCount);
            Contact first = restore.GetContact(0);
            Assert.Equal(new[] { "张", "三" }, new[] { first.Names[0].NameLastName, first.Names[0].NameFirstName });
            Assert.Equal(new[] { "138 0013 8000", "+86 10 1234,5678" }, first.Phones.Select(p => p.PhoneNumber));
            Assert.Equal(new[] { null, "老家" }, first.Phones.Select(p => p.LabelName));
            Assert.Equal(new[] { "家人", "同事; 朋友, 同学" }, first.Groups.Select(g => g.GroupId)); // names, not the phone's ids
            Assert.Equal("第一行\r\n第二行 \\ 完", first.Remarks[0].Entires[0]);
            Assert.Equal("", first.Remarks[0].LabelName);
            Assert.Equal(zhang.FaceIcon, first.FaceIcon);
            Assert.True(first.Favorite);
            Assert.Equal(new[] { "10086" }, restore.GetContact(1).Phones.Select(p => p.PhoneNumber));
        }

        [Fact]
        public void BacksUpSmsAndCallLogAndReadsThemBack()
        {
            var sms = new SMS
            {
                MessageId = 7,
                Timestamp = 1433124000000,
                ReadStatus = true,
                Status = SmsStatus.SMS_RECEIVED,
                PhoneNumber = "10086",
                Content = "您的余额为 \"12,50\" 元，\r\n回复 1 查询"
            };
            // An empty content must come back as "", not as a missing field.
            var empty = new SMS { MessageId = 8, Status = SmsStatus.SMS_INIT, PhoneNumber = "13800138000", Content = "" };
            var call = new CallRecord
            {
                RecordId = 9,
                PhoneNumber = "13900139000",
                Timestamp = 1433124000000,
                Duration = 65,
                Type = CallType.CALL_MISSED,
                ContractName = null,
                NumberType = CallLabel.LABEL_CUSTOM,
                NumberLabel = "公司, 总机",
                NumberFrom = "北京"
            };

            // As BackupSMS/BackupCallRecord write and RestoreSMS/RestoreCallRecord read.
            var smsBackup = new SmsCodec();
            smsBackup.AddSms(sms);
            smsBackup.AddSms(empty);
            Assert.True(smsBackup.SaveToFile(BackupFolder + "\\msg.csv"));
            var callBackup = new CallRecordCodec();
            callBackup.AddCallRecord(call);
            Assert.True(callBackup.SaveToFile(BackupFolder + "\\CallRecord.csv"));

            var smsRestore = new SmsCodec();
            Assert.True(smsRestore.LoadFormFile(BackupFolder + "\\msg.csv"));
            var callRestore = new CallRecordCodec();
            Assert.True(callRestore.LoadFormFile(BackupFolder + "\\CallRecord.csv"));

            Assert.Equal(2, smsRestore.SmsesCount);
            SMS read = smsRestore.GetSms(0);
            Assert.Equal(new object[] { 7L, 1433124000000L, true, SmsStatus.SMS_RECEIVED, "10086", sms.Content },
                new object[] { read.MessageId, read.Timestamp, read.ReadStatus, read.Status, read.PhoneNumber, read.Content });
            Assert.Equal("", smsRestore.GetSms(1).Content);
            Assert.Equal(1, callRestore.CallRecordsCount);
            CallRecord readCall = callRestore.GetCallRecord(0);
            Assert.Equal(new object[] { 9L, "13900139000", 1433124000000L, 65, CallType.CALL_MISSED, null, CallLabel.LABEL_CUSTOM, "公司, 总机", "北京" },
                new object[] { readCall.RecordId, readCall.PhoneNumber, readCall.Timestamp, readCall.Duration, readCall.Type,
                    readCall.ContractName, readCall.NumberType, readCall.NumberLabel, readCall.NumberFrom });
        }

        [Fact]
        public void RefusesAMissingForeignOrDamagedBackupFile()
        {
            var sms = new SmsCodec();
            sms.AddSms(new SMS { MessageId = 1, PhoneNumber = "10086", Content = "短信" });
            Assert.True(sms.SaveToFile(BackupFolder + "\\msg.csv"));
            // The second card's record id is not a number, so the whole load fails even though the
            // group card before it is valid.
            File.WriteAllText(BackupFolder + "\\contact.vcf",
                "BEGIN:VCARD\r\nX-GROUP-RECORD:3;家人;0\r\nEND:VCARD\r\nBEGIN:VCARD\r\nX-CONTACT-RECORD:abc;0\r\nEND:VCARD\r\n");

            var contacts = new ContactCodec();
            Assert.False(contacts.LoadFormFile(BackupFolder + "\\missing.vcf"));
            Assert.False(contacts.LoadFormFile(BackupFolder + "\\contact.vcf"));
            // A failed load keeps nothing, not even the group read first.
            Assert.Equal(0, contacts.GroupsCount); // nothing half-loaded

            var calls = new CallRecordCodec();
            // Each codec refuses a file of another kind.
            Assert.False(calls.LoadFormFile(BackupFolder + "\\msg.csv"));
            var smses = new SmsCodec();
            Assert.False(smses.LoadFormFile(BackupFolder + "\\contact.vcf"));
            Assert.Equal(0, smses.SmsesCount);
        }
    }
}
