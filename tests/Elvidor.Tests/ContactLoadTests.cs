using System;
using System.Collections.Generic;
using System.Linq;
using Elvidor.Backup;
using Elvidor.Phone;
using Elvidor.Phone.Internal;
using Elvidor.Sockets;
using Xunit;

namespace Elvidor.Tests
{
    public class ContactLoadTests
    {
        private const string Serial = @"\\?\usb#vid_22d9&pid_2769&mi_01#1";

        static ContactLoadTests()
        {
            EventSocket.Initialize();
        }

        // A phone service: one request per connection, answered by one or more packets, except the 49/0 long connection.
        private static FakePhone Phone(Func<ProtocalHeader, byte[][]> answer)
        {
            return new FakePhone(stream =>
            {
                byte[] raw;
                while ((raw = FakePhone.Read(stream, 15)) != null)
                {
                    var header = new ProtocalHeader(raw);
                    FakePhone.Read(stream, (int)header.PayloadLength);
                    foreach (byte[] reply in header.ModuleId == 49 ? new[] { Reply(49, 0, 1, ps => ps.WriteString("OK")) } : answer(header))
                        stream.Write(reply, 0, reply.Length);
                    if (header.ModuleId != 49)
                        return;
                }
            });
        }

        private static byte[] Reply(byte module, byte command, int records, Action<ProtocalStream> payload = null)
        {
            using (var stream = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = module, CommandId = command, RecordCount = records }.WriteToProtocalStream(stream);
                payload?.Invoke(stream);
                stream.RewritePayloadLength();
                return stream.ReadRaw();
            }
        }

        // As AdbConnectionDeviceBase.OpenConnection: assert the service (49/0), keep that socket as the long connection.
        private static UsbConnection Connect(FakePhone phone)
        {
            var device = new AdbConnectionDevice(new ConnectionDeviceManager(null), ConnDeviceState.AdbOnline, Serial);
            string failMessage;
            EventSocket longSocket = new AdbComponent().ConnectAssert(phone.Port, out failMessage);
            Assert.NotNull(longSocket);
            return new UsbConnection(device, longSocket) { LocalPort = phone.Port, Serial = Serial, ConnType = device.ConnType, IP = "127.0.0.1" };
        }

        // A list of contact data items (ContactHelper/ContactDataItemHelper): type, count, then id, contact id, data type, label, DATA1..DATA10.
        private static void Items(ProtocalStream ps, byte type, long contactId, params string[] data1)
        {
            ps.WriteByte(type);
            ps.WriteInt(data1.Length);
            foreach (string value in data1)
            {
                ps.WriteLong(contactId * 100 + type);
                ps.WriteLong(contactId);
                ps.WriteByte(2);
                ps.WriteString(null);
                ps.WriteString(value);
                for (int i = 1; i < 10; i++)
                    ps.WriteString(null);
            }
        }

        private static void Summary(ProtocalStream ps, long id, string name, string phone, string group)
        {
            ps.WriteLong(id);
            Items(ps, 1, id, name);
            Items(ps, 3, id, phone);
            Items(ps, 9, id, group);
            ps.WriteByte(0);
            ps.WriteByte(1);
        }

        private static void Detail(ProtocalStream ps, long id, string name, string phone, string group, params string[] emails)
        {
            ps.WriteLong(id);
            ps.WriteByte(12);
            ps.WriteInt(0);
            Items(ps, 1, id, name);
            Items(ps, 2, id);
            Items(ps, 3, id, phone);
            Items(ps, 4, id, emails);
            for (byte type = 5; type <= 8; type++)
                Items(ps, type, id);
            Items(ps, 9, id, group);
            ps.WriteString("ring.ogg");
            ps.WriteByte(1);
            ps.WriteByte(1);
            ps.WriteByte(0);
            Items(ps, 10, id);
            Items(ps, 11, id);
        }

        [Fact]
        public void LoadsTheContactSummariesThenPutsTheirDetailsOntoTheSameContactsOnce()
        {
            using (var phone = Phone(h =>
            {
                if (h.ModuleId == 4 && h.CommandId == 1)
                    return new[] { Reply(4, 1, 0) };
                if (h.ModuleId == 3 && h.CommandId == 0x22)
                    return new[] { Reply(3, 0x22, 2, ps => { Summary(ps, 1, "Ann", "13800138000", "5"); Summary(ps, 2, "Bob", "10086", "5"); }) };
                // an empty go-ahead, the batches of details, an empty end
                return new[] { Reply(3, 70, 0), Reply(3, 70, 2, ps => { Detail(ps, 1, "Ann", "13800138000", "5", "ann@example.com"); Detail(ps, 2, "Bob", "10086", "5"); }), Reply(3, 70, 0) };
            }))
            {
                // MobileModel.RefershContactAsync: groups and summaries (LoadContacts), then the details onto the cached
                // contacts (LoadContactDetail). MobileModel itself can't be created under Mono (PhoneVedio holds a WPF type).
                var connection = Connect(phone);
                var contacts = new List<Contact>();
                Assert.True(connection.PimLoadContactGroupList(new List<ContactGroup>()) && connection.PimLoadContactList(contacts));
                Assert.True(connection.PimLoadContactDetailList(new List<Contact>(contacts), (count, opened) => true));

                Assert.Equal(new[] { "1 Ann 13800138000 5 ann@example.com ring.ogg True", "2 Bob 10086 5  ring.ogg True" },
                    contacts.Select(c => string.Join(" ", c.RecordId, string.Join(",", c.Names.Select(n => n.Entires[0])),
                        string.Join(",", c.Phones.Select(p => p.PhoneNumber)), string.Join(",", c.Groups.Select(g => g.GroupId)),
                        string.Join(",", c.Emails.Select(m => m.Entires[0])), c.Ring, c.DetailLoaded)));
            }
        }

        [Fact]
        public void CopyingAFileOnThePhoneReportsProgressThatAddsUpToTheFileSize()
        {
            Func<long, byte, byte[]> state = (copied, status) => Reply((byte)ModuleDef.FILE_SYSTEM, (byte)Protocal_FileSystem.REQ_FS_COPY, 1, ps =>
            {
                ps.WriteString("/sdcard/b.mp4");
                ps.WriteLong(copied);
                ps.WriteByte(status);
            });
            // status 2 = go on waiting; any other but the error codes 0, 3 and 4 = done
            using (var phone = Phone(h => new[] { state(0, 2), state(40, 2), state(70, 2), state(100, 1) }))
            {
                // as FileCopyViewModel.CopyProcessCallBack, which adds up the reported sizes (here only those of an open connection)
                long reported = 0;
                string error;
                Assert.True(Connect(phone).FsCopyFile2("/sdcard/a.mp4", "/sdcard/b.mp4", 100, false, out error,
                    (total, current, opened) => { reported += opened ? current : 0; return true; }));
                Assert.Equal(100, reported);
            }
        }
    }
}
