/*
 * Sends one request to the phone per call, each over its own new EventSocket, and turns the reply
 * into contact, music or video data. Every method follows the same sequence. It returns false when
 * Serial is null, then connects to IP and LocalPort. It writes a ProtocalHeader with a module id,
 * a command id and any body fields, and sends it. It reads a 15-byte reply header and checks that
 * the reply carries the same module and command. It requires a payload length from 1 to 4194304
 * bytes, reads exactly that many bytes, disposes the socket, and only then parses the payload in
 * the field order of that record type. Connection, transport and header problems come back as a
 * false return plus a log entry; the one thrown error is the argument check in the phone number
 * attribution call.
 */
using System;
using System.Collections.Generic;
using Elvidor.Sockets;
using log4net;
using Elvidor.PhoneManagementCenter.Internel;

namespace Elvidor.Phone.Internal
{
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        /// <summary>
        /// Asks the phone for the attribution of each contact's first phone number and stores the
        /// returned city name in FristPhoneNumAttribution of the matching contacts. The request
        /// carries one string per contact, in list order, with RecordCount equal to the list size.
        /// The reply is read as RecordCount pairs of number and city name.
        /// </summary>
        public bool PimQueryPhoneNumberAttribution(List<ContactItem> contactItems)
        {
            // This check comes before the argument check, so when Serial is null a null or empty
            // list makes the method return false instead of throwing ArgumentException.
            if (Serial == null)
            {
                return false;
            }

            if (contactItems == null || contactItems.Count == 0)
            {
                throw new ArgumentException("Illegal contactItems argument");
            }

            List<string> sPhoneNumber = new List<string>();
            // Duplicates are kept: three contacts sharing one number send that number three times,
            // and RecordCount becomes 3.
            contactItems.ForEach(t => sPhoneNumber.Add(t.FristPhoneNumber));

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            // Each call opens its own connection, and every exit path after this point disposes
            // soEvent before it returns.
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(CreateMultiContact)EventSocket Connect failed.");
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 3;
            hdrSend.CommandId = 87;
            // RecordCount tells the phone how many strings follow the header.
            hdrSend.RecordCount = sPhoneNumber.Count;

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                foreach (var item in sPhoneNumber)
                {
                    stmSend.WriteString(item);
                }

                // This runs after the last body string and before ReadRaw takes the bytes out. The
                // header-only list queries further down send without calling it.
                stmSend.RewritePayloadLength();

                byte[] sbuf = stmSend.ReadRaw();

                // A nonzero code from Send2 is the only failure signal checked; byteSent is filled
                // by reference but never examined.
                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.LongTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(CreateMultiContact)EventSocket Send2 failed. " + errorCode);
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion


            #region Receive Response Header

            // The reply header has a fixed size of 15 bytes and is read in one Receive2 call,
            // before the payload size is known.
            byte[] rbuf2 = new byte[15];

            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(CreateMultiContact)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                // Building the header from the raw bytes can throw on a malformed reply; the
                // exception is caught here and turned into a false return.
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(CreateMultiContact)Create ProtocalHeader failed. " + ex.Message);
                soEvent.Dispose();
                return false;
            }
            // The reply must echo the module and command of the request. CheckModule and
            // CheckCommand receive the logger, so on a mismatch this method itself just disposes
            // the socket and returns false.
            if (!hdrReceive.CheckModule(3, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(87, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            // Unlike the music and video list queries, this method accepts a RecordCount of zero
            // as long as the payload is not empty; in that case the loop below runs zero times and
            // no contact changes.
            if (hdrReceive.PayloadLength <= 0)
            {
                _logger.Error("(CreateMultiContact)CreatePhoto with " + hdrReceive.RecordCount +
                    " record(s), but no playload data.");
                soEvent.Dispose();
                return false;
            }
            // Caps the allocation at 4194304 bytes (4 MiB). A header that claims 5000000 bytes is
            // refused before rbuf3 is allocated.
            if (hdrReceive.PayloadLength > 4194304)
            {
                _logger.Error("(CreateMultiContact)Too larget payload data. " + hdrReceive.PayloadLength);
                soEvent.Dispose();
                return false;
            }
            // The buffer is sized exactly to PayloadLength, and Receive2 is asked for that full
            // length in one call.
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(CreateMultiContact)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }
            // The socket is closed before parsing, so everything below works only on the bytes
            // already held in rbuf3.
            soEvent.Dispose();

            #endregion

            #region Read response data

            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                // Loads the payload into a new stream; the Read calls then consume it field by
                // field, in order.
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);
                for (int i = 0; i < hdrReceive.RecordCount; i++)
                {
                    var phoneNumber = stmReceive.ReadString();
                    var cityName = stmReceive.ReadString();
                    // Every contact whose first number equals the returned number gets the city
                    // name, so duplicates are all updated, and contacts with no matching pair keep
                    // their previous attribution. For example, if contacts A and B hold the same
                    // number and the reply has one pair for it, both get that city.
                    contactItems.ForEach(t =>
                        {
                            if (t.FristPhoneNumber == phoneNumber)
                            {
                                t.FristPhoneNumAttribution = cityName;
                            }
                        });
                }
            }
            #endregion

            return true;
        }


        /// <summary>
        /// Lists the music on the phone and appends one PhoneMusic per returned record to
        /// container, which is not cleared first. The request is a bare header with module 14 and
        /// command 1.
        /// </summary>
        public bool MmQueryMusic(List<PhoneMusic> container)
        {
            if (Serial == null)
            {
                return false;
            }

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(QueryMusic)EventSocket Connect failed.");
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 14;
            hdrSend.CommandId = 1;
            // The request has no body, so RecordCount carries no data here, and no
            // RewritePayloadLength call is made before ReadRaw.
            hdrSend.RecordCount = 1; // dummy

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                byte[] sbuf = stmSend.ReadRaw();

                // Both the send and the two reads in this method use DefaultTimeout, while the
                // single-record operations in this file use LongTimeout.
                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.DefaultTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(QueryMusic)EventSocket Send2 failed. " + errorCode);
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion

            #region Receive Response Header

            byte[] rbuf2 = new byte[15];

            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.DefaultTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryMusic)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(QueryMusic)Create ProtocalHeader failed. " + ex.Message);
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckModule(14, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(1, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            // An empty reply (RecordCount 0) takes the same path as a failed exchange: the method
            // returns false and container is unchanged. This check and the size check below write
            // no log entry.
            if (hdrReceive.RecordCount <= 0 || hdrReceive.PayloadLength <= 0)
            {
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength > 4194304)
            {
                soEvent.Dispose();
                return false;
            }
            // The payload buffer size comes straight from the checked header value, so it is
            // always between 1 and 4194304 bytes.
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.DefaultTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryMusic)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }
            soEvent.Dispose();

            #endregion

            #region Read response data

            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);
                // Each record is read in a fixed order: Id, path, artist, album, size, thumbnail
                // buffer, duration, format. MmDeleteMusic writes the same order, and MmImportMusic
                // and MmUpdateMusic read it, so a change here must be matched in all of them.
                for (int i = 0; i < hdrReceive.RecordCount; i++)
                {
                    long _Id = stmReceive.ReadLong();
                    string _FilePath = stmReceive.ReadString();
                    string _Artist = stmReceive.ReadString();
                    string _Album = stmReceive.ReadString();
                    long _FileSize = stmReceive.ReadLong();
                    byte[] _Thumbnail = stmReceive.ReadBuffer();
                    int _Duration = stmReceive.ReadInt();
                    byte _Format = stmReceive.ReadByte();

                    // Each PhoneMusic is appended as soon as its record is parsed, after any
                    // entries the caller already had in container.
                    container.Add(new PhoneMusic(_Id, _FilePath, _Artist, _Album, _FileSize, _Thumbnail, _Duration, _Format));
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Deletes one music record on the phone by sending the whole record and checking that the
        /// reply names the same Id. errorMessage starts empty and is filled on connect, send,
        /// receive, header parse, length and Id-mismatch failures. A module or command mismatch
        /// leaves it empty and is reported only through CheckModule and CheckCommand.
        /// </summary>
        public bool MmDeleteMusic(PhoneMusic music, out string errorMessage)
        {
            errorMessage = "";
            if (Serial == null)
            {
                errorMessage = "Serial is null. ";
                return false;
            }

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(DeleteMusicOnMobile)EventSocket Connect failed.");
                errorMessage = "(DeleteMusicOnMobile)EventSocket Connect failed.";
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 14;
            hdrSend.CommandId = 3;
            hdrSend.RecordCount = 1;

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                // Fields are written in the same layout MmQueryMusic reads, so a record obtained
                // from that query can be passed back unchanged.
                stmSend.WriteLong(music.Id);
                stmSend.WriteString(music.FilePath);
                stmSend.WriteString(music.Artist);
                stmSend.WriteString(music.Album);
                stmSend.WriteLong(music.FileSize);
                // The thumbnail goes out with the record as well, so the request size grows with
                // the thumbnail buffer and the payload must stay in a form the phone accepts.
                stmSend.WriteBuffer(music.Thumbnail);
                stmSend.WriteInt(music.Duration);
                stmSend.WriteByte(music.Format);

                stmSend.RewritePayloadLength();

                byte[] sbuf = stmSend.ReadRaw();

                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.LongTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(DeleteMusicOnMobile)EventSocket Send2 failed. " + errorCode);
                    errorMessage = "(DeleteMusicOnMobile)EventSocket Send2 failed. " + errorCode;
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion


            #region Receive Response Header

            byte[] rbuf2 = new byte[15];

            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(DeleteMusicOnMobile)EventSocket Receive2 failed. " + errorCode);
                errorMessage = "(DeleteMusicOnMobile)EventSocket Receive2 failed. " + errorCode;
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(DeleteMusicOnMobile)Create ProtocalHeader failed. " + ex.Message);
                errorMessage = "(DeleteMusicOnMobile)Create ProtocalHeader failed. " + ex.Message;
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckModule(14, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(3, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            // The log entry and errorMessage report TotalLength, while the test itself is on
            // PayloadLength.
            if (hdrReceive.PayloadLength <= 0)
            {
                _logger.Error("(DeleteMusicOnMobile)Bad response length " + hdrReceive.TotalLength);
                errorMessage = "(DeleteMusicOnMobile)Bad response length " + hdrReceive.TotalLength;
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength > 4194304)
            {
                _logger.Error("(DeleteMusicOnMobile)Too large payload data. " + hdrReceive.PayloadLength);
                errorMessage = "(DeleteMusicOnMobile)Too large payload data. " + hdrReceive.PayloadLength;
                soEvent.Dispose();
                return false;
            }
            // As in the other methods, the payload is read in full before any field is parsed.
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(DeleteMusicOnMobile)EventSocket Receive2 failed. " + errorCode);
                errorMessage = "(DeleteMusicOnMobile)EventSocket Receive2 failed. " + errorCode;
                soEvent.Dispose();
                return false;
            }
            soEvent.Dispose();

            #endregion

            #region Read response data
            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                // Only the first long of the payload is read; anything after it is ignored. With
                // music.Id equal to 42, a reply starting with 42 returns true and any other value
                // returns false.
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);
                // 手机回被删记录的编号，不是所删音乐的编号即删除失败
                if (stmReceive.ReadLong() != music.Id)
                {
                    errorMessage = "(DeleteMusicOnMobile)Delete music failed. ";
                    return false;
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Asks the phone to register a music file already present at musicPathOnMobile and returns
        /// the record the phone created. Success is judged only by the returned Id.
        /// </summary>
        public bool MmImportMusic(string musicPathOnMobile, out PhoneMusic musicCreated)
        {
            musicCreated = null;
            if (Serial == null)
            {
                return false;
            }

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(AddMusicOnMobile)EventSocket Connect failed.");
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 14;
            hdrSend.CommandId = 2;
            hdrSend.RecordCount = 1;

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                // The request uses the full music record layout, but only the path carries data.
                // The other fields are zero or empty placeholders, and the thumbnail is written
                // from a null buffer.
                stmSend.WriteLong(0); // dummy
                stmSend.WriteString(musicPathOnMobile);
                stmSend.WriteString(""); // dummy
                stmSend.WriteString(""); // dummy
                stmSend.WriteLong(0); // dummy
                stmSend.WriteBuffer(null); // dummy
                stmSend.WriteInt(0); // dummy
                stmSend.WriteByte(0); // dummy

                stmSend.RewritePayloadLength();

                byte[] sbuf = stmSend.ReadRaw();

                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.LongTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(AddMusicOnMobile)EventSocket Send2 failed. " + errorCode);
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion


            #region Receive Response Header

            byte[] rbuf2 = new byte[15];

            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(AddMusicOnMobile)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(AddMusicOnMobile)Create ProtocalHeader failed. " + ex.Message);
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckModule(14, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(2, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength <= 0)
            {
                _logger.Error("(AddMusicOnMobile)Bad response length " + hdrReceive.PayloadLength);
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength > 4194304)
            {
                _logger.Error("(AddMusicOnMobile)Too large payload data. " + hdrReceive.PayloadLength);
                soEvent.Dispose();
                return false;
            }
            // The response is a single record, so the payload holds one music layout rather than a
            // list.
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(AddMusicOnMobile)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }
            soEvent.Dispose();

            #endregion

            #region Read response data

            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);

                // musicCreated is set as soon as parsing starts, so a false return caused by an Id
                // of 0 still hands back a non-null record. The out value stays null only on the
                // failure paths before this point.
                musicCreated = new PhoneMusic(0, "", "", "", 0, null, 0, 0);
                musicCreated.Id = stmReceive.ReadLong();
                musicCreated.FilePath = stmReceive.ReadString();
                musicCreated.Artist = stmReceive.ReadString();
                musicCreated.Album = stmReceive.ReadString();
                musicCreated.FileSize = stmReceive.ReadLong();
                musicCreated.Thumbnail = stmReceive.ReadBuffer();
                musicCreated.Duration = stmReceive.ReadInt();
                musicCreated.Format = stmReceive.ReadByte();
            }
            #endregion

            // The Id must be positive: a reply Id of 0 or -1 gives false even though the whole
            // record was read.
            return musicCreated.Id > 0;
        }

        /// <summary>
        /// Runs the same exchange as MmImportMusic with command 4 instead of 2. It sends the path
        /// in a placeholder record, parses the single returned record into musicUpdated, and counts
        /// a positive Id as success.
        /// </summary>
        public bool MmUpdateMusic(string musicPathOnMobile, out PhoneMusic musicUpdated)
        {
            musicUpdated = null;
            if (Serial == null)
            {
                return false;
            }

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(UpdateMusicOnMobile)EventSocket Connect failed.");
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 14;
            hdrSend.CommandId = 4;
            hdrSend.RecordCount = 1;

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                // The placeholder fields mirror MmImportMusic; only musicPathOnMobile carries
                // data, and the field order must still match the full music layout.
                stmSend.WriteLong(0); // dummy
                stmSend.WriteString(musicPathOnMobile);
                stmSend.WriteString(""); // dummy
                stmSend.WriteString(""); // dummy
                stmSend.WriteLong(0); // dummy
                stmSend.WriteBuffer(null); // dummy
                stmSend.WriteInt(0); // dummy
                stmSend.WriteByte(0); // dummy

                stmSend.RewritePayloadLength();

                byte[] sbuf = stmSend.ReadRaw();

                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.LongTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(UpdateMusicOnMobile)EventSocket Send2 failed. " + errorCode);
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion


            #region Receive Response Header

            byte[] rbuf2 = new byte[15];

            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(UpdateMusicOnMobile)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(UpdateMusicOnMobile)Create ProtocalHeader failed. " + ex.Message);
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckModule(14, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(4, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength <= 0)
            {
                _logger.Error("(UpdateMusicOnMobile)Bad response length " + hdrReceive.TotalLength);
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength > 4194304)
            {
                _logger.Error("(UpdateMusicOnMobile)Too large payload data. " + hdrReceive.PayloadLength);
                soEvent.Dispose();
                return false;
            }
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(UpdateMusicOnMobile)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }
            soEvent.Dispose();

            #endregion

            #region Read response data

            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);

                // As in MmImportMusic, musicUpdated is non-null from here on, even when the final
                // Id check returns false.
                musicUpdated = new PhoneMusic(0, "", "", "", 0, null, 0, 0);
                musicUpdated.Id = stmReceive.ReadLong();
                musicUpdated.FilePath = stmReceive.ReadString();
                musicUpdated.Artist = stmReceive.ReadString();
                musicUpdated.Album = stmReceive.ReadString();
                musicUpdated.FileSize = stmReceive.ReadLong();
                musicUpdated.Thumbnail = stmReceive.ReadBuffer();
                musicUpdated.Duration = stmReceive.ReadInt();
                musicUpdated.Format = stmReceive.ReadByte();
            }
            #endregion

            return musicUpdated.Id > 0;
        }

        /// <summary>
        /// Lists the videos on the phone and appends one PhoneVedio per returned record to
        /// container, without clearing it. The request is a bare header with module 15 and command
        /// 1, and every step uses DefaultTimeout.
        /// </summary>
        public bool MmQueryVedio(List<PhoneVedio> container)
        {
            if (Serial == null)
            {
                return false;
            }

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(QueryVedio)EventSocket Connect failed.");
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 15;
            hdrSend.CommandId = 1;
            hdrSend.RecordCount = 1;

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                byte[] sbuf = stmSend.ReadRaw();

                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.DefaultTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(QueryVedio)EventSocket Send2 failed. " + errorCode);
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion

            #region Receive Response Header

            byte[] rbuf2 = new byte[15];

            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.DefaultTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryVedio)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(QueryVedio)Create ProtocalHeader failed. " + ex.Message);
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckModule(15, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(1, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            // Zero records or an empty payload makes the method return false with container
            // unchanged and no log entry.
            if (hdrReceive.RecordCount <= 0 || hdrReceive.PayloadLength <= 0)
            {
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength > 4194304)
            {
                soEvent.Dispose();
                return false;
            }
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.DefaultTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryVedio)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }
            soEvent.Dispose();

            #endregion

            #region Read response data

            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);
                // Video records use a different order from music: Id, path, size, width, height,
                // duration, format, and the thumbnail last. The two Ext queries below read this
                // same layout.
                for (int i = 0; i < hdrReceive.RecordCount; i++)
                {
                    long _Id = stmReceive.ReadLong();
                    string _FilePath = stmReceive.ReadString();
                    long _FileSize = stmReceive.ReadLong();
                    int _Width = stmReceive.ReadInt();
                    int _Height = stmReceive.ReadInt();
                    int _Duration = stmReceive.ReadInt();
                    byte _Format = stmReceive.ReadByte();
                    byte[] _Thumbnail = stmReceive.ReadBuffer();

                    // Entries are appended in the order the phone sends them.
                    container.Add(new PhoneVedio(_Id, _FilePath, _FileSize, _Width, _Height, _Duration, _Format, _Thumbnail));
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Uses the same request shape and parsing as MmQueryVedio, with command 73 on module 15.
        /// The send and the payload read use DefaultTimeout, but the reply header wait uses
        /// LongTimeout.
        /// </summary>
        public bool ExtQueryWechatVedio(List<PhoneVedio> container)
        {
            if (Serial == null)
            {
                return false;
            }

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(QueryWechatVedio)EventSocket Connect failed.");
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 15;
            hdrSend.CommandId = 73;
            hdrSend.RecordCount = 1;

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                byte[] sbuf = stmSend.ReadRaw();

                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.DefaultTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(QueryWechatVedio)EventSocket Send2 failed. " + errorCode);
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion

            #region Receive Response Header

            byte[] rbuf2 = new byte[15];

            // Only this header read uses LongTimeout; the send before it and the payload read
            // after it use DefaultTimeout.
            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryWechatVedio)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(QueryWechatVedio)Create ProtocalHeader failed. " + ex.Message);
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckModule(15, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(73, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            // An empty result returns false and adds nothing to container, just as in
            // MmQueryVedio.
            if (hdrReceive.RecordCount <= 0 || hdrReceive.PayloadLength <= 0)
            {
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength > 4194304)
            {
                soEvent.Dispose();
                return false;
            }
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.DefaultTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryWechatVedio)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }
            soEvent.Dispose();

            #endregion

            #region Read response data

            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);
                // Each record must be read fully before the next one starts, because the fields
                // have no separators beyond their own encoding.
                for (int i = 0; i < hdrReceive.RecordCount; i++)
                {
                    long _Id = stmReceive.ReadLong();
                    string _FilePath = stmReceive.ReadString();
                    long _FileSize = stmReceive.ReadLong();
                    int _Width = stmReceive.ReadInt();
                    int _Height = stmReceive.ReadInt();
                    int _Duration = stmReceive.ReadInt();
                    byte _Format = stmReceive.ReadByte();
                    byte[] _Thumbnail = stmReceive.ReadBuffer();

                    container.Add(new PhoneVedio(_Id, _FilePath, _FileSize, _Width, _Height, _Duration, _Format, _Thumbnail));
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Identical to ExtQueryWechatVedio except for command 80 and its log tag; the same mix of
        /// timeouts and the same video record layout apply.
        /// </summary>
        public bool ExtQueryMeipaiVedio(List<PhoneVedio> container)
        {
            if (Serial == null)
            {
                return false;
            }

            int byteSent = 0;
            int byteReceived = 0;
            int errorCode = 0;

            #region Create connection
            EventSocket soEvent = new EventSocket();
            if (!soEvent.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(QueryMeipaiVedio)EventSocket Connect failed.");
                soEvent.Dispose();
                return false;
            }
            #endregion

            #region Send Request

            ProtocalHeader hdrSend = new ProtocalHeader();
            hdrSend.ModuleId = 15;
            hdrSend.CommandId = 80;
            hdrSend.RecordCount = 1;

            using (ProtocalStream stmSend = new ProtocalStream())
            {
                hdrSend.WriteToProtocalStream(stmSend);

                byte[] sbuf = stmSend.ReadRaw();

                errorCode = soEvent.Send2(sbuf, 0, sbuf.Length, this.DefaultTimeout, ref byteSent); //send request event
                if (errorCode != 0)
                {
                    _logger.Error("(QueryMeipaiVedio)EventSocket Send2 failed. " + errorCode);
                    soEvent.Dispose();
                    return false;
                }
            }
            #endregion

            #region Receive Response Header

            byte[] rbuf2 = new byte[15];

            // As in the other Ext query, only the wait for the reply header uses LongTimeout.
            errorCode = soEvent.Receive2(rbuf2, 0, rbuf2.Length, this.LongTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryMeipaiVedio)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }

            ProtocalHeader hdrReceive = null;
            try
            {
                hdrReceive = new ProtocalHeader(rbuf2);
            }
            catch (Exception ex)
            {
                _logger.Error("(QueryMeipaiVedio)Create ProtocalHeader failed. " + ex.Message);
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckModule(15, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            if (!hdrReceive.CheckCommand(80, _logger))
            {
                soEvent.Dispose();
                return false;
            }
            // Zero records or an empty payload returns false without logging, and container is
            // left as it was.
            if (hdrReceive.RecordCount <= 0 || hdrReceive.PayloadLength <= 0)
            {
                soEvent.Dispose();
                return false;
            }
            if (hdrReceive.PayloadLength > 4194304)
            {
                soEvent.Dispose();
                return false;
            }
            byte[] rbuf3 = new byte[hdrReceive.PayloadLength];
            errorCode = soEvent.Receive2(rbuf3, 0, rbuf3.Length, this.DefaultTimeout, ref byteReceived);
            if (errorCode != 0)
            {
                _logger.Error("(QueryMeipaiVedio)EventSocket Receive2 failed. " + errorCode);
                soEvent.Dispose();
                return false;
            }
            soEvent.Dispose();

            #endregion

            #region Read response data

            using (ProtocalStream stmReceive = new ProtocalStream())
            {
                stmReceive.WriteRaw(rbuf3, 0, rbuf3.Length);
                // Fields must be read in the video order shared with MmQueryVedio; reading them in
                // the music order would throw every following record out of alignment.
                for (int i = 0; i < hdrReceive.RecordCount; i++)
                {
                    long _Id = stmReceive.ReadLong();
                    string _FilePath = stmReceive.ReadString();
                    long _FileSize = stmReceive.ReadLong();
                    int _Width = stmReceive.ReadInt();
                    int _Height = stmReceive.ReadInt();
                    int _Duration = stmReceive.ReadInt();
                    byte _Format = stmReceive.ReadByte();
                    byte[] _Thumbnail = stmReceive.ReadBuffer();

                    // Each parsed record is appended after any entries the caller already had in
                    // container.
                    container.Add(new PhoneVedio(_Id, _FilePath, _FileSize, _Width, _Height, _Duration, _Format, _Thumbnail));
                }
            }
            #endregion

            return true;
        }
    }
}
