/*
 * Implements the contact and contact-group operations of the phone connection as blocking
 * request/reply exchanges, each over a new EventSocket opened to this.IP and this.LocalPort. Each
 * method builds a ProtocalHeader with module, command and record count, and appends record fields
 * through a ProtocalStream. When a body is written, it patches the payload length before sending
 * the raw bytes with Send2. The reply is a 15-byte header that must echo the same module and
 * command, followed, where records are expected, by a payload of 1 to 4194304 bytes that is copied
 * into a new ProtocalStream and decoded into the caller's objects. Every method returns false or 0
 * when Serial is null, and disposes its socket itself on every return path, since no using block
 * guards it.
 */
using System;
using System.Collections.Generic;

using Elvidor.Sockets;
using Elvidor.Backup;
using Elvidor.Phone;
using log4net;
using System.Linq;

namespace Elvidor.Phone.Internal
{
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        /// <summary>
        /// contact management
        /// </summary>
        /// <param name="contactGroup"></param>
        public bool PimCreateContactGroup(ContactGroup contactGroup)
        {
            // A connection with no Serial counts as not ready: false is returned before the
            // argument is checked, so a null group throws only when Serial is set.
            if (this.Serial == null) return false;
            if (contactGroup == null) throw new ArgumentException("Illegal contactGroup");

            // sendlen and reclen only receive the byte counts reported through ref and are not
            // read afterwards; iRet holds each call's status, and only 0 is taken as success.
            int sendlen = 0, reclen = 0, iRet = 0;
            // Each call opens its own connection, and the socket is not wrapped in using, so every
            // return below has to call Dispose itself.
            PacketedSocket sock = new EventSocket();
            //!!!!!!!!!!!!!!!!!!!!做为危险的、可能会占据大量时间（以分为单位）的动作，必须使用2缓冲区
            // send Create to phone
            if (!sock.Connect(this.IP, this.LocalPort))
            {
                this._logger.Error("(CreateContactGroup)EventSocket Connect failed.");
                sock.Dispose();
                return false;
            }
            using (ProtocalStream stream = new ProtocalStream())
            {
                // Module 4 with command 2 is what this request sends, and the reply must echo both
                // values. RecordCount 1 announces the single group record written next.
                ProtocalHeader hdr = new ProtocalHeader()
                {
                    ModuleId = 4,
                    CommandId = 2,
                    RecordCount = 1,
                };
                hdr.WriteToProtocalStream(stream);

                // The field order is the record layout: id, a buffer slot, the name, two more
                // string slots and the default flag. The reply is decoded in the same order, so a
                // field added or moved here must change there too.
                stream.WriteLong(contactGroup.RecordId);
                stream.WriteBuffer(null);
                stream.WriteString(contactGroup.Name);
                stream.WriteString(null);
                stream.WriteString(null);
                stream.WriteBool(contactGroup.IsDefault);
                // Recomputes the payload length from the body written so far, so it has to come
                // after the last field is written.
                stream.RewritePayloadLength();

                byte[] buff = stream.ReadRaw();
                // A nonzero status from Send2 ends the call; the status value is only logged.
                iRet = sock.Send2(buff, 0, buff.Length, this.LongTimeout, ref sendlen);
                if (iRet != 0)
                {
                    this._logger.Error("(CreateContactGroup)EventSocket Send2 failed. " + iRet);
                    sock.Dispose();
                    return false;
                }
            }
            // wait for result
            byte[] headerBuff = new byte[15];
            // The reply header is read as exactly 15 bytes before anything else, and its
            // PayloadLength decides how much is read next.
            iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(CreateContactGroup)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            // Any exception from parsing the header is caught, logged and turned into false, so a
            // malformed reply never leaves this method as an exception.
            try
            {
                recvHeader = new ProtocalHeader(headerBuff);
            }
            catch (Exception ex)
            {
                this._logger.Error("(CreateContactGroup)Create ProtocalHeader failed. " + ex.Message);
                sock.Dispose();
                return false;
            }
            // CheckModule and CheckCommand return false on a mismatch, so a reply that does not
            // echo module 4 and command 2 stops the call here.
            if (!recvHeader.CheckModule(4, this._logger)) { sock.Dispose(); return false; }
            if (!recvHeader.CheckCommand(2, this._logger)) { sock.Dispose(); return false; }
            // The phone must answer with exactly one record, the stored group; any other count, 0
            // included, is a failure.
            if (recvHeader.RecordCount != 1)
            {
                this._logger.Debug("(CreateContactGroup)CreateContactGroup records error.");
                sock.Dispose();
                return false;
            }
            // A length of 0 or less is rejected, as is anything above 4 * 1024 * 1024 = 4194304
            // bytes, which bounds the buffer allocated from the length the phone reports.
            if (recvHeader.PayloadLength <= 0)
            {
                this._logger.Error("(CreateContactGroup)Load Photo with " + recvHeader.RecordCount + " record(s), but no playload data.");
                sock.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                this._logger.Error("(CreateContactGroup)Too larget payload data. " + recvHeader.PayloadLength.ToString());
                sock.Dispose();
                return false;
            }

            // Receive2 is asked for the whole PayloadLength in one call, and the buffer is decoded
            // only when it reports 0.
            byte[] buffer = new byte[recvHeader.PayloadLength];
            iRet = sock.Receive2(buffer, 0, buffer.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(CreateContactGroup)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return false;
            }

            // The socket is released once the payload is in memory; the decoding below works only
            // on the local buffer.
            sock.Dispose();

            using (ProtocalStream stream = new ProtocalStream())
            {
                // The received bytes are loaded into a fresh stream so the reads that follow can
                // decode them in the field order of the request.
                stream.WriteRaw(buffer, 0, buffer.Length);
                // The id and name from the phone overwrite the caller's object. The buffer and the
                // two string slots are read only to move past them, and the trailing default flag
                // is not read back.
                contactGroup.RecordId = stream.ReadLong();
                stream.ReadBuffer();
                contactGroup.Name = stream.ReadString();
                stream.ReadString();
                stream.ReadString();
            }

            // Success means the phone returned a positive id: a reply id of 0 gives false even
            // though Name has already been overwritten.
            return contactGroup.RecordId > 0;
        }

        /// <summary>
        /// only read primary data of contact
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        public bool PimLoadContactList(List<Contact> container)
        {
            // With no Serial the container is left untouched and false is returned.
            if (this.Serial == null) return false;

            int sendlen = 0, reclen = 0, iRet = 0;
            PacketedSocket sock = new EventSocket();

            // send load contact list command to phone
            if (!sock.Connect(this.IP, this.LocalPort))
            {
                this._logger.Error("(LoadContactList)EventSocket Connect failed.");
                sock.Dispose();
                return false;
            }
            using (ProtocalStream stream = new ProtocalStream())
            {
                // Module 3 with command 0x22 and no RecordCount; no body follows, so the header
                // alone is sent and RewritePayloadLength is not called.
                ProtocalHeader hdr = new ProtocalHeader()
                {
                    ModuleId = 3,
                    CommandId = 0x22
                };
                hdr.WriteToProtocalStream(stream);

                byte[] buff = stream.ReadRaw();
                // LongTimeout bounds this send and both receives below.
                iRet = sock.Send2(buff, 0, buff.Length, this.LongTimeout, ref sendlen);
                if (iRet != 0)
                {
                    this._logger.Error("(LoadContactList)EventSocket Send2 failed. " + iRet);
                    sock.Dispose();
                    return false;
                }
            }
            // wait for result
            byte[] headerBuff = new byte[15];
            iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(LoadContactList)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(headerBuff);
            }
            catch (Exception ex)
            {
                this._logger.Error("(LoadContactList)Create ProtocalHeader failed. " + ex.Message);
                sock.Dispose();
                return false;
            }
            // The reply must echo module 3 and command 0x22, or the call fails.
            if (!recvHeader.CheckModule(3, this._logger)) { sock.Dispose(); return false; }
            if (!recvHeader.CheckCommand(0x22, this._logger)) { sock.Dispose(); return false; }
            // An empty list is a success: true is returned with the container unchanged and no
            // payload is read.
            if (recvHeader.RecordCount == 0)
            {
                this._logger.Debug("(LoadContactList)Load Contact without data.");
                sock.Dispose();
                return true;
            }
            // The same bounds as the other calls apply: more than 0 and at most 4194304 bytes.
            if (recvHeader.PayloadLength <= 0)
            {
                this._logger.Error("(LoadContactList)Load Contact with " + recvHeader.RecordCount + " record(s), but no playload data.");
                sock.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                this._logger.Error("(LoadContactList)Too larget payload data. " + recvHeader.PayloadLength.ToString());
                sock.Dispose();
                return false;
            }

            byte[] buffer = new byte[recvHeader.PayloadLength];
            iRet = sock.Receive2(buffer, 0, buffer.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(LoadContactList)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return false;
            }

            // The socket is closed before decoding, so a decode failure below needs no Dispose.
            sock.Dispose();

            using (ProtocalStream stream = new ProtocalStream())
            {
                stream.WriteRaw(buffer, 0, buffer.Length);
                // RecordCount decides how many records are decoded with ReadSimpleFrom, each into
                // a new Contact appended to the container. The container is not cleared, so
                // results are added to what the caller already holds.
                for (int i = 0; i < recvHeader.RecordCount; i++)
                {
                    Contact n = new Contact();
                    // A record that fails to decode ends the call with false, but contacts decoded
                    // before it stay in the container: with RecordCount 5 and the third record
                    // failing, two are added.
                    if (!ContactHelper.ReadSimpleFrom(n, stream))
                        return false;
                    container.Add(n);
                }
            }

            return true;
        }

        /// <summary>
        /// Fetches complete records for all contacts over one connection and merges them into the
        /// container's contacts that share a RecordId. The phone sends an acknowledgement header
        /// first, then batches, each a header plus RecordCount complete records, until a header
        /// with RecordCount 0 or a record with RecordId 0 ends the stream. progress, when given, is
        /// called after each finished batch; a false answer ends the call with true and nothing
        /// merged.
        /// </summary>
        public bool PimLoadContactDetailList(List<Contact> container,
            MobileModel.LoadContactListCallback progress)
        {
            if (this.Serial == null) return false;

            int sendlen = 0, reclen = 0, iRet = 0;
            PacketedSocket sock = new EventSocket();

            // send load contact detail list command to phone
            if (!sock.Connect(this.IP, this.LocalPort))
            {
                this._logger.Error("(LoadContactList)EventSocket Connect failed.");
                sock.Dispose();
                return false;
            }
            using (ProtocalStream stream = new ProtocalStream())
            {
                // Module 3, command 70, RecordCount 1 and no body, so the header is sent without
                // RewritePayloadLength.
                ProtocalHeader hdr = new ProtocalHeader()
                {
                    ModuleId = 3,
                    CommandId = 70,
                    RecordCount = 1,
                };
                hdr.WriteToProtocalStream(stream);
                byte[] buff = stream.ReadRaw();
                iRet = sock.Send2(buff, 0, buff.Length, this.LongTimeout, ref sendlen);
                if (iRet != 0)
                {
                    this._logger.Error("(LoadContactList)EventSocket Send2 failed. " + iRet);
                    sock.Dispose();
                    return false;
                }
            }
            // wait for result
            {
                // This first reply is an acknowledgement: only its header is read, and it must
                // echo module 3 and command 70.
                byte[] headerBuff = new byte[15];
                iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
                if (iRet != 0)
                {
                    this._logger.Error("(LoadContactList)EventSocket Receive2 failed. " + iRet);
                    sock.Dispose();
                    return false;
                }
                ProtocalHeader recvHeader = null;
                try
                {
                    recvHeader = new ProtocalHeader(headerBuff);
                }
                catch (Exception ex)
                {
                    this._logger.Error("(LoadContactList)Create ProtocalHeader failed. " + ex.Message);
                    sock.Dispose();
                    return false;
                }
                if (!recvHeader.CheckModule(3, this._logger)) { sock.Dispose(); return false; }
                if (!recvHeader.CheckCommand(70, this._logger)) { sock.Dispose(); return false; }
                // Only an acknowledgement with RecordCount 0 lets the transfer go on; any other
                // count ends the call here with true and nothing merged.
                if (recvHeader.RecordCount != 0)
                {
                    this._logger.Debug("(LoadContactList)Load Contact without data.");
                    sock.Dispose();
                    return true;
                }
            }
            // Collects complete records from every batch; nothing reaches the container until the
            // stream has ended.
            List<Contact> sameBatch = new List<Contact>();
            // Set either by an end header or by a terminating record, and tested after the inner
            // loop, so both ways of ending leave the outer loop.
            bool bAbort = false;
            while (!bAbort)
            {
                Statis.PerformanceCounter.Set3();
                byte[] headerBuff = new byte[15];
                // Each batch starts with its own 15-byte header, checked against module 3 and
                // command 70 like the acknowledgement.
                iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
                if (iRet != 0)
                {
                    this._logger.Error("(LoadContactList)EventSocket Receive2 failed. " + iRet);
                    sock.Dispose();
                    return false;
                }
                ProtocalHeader recvHeader = null;
                try
                {
                    recvHeader = new ProtocalHeader(headerBuff);
                }
                catch (Exception ex)
                {
                    this._logger.Error("(LoadContactList)Create ProtocalHeader failed." + ex.Message);
                    sock.Dispose();
                    return false;
                }
                if (!recvHeader.CheckModule(3, this._logger)) { sock.Dispose(); return false; }
                if (!recvHeader.CheckCommand(70, this._logger)) { sock.Dispose(); return false; }
                // A batch header with RecordCount 0 is the normal end of the stream and leads on
                // to the merge.
                if (recvHeader.RecordCount == 0)
                {
                    bAbort = true;
                    break;
                }
                // The payload of each batch must again be 1 to 4194304 bytes. A failure in any
                // batch returns false and discards all records collected so far.
                if (recvHeader.PayloadLength <= 0)
                {
                    this._logger.Error("(LoadContactList)Load Contact with " + recvHeader.RecordCount + " record(s), but no playload data.");
                    sock.Dispose();
                    return false;
                }
                if (recvHeader.PayloadLength > 4 * 1024 * 1024)
                {
                    this._logger.Error("(LoadContactList)Too larget payload data. " + recvHeader.PayloadLength.ToString());
                    sock.Dispose();
                    return false;
                }

                // The socket stays open, because further batches arrive on it.
                byte[] buffer = new byte[recvHeader.PayloadLength];
                iRet = sock.Receive2(buffer, 0, buffer.Length, this.LongTimeout, ref reclen);
                if (iRet != 0)
                {
                    this._logger.Error("(LoadContactList)EventSocket Receive2 failed. " + iRet);
                    sock.Dispose();
                    return false;
                }

                using (ProtocalStream stream = new ProtocalStream())
                {
                    stream.WriteRaw(buffer, 0, buffer.Length);
                    // Each record is decoded with ReadCompleteFrom, and one decode failure aborts
                    // the whole transfer with false.
                    for (int i = 0; i < recvHeader.RecordCount; i++)
                    {
                        Contact n = new Contact();
                        if (!ContactHelper.ReadCompleteFrom(n, stream))
                        {
                            sock.Dispose();
                            return false;
                        }
                        // A record with RecordId 0 marks the end: it is not kept, the records
                        // before it in this batch are, and any records after it in the same
                        // payload are not decoded.
                        if (n.RecordId != 0)
                            sameBatch.Add(n);
                        else
                        {
                            // receive a complete 0-length contact element tell me to end here.
                            bAbort = true;
                            break;
                        }
                    }
                    // notify when a complete one has received.
                    if (bAbort) break;
                    // The count passed is the running total over all batches, not the size of this
                    // batch: batches of 40 and 35 records report 40, then 75. A false answer
                    // closes the socket and returns true without merging what was received.
                    if (progress != null && !progress(sameBatch.Count(), true))
                    {
                        sock.Dispose();
                        this._logger.Info("connecttion losted.");
                        return true;
                    }
                }
            }

            // fill detail to container
            sameBatch.ForEach((detailItem) =>
            {
                // Every received record is compared with every contact in the container, so the
                // work grows with the product of both sizes. Received records with no match are
                // dropped, and contacts with no match keep their DetailLoaded value.
                container.ForEach(summaryItem =>
                {
                    if (detailItem.RecordId == summaryItem.RecordId)
                    {
                        summaryItem.FaceIconId = detailItem.FaceIconId;
                        summaryItem.FaceIcon = detailItem.FaceIcon;
                        // Names, Phones and Groups are cleared and replaced. Nicknames, Emails,
                        // InstantMessags, Addresses, Organizations, WebPages, Remarks and
                        // Birthdays are appended to what the summary already holds, so a second
                        // merge into the same contacts adds those entries again.
                        summaryItem.Names.Clear();
                        summaryItem.Names.AddRange(detailItem.Names);
                        summaryItem.Nicknames.AddRange(detailItem.Nicknames);
                        summaryItem.Phones.Clear();
                        summaryItem.Phones.AddRange(detailItem.Phones);
                        summaryItem.Emails.AddRange(detailItem.Emails);
                        summaryItem.InstantMessags.AddRange(detailItem.InstantMessags);
                        summaryItem.Addresses.AddRange(detailItem.Addresses);
                        summaryItem.Organizations.AddRange(detailItem.Organizations);
                        summaryItem.WebPages.AddRange(detailItem.WebPages);
                        summaryItem.Groups.Clear();
                        summaryItem.Groups.AddRange(detailItem.Groups);

                        // Single-value fields are overwritten, and DetailLoaded marks the summary
                        // as carrying the complete record.
                        summaryItem.Ring = detailItem.Ring;
                        summaryItem.Favorite = detailItem.Favorite;
                        summaryItem.Storage = detailItem.Storage;
                        summaryItem.VoiceMail = detailItem.VoiceMail;
                        summaryItem.Remarks.AddRange(detailItem.Remarks);
                        summaryItem.Birthdays.AddRange(detailItem.Birthdays);
                        summaryItem.DetailLoaded = true;
                    }
                });
            });
            // On this path the socket is closed only after the merge; the early returns above
            // close it themselves.
            sock.Dispose();

            return true;
        }

        /// <summary>
        /// Loads the complete record of one contact, chosen by its RecordId, and writes it into the
        /// same object.
        /// </summary>
        public bool PimLoadContactDetail(Contact contact)
        {
            if (this.Serial == null) return false;

            int sendlen = 0, reclen = 0, iRet = 0;
            PacketedSocket sock = new EventSocket();

            // send load contact detail command to phone
            if (!sock.Connect(this.IP, this.LocalPort))
            {
                this._logger.Error("(LoadContactDetail)EventSocket Connect failed.");
                sock.Dispose();
                return false;
            }
            using (ProtocalStream stream = new ProtocalStream())
            {
                ProtocalHeader hdr = new ProtocalHeader()
                {
                    ModuleId = 3,
                    CommandId = 0x23,
                    RecordCount = 1,
                };
                hdr.WriteToProtocalStream(stream);

                // The record id is the only body field, and the reply must carry exactly one
                // complete record.
                stream.WriteLong(contact.RecordId);

                stream.RewritePayloadLength();
                byte[] buff = stream.ReadRaw();
                // The send and the payload read use DefaultTimeout, while the reply header waits
                // with LongTimeout, so the phone gets the longer wait only before it starts
                // answering.
                iRet = sock.Send2(buff, 0, buff.Length, this.DefaultTimeout, ref sendlen);
                if (iRet != 0)
                {
                    this._logger.Error("(LoadContactDetail)EventSocket Send2 failed. " + iRet);
                    sock.Dispose();
                    return false;
                }
            }
            // wait for result
            byte[] headerBuff = new byte[15];
            iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(LoadContactDetail)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(headerBuff);
            }
            catch (Exception ex)
            {
                this._logger.Error("(LoadContactDetail)Create ProtocalHeader failed. " + ex.Message);
                sock.Dispose();
                return false;
            }
            // The reply must echo module 3 and command 0x23.
            if (!recvHeader.CheckModule(3, this._logger)) { sock.Dispose(); return false; }
            if (!recvHeader.CheckCommand(0x23, this._logger)) { sock.Dispose(); return false; }
            // Any record count other than 1, including 0, ends the call with false.
            if (recvHeader.RecordCount != 1)
            {
                this._logger.Debug("(LoadContactDetail)LoadContactDetail without data. record count:" + recvHeader.RecordCount);
                sock.Dispose();
                return false;
            }
            // The payload must be 1 to 4194304 bytes before a buffer is allocated for it.
            if (recvHeader.PayloadLength <= 0)
            {
                this._logger.Error("(LoadContactDetail)LoadContactDetail with " + recvHeader.RecordCount + " record(s), but no playload data.");
                sock.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                this._logger.Error("(LoadContactDetail)Too larget payload data. " + recvHeader.PayloadLength.ToString());
                sock.Dispose();
                return false;
            }

            byte[] buffer = new byte[recvHeader.PayloadLength];
            iRet = sock.Receive2(buffer, 0, buffer.Length, this.DefaultTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(LoadContactDetail)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return false;
            }

            // The socket is closed before decoding, since the whole payload is already in the
            // buffer.
            sock.Dispose();

            using (ProtocalStream stream = new ProtocalStream())
            {
                stream.WriteRaw(buffer, 0, buffer.Length);
                // The decode writes straight into the caller's contact, and its success flag
                // becomes the result.
                return ContactHelper.ReadCompleteFrom(contact, stream);
            }
        }

        /// <summary>
        /// transaction used, set records on phone
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns>items created</returns>
        public int PimCreateMultiContact(List<Contact> itemsToCreate)
        {
            // Serial is checked before the argument, so with no Serial even a null or empty list
            // returns 0 instead of throwing.
            if (this.Serial == null) return 0;
            // created counts the records the phone confirmed and is also what every failure path
            // returns, which is 0 at those points.
            int created = 0;
            if (itemsToCreate == null || itemsToCreate.Count == 0) throw new ArgumentException("Illegal itemsToCreate argument");

            int sendlen = 0, reclen = 0, iRet = 0;
            PacketedSocket sock = new EventSocket();

            // send Create to phone
            if (!sock.Connect(this.IP, this.LocalPort))
            {
                this._logger.Error("(CreateMultiContact)EventSocket Connect failed.");
                sock.Dispose();
                return created;
            }
            using (ProtocalStream stream = new ProtocalStream())
            {
                // One request carries all contacts: RecordCount is the list size, and each contact
                // is serialized with ContactHelper.WriteTo in list order.
                ProtocalHeader hdr = new ProtocalHeader()
                {
                    ModuleId = 3,
                    CommandId = 2,
                    RecordCount = itemsToCreate.Count,
                };
                hdr.WriteToProtocalStream(stream);

                foreach (Contact g in itemsToCreate)
                {
                    ContactHelper.WriteTo(g, stream);
                }
                // The length is recomputed only after every contact is written, so it covers the
                // whole batch.
                stream.RewritePayloadLength();
                byte[] buff = stream.ReadRaw();

                iRet = sock.Send2(buff, 0, buff.Length, this.LongTimeout, ref sendlen);
                if (iRet != 0)
                {
                    this._logger.Error("(CreateMultiContact)EventSocket Send2 failed. " + iRet);
                    sock.Dispose();
                    return created;
                }
            }
            // wait for result
            byte[] headerBuff = new byte[15];
            iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(CreateMultiContact)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return created;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(headerBuff);
            }
            catch (Exception ex)
            {
                this._logger.Error("(CreateMultiContact)Create ProtocalHeader failed. " + ex.Message);
                sock.Dispose();
                return created;
            }
            if (!recvHeader.CheckModule(3, this._logger)) { sock.Dispose(); return created; }
            if (!recvHeader.CheckCommand(2, this._logger)) { sock.Dispose(); return created; }
            // The phone must answer with as many records as were sent, because the replies are
            // matched to the request list by position below.
            if (recvHeader.RecordCount != itemsToCreate.Count)
            {
                this._logger.Error("(CreateMultiContact)CreatePhoto failed. Response records=" + recvHeader.RecordCount);
                sock.Dispose();
                return created;
            }
            if (recvHeader.PayloadLength <= 0)
            {
                this._logger.Error("(CreateMultiContact)CreatePhoto with " + recvHeader.RecordCount + " record(s), but no playload data.");
                sock.Dispose();
                return created;
            }
            // Payload bounds as elsewhere: more than 0 and at most 4194304 bytes.
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                this._logger.Error("(CreateMultiContact)Too larget payload data. " + recvHeader.PayloadLength.ToString());
                sock.Dispose();
                return created;
            }

            byte[] buffer = new byte[recvHeader.PayloadLength];
            iRet = sock.Receive2(buffer, 0, buffer.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(CreateMultiContact)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return created;
            }

            sock.Dispose();

            using (ProtocalStream stream = new ProtocalStream())
            {
                stream.WriteRaw(buffer, 0, buffer.Length);
                // Each reply record is decoded back into the contact at the same position,
                // overwriting it with what the phone returned. A contact counts when its decode
                // succeeds and its RecordId is nonzero: three contacts answered with ids 101, 0
                // and 103 give 2.
                foreach (Contact g in itemsToCreate)
                {
                    // A failed decode is not counted, and the loop moves on to the next contact
                    // from wherever the stream then stands.
                    if (ContactHelper.ReadCompleteFrom(g, stream))
                    {
                        if (g.RecordId != 0)
                            created++;
                    }
                }
            }

            return created;
        }

        /// <summary>
        /// transaction used, set records on phone
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns>items created</returns>
        public int PimDelectContact(List<Contact> itemsToCreate)
        {
            // The same exchange as PimCreateMultiContact with command 3: the listed contacts are
            // sent with WriteTo and the phone answers with one record per contact.
            if (this.Serial == null) return 0;
            int created = 0;
            if (itemsToCreate == null || itemsToCreate.Count == 0) throw new ArgumentException("Illegal itemsToCreate argument");

            int sendlen = 0, reclen = 0, iRet = 0;
            PacketedSocket sock = new EventSocket();

            // send Create to phone
            if (!sock.Connect(this.IP, this.LocalPort))
            {
                this._logger.Error("(PimDelectContact)EventSocket Connect failed.");
                sock.Dispose();
                return created;
            }
            using (ProtocalStream stream = new ProtocalStream())
            {
                // Module 3 with command 3 and the list size as RecordCount; the reply must echo
                // all three values.
                ProtocalHeader hdr = new ProtocalHeader()
                {
                    ModuleId = 3,
                    CommandId = 3,
                    RecordCount = itemsToCreate.Count,
                };
                hdr.WriteToProtocalStream(stream);

                foreach (Contact g in itemsToCreate)
                {
                    ContactHelper.WriteTo(g, stream);
                }
                stream.RewritePayloadLength();
                byte[] buff = stream.ReadRaw();

                iRet = sock.Send2(buff, 0, buff.Length, this.LongTimeout, ref sendlen);
                if (iRet != 0)
                {
                    this._logger.Error("(PimDelectContact)EventSocket Send2 failed. " + iRet);
                    sock.Dispose();
                    return created;
                }
            }
            // wait for result
            byte[] headerBuff = new byte[15];
            iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(PimDelectContact)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return created;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(headerBuff);
            }
            catch (Exception ex)
            {
                this._logger.Error("(PimDelectContact)Create ProtocalHeader failed. " + ex.Message);
                sock.Dispose();
                return created;
            }
            if (!recvHeader.CheckModule(3, this._logger)) { sock.Dispose(); return created; }
            if (!recvHeader.CheckCommand(3, this._logger)) { sock.Dispose(); return created; }
            // A reply with a different record count returns 0, because replies are paired with the
            // list by position.
            if (recvHeader.RecordCount != itemsToCreate.Count)
            {
                this._logger.Error("(PimDelectContact)CreatePhoto failed. Response records=" + recvHeader.RecordCount);
                sock.Dispose();
                return created;
            }
            if (recvHeader.PayloadLength <= 0)
            {
                this._logger.Error("(PimDelectContact)CreatePhoto with " + recvHeader.RecordCount + " record(s), but no playload data.");
                sock.Dispose();
                return created;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                this._logger.Error("(PimDelectContact)Too larget payload data. " + recvHeader.PayloadLength.ToString());
                sock.Dispose();
                return created;
            }

            byte[] buffer = new byte[recvHeader.PayloadLength];
            iRet = sock.Receive2(buffer, 0, buffer.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(PimDelectContact)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return created;
            }

            sock.Dispose();

            using (ProtocalStream stream = new ProtocalStream())
            {
                stream.WriteRaw(buffer, 0, buffer.Length);
                // Each reply record overwrites the contact at the same position. The result counts
                // records that decode and carry a nonzero RecordId, even though the variable is
                // named created.
                foreach (Contact g in itemsToCreate)
                {
                    if (ContactHelper.ReadCompleteFrom(g, stream))
                    {
                        if (g.RecordId != 0)
                            created++;
                    }
                }
            }

            return created;
        }

        /// <summary>
        /// transaction used, set records on phone
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns>items created</returns>
        public int PimUpdateContact(List<Contact> itemsToCreate)
        {
            // Follows the same exchange and checks as PimCreateMultiContact, with command 4.
            if (this.Serial == null) return 0;
            int created = 0;
            if (itemsToCreate == null || itemsToCreate.Count == 0) throw new ArgumentException("Illegal itemsToCreate argument");

            int sendlen = 0, reclen = 0, iRet = 0;
            PacketedSocket sock = new EventSocket();

            // send Create to phone
            if (!sock.Connect(this.IP, this.LocalPort))
            {
                this._logger.Error("(PimUptateContact)EventSocket Connect failed.");
                sock.Dispose();
                return created;
            }
            using (ProtocalStream stream = new ProtocalStream())
            {
                // Command 4 under module 3, with the list size as RecordCount; the reply must
                // carry the same command and the same count.
                ProtocalHeader hdr = new ProtocalHeader()
                {
                    ModuleId = 3,
                    CommandId = 4,
                    RecordCount = itemsToCreate.Count,
                };
                hdr.WriteToProtocalStream(stream);

                foreach (Contact g in itemsToCreate)
                {
                    ContactHelper.WriteTo(g, stream);
                }
                stream.RewritePayloadLength();
                byte[] buff = stream.ReadRaw();

                iRet = sock.Send2(buff, 0, buff.Length, this.LongTimeout, ref sendlen);
                if (iRet != 0)
                {
                    this._logger.Error("(PimUptateContact)EventSocket Send2 failed. " + iRet);
                    sock.Dispose();
                    return created;
                }
            }
            // wait for result
            byte[] headerBuff = new byte[15];
            iRet = sock.Receive2(headerBuff, 0, headerBuff.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(PimUptateContact)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return created;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(headerBuff);
            }
            catch (Exception ex)
            {
                this._logger.Error("(PimUptateContact)Create ProtocalHeader failed. " + ex.Message);
                sock.Dispose();
                return created;
            }
            if (!recvHeader.CheckModule(3, this._logger)) { sock.Dispose(); return created; }
            if (!recvHeader.CheckCommand(4, this._logger)) { sock.Dispose(); return created; }
            // A mismatched count returns 0 without reading the payload.
            if (recvHeader.RecordCount != itemsToCreate.Count)
            {
                this._logger.Error("(PimUptateContact)CreatePhoto failed. Response records=" + recvHeader.RecordCount);
                sock.Dispose();
                return created;
            }
            if (recvHeader.PayloadLength <= 0)
            {
                this._logger.Error("(PimUptateContact)CreatePhoto with " + recvHeader.RecordCount + " record(s), but no playload data.");
                sock.Dispose();
                return created;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                this._logger.Error("(PimUptateContact)Too larget payload data. " + recvHeader.PayloadLength.ToString());
                sock.Dispose();
                return created;
            }

            byte[] buffer = new byte[recvHeader.PayloadLength];
            iRet = sock.Receive2(buffer, 0, buffer.Length, this.LongTimeout, ref reclen);
            if (iRet != 0)
            {
                this._logger.Error("(PimUptateContact)EventSocket Receive2 failed. " + iRet);
                sock.Dispose();
                return created;
            }

            sock.Dispose();

            using (ProtocalStream stream = new ProtocalStream())
            {
                stream.WriteRaw(buffer, 0, buffer.Length);
                // Each contact is refreshed from the reply record at its position, and the result
                // counts those that decode with a nonzero RecordId: a list of 4 answered with one
                // id of 0 returns 3.
                foreach (Contact g in itemsToCreate)
                {
                    if (ContactHelper.ReadCompleteFrom(g, stream))
                    {
                        if (g.RecordId != 0)
                            created++;
                    }
                }
            }

            return created;
        }
    }
}
