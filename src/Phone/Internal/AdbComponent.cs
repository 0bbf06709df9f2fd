using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using Elvidor.Sockets;
using Elvidor.Statis;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Failures are reported by returning false (or null from ConnectAssert) and by logging to the
    /// "Adb" logger. Where a method has a failMessage, errorMessage or error parameter, that text
    /// is set for the caller as well. Out parameters are set at the start of each method, so after
    /// a failure callers see null, 0, false, an empty list or an empty string.
    /// </summary>
    class AdbComponent
    {
        /// <summary>
        /// Holding the callback delegate in a field keeps it reachable for the life of this object.
        /// Native code that calls back after AdbStart needs the delegate to stay alive, and a
        /// delegate created only for the call could be collected while the native side still holds
        /// its pointer.
        /// </summary>
        protected readonly NativeMethods.Win32AdbCallback _win32adbCallback;
        /// <summary>
        /// Loopback port of the native adb host, chosen afresh by each Start. Every method that
        /// talks to the host rather than to a caller-given port connects here, so its value only
        /// has meaning after Start.
        /// </summary>
        protected int _port;
        /// <summary>
        /// 0 while running and 1 once Stop has run. It is a long so that
        /// Interlocked.CompareExchange and Interlocked.Read can be used; Interlocked.Read keeps the
        /// 64-bit read atomic even in a 32-bit process.
        /// </summary>
        protected long _stopFlag = 0;

        /// <summary>
        /// Raised with the device serial number and state, for four states only. Handlers run
        /// synchronously on the thread that invoked the native callback.
        /// </summary>
        public event Action<string, AdbDeviceModel> DeviceNotify;
        protected const int kServicePort = 8961;
        /// <summary>
        /// Shared by all methods. Error paths log here as well as filling their failure text, so
        /// the log usually carries more detail, such as result codes and raw adb text, than the
        /// caller receives.
        /// </summary>
        private ILog _logger = LogManager.GetLogger("Adb");

        public AdbComponent()
        {
            // Converting the method group once here gives the field a single long-lived delegate
            // instance, which Start hands to native code on every start.
            _win32adbCallback = Win32AdbNotify;
        }

        public virtual void Start()
        {
            // Resets the flag to 0 only when it is currently 1. A Start after Stop therefore
            // re-enables notifications, while a first Start on a new object leaves the initial 0
            // as it is. The reset comes before AdbStart so the first callbacks from the new
            // session are not dropped.
            System.Threading.Interlocked.CompareExchange(ref _stopFlag, 0, 1);
            // A new free port is picked on every Start, so the port can differ between sessions,
            // and calls made afterwards target whichever port was stored last.
            _port = NetHelper.GetFreePort();
            // Hands the long-lived delegate and the chosen port to the native host; from then on
            // device events arrive in Win32AdbNotify.
            NativeMethods.AdbStart(_win32adbCallback, _port);
        }

        public virtual void Stop()
        {
            // Raising the flag before AdbStop means callbacks that still arrive during native
            // shutdown are discarded in Win32AdbNotify instead of reaching DeviceNotify handlers.
            // Because of the compare, the flag is left as it is when it is already 1.
            System.Threading.Interlocked.CompareExchange(ref _stopFlag, 1, 0);
            NativeMethods.AdbStop();
        }

        /// <summary>
        /// Entry point for native device notifications. It drops them while the program is halting
        /// or after Stop, converts the raw integer state, and forwards the four handled states to
        /// DeviceNotify.
        /// </summary>
        private void Win32AdbNotify(string serialnumber, int deviceModel)
        {
            if (Program.Instance.IsHalting)
                return;
            if (System.Threading.Interlocked.Read(ref _stopFlag) != 0)
                return;

            // The cast accepts any integer, including values with no named member; such values
            // match none of the four checks below and are dropped.
            AdbDeviceModel model = (AdbDeviceModel)deviceModel;
            // Any other state value is ignored here. With no subscribers attached, the
            // notification is dropped as well.
            if (model == AdbDeviceModel.Device ||
                model == AdbDeviceModel.OpenFailed ||
                model == AdbDeviceModel.AuthRequest ||
                model == AdbDeviceModel.DeviceDisconnect)
                if (DeviceNotify != null)
                    DeviceNotify(serialnumber, model);

        }

        /// <summary>
        /// Wraps a value in single quotes and turns each embedded quote into '\'' (close quote,
        /// escaped quote, reopen), the usual POSIX shell form, so the remote shell sees the value
        /// as one word. For example, it's becomes 'it'\''s', and null becomes '', an empty
        /// argument.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            if (value == null)
                value = "";
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Turns the 4 bytes that follow a FAIL status into the length of the message after them.
        /// If any byte is 0, the bytes are folded as numbers; otherwise they are read as ASCII hex
        /// text. The caller treats a result of 0 as meaning there is no message.
        /// </summary>
        protected  int GetFailMessageLength(byte[] buffer, int size)
        {
            // A non-positive size returns 0 before the null check, so a null buffer with size 0 is
            // not rejected.
            if (size <= 0) return 0;
            if (buffer == null) throw new ArgumentNullException("buffer cannot be null");
            bool isBlock = false;
            int i = 0;
            for (; i < size; i++)
            {
                // A zero byte cannot occur in hex digit text, so finding one selects the numeric
                // branch below.
                if (buffer[i] == 0)
                {
                    isBlock = true;
                    break;
                }
            }
            if (isBlock)
            {
                // Folds the bytes from the last one down to the first, each step shifting the
                // running value left by 4 bits and adding the next byte. Example with bytes 0x10
                // 0x00 0x00 0x00: the value starts at the last byte, 0, stays 0 through the two
                // middle zeros, and ends as 0 << 4 plus 0x10, giving 16.
                size--;
                int value = buffer[size];
                while (size > 0)
                {
                    size--;
                    value = (value << 4) + buffer[size];
                }
                return value;
            }
            else
            {
                // The text branch parses hex digits only: AllowHexSpecifier rejects a 0x prefix,
                // signs and spaces. For example, the text 001A gives 26, while text that int.Parse
                // rejects, such as ZZZZ, is logged and gives 0.
                string s = Encoding.ASCII.GetString(buffer, 0, size);
                int value = 0;
                try
                {
                    value = int.Parse(s, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                catch (Exception)
                {
                    value = 0;
                    _logger.Error("(GetFailMessageLength)Receved bad number following FAIL:" + s);
                }
                return value;
            }
        }
        /// <summary>
        /// Reads one adb status reply: 4 status bytes, then, for FAIL, a 4-byte length followed by
        /// that many message bytes. It returns true only for OKAY. faileMessage is non-null only
        /// when a FAIL came with a positive length and its message was read. Socket errors, a zero
        /// length and unknown statuses all return false with null, which callers report as no adb
        /// message.
        /// </summary>
        protected bool ReceiveAdbOkay(EventSocket es, int timeout, out string faileMessage)
        {
            faileMessage = null;
            // 256 bytes is the starting size; a longer stated FAIL length replaces the buffer with
            // one of exactly that size.
            byte[] buffer = new byte[256];
            int readCount = 0;

            int result = es.Receive2(buffer, 0, 4, timeout, ref readCount);  // OKAY
            if (result != 0)
            {
                _logger.Error("(ReceiveAdbOkay)EventSocket Receive2 failed. " + result);
                return false;
            }
            // Only readCount bytes are decoded, so a short read cannot equal OKAY or FAIL and ends
            // in the unexpected-status branch.
            string retStatus = Encoding.ASCII.GetString(buffer, 0, readCount);
            if (retStatus == "OKAY")
                return true;
            if (retStatus == "FAIL")
            {
                // These 4 bytes hold the message length, which GetFailMessageLength turns into a
                // count.
                result = es.Receive2(buffer, 0, 4, timeout, ref readCount);  // hexdum
                if (result != 0)
                {
                    _logger.Error("(ReceiveAdbOkay)EventSocket Receive2 failed. " + result);
                    return false;
                }
                int lenFailedMessage = GetFailMessageLength(buffer, readCount);
                // For example, a stated length of 300 allocates a 300-byte buffer, while 40 reuses
                // the 256-byte one. The status bytes already in the buffer are not needed after
                // this point.
                if (lenFailedMessage > buffer.Length)
                    buffer = new byte[lenFailedMessage];
                if (lenFailedMessage > 0)
                {
                    // readCount is reused here, so the decoded message covers only the bytes that
                    // this receive reports.
                    result = es.Receive2(buffer, 0, lenFailedMessage, timeout, ref readCount);
                    if (result != 0)
                    {
                        _logger.Error("(ReceiveAdbOkay)EventSocket Receive2 failed. " + result);
                        return false;
                    }
                    faileMessage = Encoding.ASCII.GetString(buffer, 0, readCount);
                }
                else
                    _logger.Error("(ReceiveAdbOkay)Received zero number following FAIL");
                // FAIL ends in false even when the message was read; the message is how the caller
                // learns why.
                return false;
            }
            else
            {
                _logger.Error("(ReceiveAdbOkay)ReceiveAdbOkay Unexpect status: " + retStatus);
                return false;
            }
        }

        /// <summary>
        /// Handles the reply the same way as ReceiveAdbOkay, but success is the STAT token that
        /// starts a sync stat reply. On success only those 4 bytes are consumed, and the stat body
        /// that follows stays in the socket for the caller to read.
        /// </summary>
        protected bool ReceiveAdbStat(EventSocket es, int timeout, out string faileMessage)
        {
            faileMessage = null;
            byte[] buffer = new byte[256];
            int readCount = 0;

            int result = es.Receive2(buffer, 0, 4, timeout, ref readCount);  // OKAY
            if (result != 0)
            {
                _logger.Error("(ReceiveAdbStat)EventSocket Receive2 failed. " + result);
                return false;
            }
            string retStatus = Encoding.ASCII.GetString(buffer, 0, readCount);
            if (retStatus == "STAT")
                return true;
            if (retStatus == "FAIL")
            {
                result = es.Receive2(buffer, 0, 4, timeout, ref readCount);  // hexdum
                if (result != 0)
                {
                    _logger.Error("(ReceiveAdbStat)EventSocket Receive2 failed. " + result);
                    return false;
                }
                int lenFailedMessage = GetFailMessageLength(buffer, readCount);
                if (lenFailedMessage > buffer.Length)
                    buffer = new byte[lenFailedMessage];
                if (lenFailedMessage > 0)
                {
                    result = es.Receive2(buffer, 0, lenFailedMessage, timeout, ref readCount);
                    if (result != 0)
                    {
                        _logger.Error("(ReceiveAdbStat)EventSocket Receive2 failed. " + result);
                        return false;
                    }
                    faileMessage = Encoding.ASCII.GetString(buffer, 0, readCount);
                }
                else
                    _logger.Error("(ReceiveAdbStat)Receved zero number following FAIL");
                return false;
            }
            else
            {
                _logger.Error("(ReceiveAdbStat)ReceiveAdbOkay Unexpect status: " + retStatus);
                return false;
            }
        }
        /// <summary>
        /// Reads the brand property over a fresh host connection: transport to the device, OKAY, a
        /// getprop shell request, OKAY, then one line of output. The socket is disposed on every
        /// return path, and failMessage tags the failing step with (1) for the transport step and
        /// (2) for the shell step.
        /// </summary>
        public bool ReadMobileBrand(string serialnumber, out string brand, out string failMessage)
        {
            brand = null;
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;
            EventSocket eventSocket = new EventSocket();
            // Connects to the native host on the loopback port that Start chose.
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "EventSocket Connect failed.";
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }
            // After the host answers OKAY to this transport request, later requests on the same
            // connection go to this device. That is why the shell request is sent on this socket
            // and not on a new one.
            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(host:transport)EventSocket Send2 failed. " + result;
                _logger.Error("(host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(1)ReadMobileBrand failed. adb message=" + subMessage;
                    _logger.Error("(1)ReadMobileBrand failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(1)ReadMobileBrand failed. not available adb message.";
                    _logger.Error("(1)ReadMobileBrand failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:getprop ro.product.brand");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(shell:command)EventSocket Send2 failed. " + result;
                _logger.Error("(shell:command)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            // Consuming the OKAY status here leaves only the command output in the stream, so the
            // line read next is the property value itself.
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(2)ReadMobileBrand failed. adb message=" + subMessage;
                    _logger.Error("(2)ReadMobileBrand failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(2)ReadMobileBrand failed. not available adb message.";
                    _logger.Error("(2)ReadMobileBrand failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer2 = new byte[256];
            // Reads one newline-terminated line into the 256-byte buffer, waiting up to 3000.
            result = eventSocket.ReceiveUtilNewline2(buffer2, 3000, ref readCount);
            if (result != 0)
            {
                failMessage = "EventSocket ReceiveUtilNewline2 failed. " + result;
                _logger.Error("EventSocket ReceiveUtilNewline2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            brand = Encoding.ASCII.GetString(buffer2, 0, readCount - 2);  // substrcut the last "\r\n"
            return true;
        }
        /// <summary>
        /// Runs the same transport, getprop and single-line sequence as ReadMobileBrand, for the
        /// model property; here the line read waits up to 2000.
        /// </summary>
        public bool ReadMobileModel(string serialnumber, out string model, out string  failMessage)
        {
            model = null;
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;
            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "EventSocket Connect failed.";
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(host:transport)EventSocket Send2 failed. " + result;
                _logger.Error("(host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(1)ReadMobileModel failed. adb message=" + subMessage;
                    _logger.Error("(1)ReadMobileModel failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(1)ReadMobileModel failed. not available adb message.";
                    _logger.Error("(1)ReadMobileModel failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:getprop ro.product.model");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(shell:command)EventSocket Send2 failed. " + result;
                _logger.Error("(shell:command)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(2)ReadMobileModel failed. adb message=" + subMessage;
                    _logger.Error("(2)ReadMobileModel failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(2)ReadMobileModel failed. not available adb message.";
                    _logger.Error("(2)ReadMobileModel failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer2 = new byte[256];
            result = eventSocket.ReceiveUtilNewline2(buffer2, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "EventSocket ReceiveUtilNewline2 failed. " + result;
                _logger.Error("EventSocket ReceiveUtilNewline2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            model = Encoding.ASCII.GetString(buffer2, 0, readCount - 2);  // substrcut the last "\r\n"
            eventSocket.Dispose();
            return true;
        }


        /// <summary>
        /// Reads the SDK level property with the same sequence as ReadMobileBrand. Failures are
        /// only logged, and the caller gets no failure text.
        /// </summary>
        public bool ReadMobileSdkLevel(string serialnumber, out int level)
        {
            level = 0;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;
            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("ReadMobileSdkLevel failed. adb message=" + subMessage);
                else
                    _logger.Error("ReadMobileSdkLevel failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:getprop ro.build.version.sdk");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("ReadMobileSdkLevel failed. adb message=" + subMessage);
                else
                    _logger.Error("ReadMobileSdkLevel failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer2 = new byte[256];
            result = eventSocket.ReceiveUtilNewline2(buffer2, 2000, ref readCount);
            if (result != 0)
            {
                _logger.Error("EventSocket ReceiveUtilNewline2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string strVal = Encoding.ASCII.GetString(buffer2, 0, readCount - 2);  // substrcut the last "\r\n"
            eventSocket.Dispose();
            // int.Parse runs after the socket is disposed. For text that is not a decimal integer,
            // such as an empty value, it throws a FormatException instead of the method returning
            // false.
            level = int.Parse(strVal);
            return true;
        }

        /// <summary>
        /// Lists installed packages through the shell and looks for one fixed package entry. A
        /// return of true means the listing was read; installed carries the answer.
        /// </summary>
        public bool ReadMobileServiceInstalled(string serialnumber, out bool installed, out string failMessage)
        {
            installed = false;
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;
            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "EventSocket Connect failed.";
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(host:transport)EventSocket Send2 failed. " + result;
                _logger.Error("(host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(1)ReadMobileServiceInstalled failed. adb message=" + subMessage;
                    _logger.Error("(1)ReadMobileServiceInstalled failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(1)ReadMobileServiceInstalled failed. not available adb message.";
                    _logger.Error("(1)ReadMobileServiceInstalled failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            // Unlike the getprop methods, this one reads no status after the request, so the 4
            // status bytes reach recvBuffer ahead of the listing. The substring search below is
            // not affected by them.
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:pm list packages");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(shell:command)EventSocket Send2 failed. " + result;
                _logger.Error("(shell:command)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            using (MemoryStream recvBuffer = new MemoryStream())
            {
                // Reads until the device side closes the connection, waiting up to 20000.
                // ERR_REMOTECLOSED is the expected outcome, and any other result is reported as a
                // failure.
                result = eventSocket.ReceiveUtilClose2(recvBuffer, 20000, ref readCount);
                if (result != EventSocket.ERR_REMOTECLOSED)
                {
                    failMessage = "EventSocket ReceiveUtilClose2 failed. " + result;
                    _logger.Error("EventSocket ReceiveUtilClose2 failed. " + result);
                    eventSocket.Dispose();
                    return false;
                }
                eventSocket.Dispose();
                // GetBuffer returns the stream's whole backing array, which can be longer than the
                // data written, so readCount bounds the decode.
                string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                // Matching the entry together with its trailing CRLF stops a longer package name
                // that begins with the same text from counting as installed.
                installed = (0 <= ret.IndexOf("package:com.lanbetec.pcassistant\r\n"));
                return true;
            }
        }

        /// <summary>
        /// Removes the same fixed package that ReadMobileServiceInstalled looks for, by calling
        /// UninstallPackage.
        /// </summary>
        public bool UninstallServiceApp(string serialnumber)
        {
            return UninstallPackage(serialnumber, "com.lanbetec.pcassistant");
        }

        /// <summary>
        /// Asks the host to forward a local TCP port to a device TCP port. The host-serial form
        /// names the device inside the request, so no transport step comes first. For example,
        /// serial abc, 5000 and 6000 give host-serial:abc:forward:tcp:5000;tcp:6000.
        /// </summary>
        public bool ForwardPort(string serialnumber, int localPort, int remotePort, out string failMessage)
        {
            failMessage = null;
            int actualReadCount = 0;
            int result = 0;
            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "EventSocket Connect failed.";
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }
            string cmd = string.Format("host-serial:{0}:forward:tcp:{1};tcp:{2}", serialnumber, localPort, remotePort);
            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer(cmd);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(host-serial)EventSocket Send2 failed. " + result;
                _logger.Error("(host-serial)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            // Both statuses must be OKAY. A FAIL at either stage returns false, with (1) or (2) in
            // failMessage naming the stage.
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))  // host-serial command result
            {
                if (subMessage != null)
                {
                    failMessage = "(1)ForwardPort status failed. " + subMessage;
                    _logger.Error("(1)ForwardPort status failed. " + subMessage);
                }
                else
                {
                    failMessage = "(1)ForwardPort status failed. <unknown reason>";
                    _logger.Error("(1)ForwardPort status failed. <unknown reason>");
                }
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))  // adb host response
            {
                if (subMessage != null)
                {
                    failMessage = "(2)ForwardPort status failed. " + subMessage;
                    _logger.Error("(2)ForwardPort status failed. " + subMessage);
                }
                else
                {
                    failMessage = "(2)ForwardPort status failed. <unknown reason>";
                    _logger.Error("(2)ForwardPort status failed. <unknown reason>");
                }
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            return true;
        }
        /// <summary>
        /// Starts an activity on the device with am start and judges the result from the shell
        /// output. No status is read after the request, so the output begins with the 4 status
        /// bytes. Success requires a clean remote close, then text whose first line contains OKAY
        /// and which holds no Error anywhere.
        /// </summary>
        public bool StartElfService(string serialnumber, out string failMessage)
        {
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;
            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "EventSocket Connect failed.";
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(host:transport)EventSocket Send2 failed. " + result;
                _logger.Error("(host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(1)StartElfService failed. adb message=" + subMessage;
                    _logger.Error("(1)StartElfService failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(1)StartElfService failed. not available adb message.";
                    _logger.Error("(1)StartElfService failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:am start -n com.lanbetec.pcassistant/com.lanbetec.pcassistant.apk.server.usb.USBActivity -a android.intent.action.START_LANBETEC_SOCKET_SERVER_FORSHOP");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(shell:command)EventSocket Send2 failed. " + result;
                _logger.Error("(shell:command)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            // Every return after this point logs the value of PerformanceCounter.Get.
            PerformanceCounter.Set();
            using (MemoryStream recvBuffer = new MemoryStream())
            {
                int errorType = 0;
                // Waits up to 7000 for the device to close. A remote close is the normal end (type
                // 0). A timeout (type 1) and any other result (type 2) both return false below and
                // differ only in errorType.
                result = eventSocket.ReceiveUtilClose2(recvBuffer, 7000, ref readCount);
                if (result == EventSocket.ERR_REMOTECLOSED)
                {
                    errorType = 0;
                }
                else if (result == EventSocket.ERR_TIMEOUT)
                {
                    failMessage = "(StartElfService)EventSocket ReceiveUtilClose2 failed. " + result;
                    _logger.Error("(StartElfService)EventSocket ReceiveUtilClose2 failed. " + result);
                    errorType = 1;
                }
                else
                {
                    failMessage = "(StartElfService)EventSocket ReceiveUtilClose2 failed. " + result;
                    _logger.Error("(StartElfService)EventSocket ReceiveUtilClose2 failed. " + result);
                    errorType = 2;
                }
                // The socket is disposed here for all three outcomes, before the output is
                // examined.
                eventSocket.Dispose();
                if (errorType == 0)
                {
                    // With no output at all, the method falls through to the unknown-error exit at
                    // the end.
                    if (recvBuffer.Length > 0)
                    {
                        string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                        string fullRet = ret;
                        // Only the first line is kept for logging and for the OKAY test. A CRLF at
                        // position 0 leaves the whole text in place, because the cut needs index >
                        // 0.
                        int index = ret.IndexOf("\r\n");
                        if (index > 0)
                            ret = ret.Substring(0, index);
                        _logger.Info("Start service: Result: " + ret);
                        // The Error test runs first and on the full text, so output whose first
                        // line has OKAY but whose later line has Error still returns false. Both
                        // tests are case-sensitive.
                        if (fullRet.IndexOf("Error", StringComparison.Ordinal) >= 0)
                        {
                            failMessage = "StartElfService failed. Return string is contain error.";
                            _logger.Error("StartElfService failed. Return string is contain error.");
                            var perfTime = PerformanceCounter.Get();
                            _logger.Info("(StartElfService)Receive string time is : " + perfTime);
                            return false;
                        }
                        else if (ret.IndexOf("OKAY", StringComparison.Ordinal) >= 0)
                        {
                            var perfTime = PerformanceCounter.Get();
                            _logger.Info("(StartElfService)Receive string time is : " + perfTime);
                            return true;
                        }
                    }
                }
                else
                {
                    // Covers the timeout and other receive results; failMessage was already set
                    // above.
                    var perfTime = PerformanceCounter.Get();
                    _logger.Info("(StartElfService)Receive string time is : " + perfTime);
                    return false;
                }
            }
            // Reached when the output was empty or contained neither Error nor OKAY in the places
            // tested.
            failMessage = "StartElfService failed. Unknown Error.";
            _logger.Error("StartElfService failed. Unknown Error.");
            var perfTime1 = PerformanceCounter.Get();
            _logger.Info("(StartElfService)Receive string time is : " + perfTime1);
            return false;
        }


        /// <summary>
        /// Opens a socket to a caller-given local port and sends one request frame. It then checks
        /// that the reply frame carries the same module and command ids and a body string equal to
        /// OK. On success the still-open socket is returned, and the caller owns it and must
        /// dispose it; every failure path disposes it and returns null.
        /// </summary>
        public EventSocket ConnectAssert(int localPort, out string failMessage)
        {
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket();
            // Connects to the caller's port rather than to the adb host port stored by Start.
            if (!eventSocket.Connect("127.0.0.1", localPort))
            {
                failMessage = "EventSocket Connect failed.";
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return null;
            }

            using (ProtocalStream ps = new ProtocalStream ())
            {
                ps.WriteByte(49);  //module id
                ps.WriteByte(0);   //command id
                ps.WriteLong(15);  // long
                ps.WriteByte(1);  // 1
                ps.WriteInt(0);//r_sum
                // The request has a length field of 15, matching the 15-byte header size used when
                // reading the reply, so the frame carries no body.
                byte[] data = ps.ReadRaw();
                result = eventSocket.Send2(data, 0, data.Length, 2000, ref actualReadCount);
                if (result != 0)
                {
                    failMessage = "EventSocket Send2 failed. " + result;
                    _logger.Error("EventSocket Send2 failed. " + result);
                    eventSocket.Dispose();
                    return null;
                }
            }

            byte[] buffer = new byte[128];
            // Reads exactly the 15-byte reply header into the start of the 128-byte buffer.
            result = eventSocket.Receive2(buffer, 0, 15, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "(1)EventSocket Receive2 failed. " + result;
                _logger.Error("(1)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return null;
            }
            int dataLen = 0;
            using (ProtocalStream ps = new ProtocalStream ())
            {
                // The header bytes are written into a fresh ProtocalStream and read back field by
                // field, in the order the request was written: module id, command id, total
                // length.
                ps.WriteRaw(buffer, 0, 15);
                byte readModuleID = ps.ReadByte();
                byte readCommandID = ps.ReadByte();
                if (49 != readModuleID)
                {
                    failMessage = "ConnectAssert section 1, received module id " + readModuleID + ", expect " + (byte)49;
                    _logger.Error("ConnectAssert section 1, received module id " + readModuleID + ", expect " + (byte)49);
                    eventSocket.Dispose();
                    return null;
                }
                if (0 != readCommandID)
                {
                    failMessage = "ConnectAssert section 2, received command id " + readCommandID + ", expect " + (byte)0;
                    _logger.Error("ConnectAssert section 2, received command id " + readCommandID + ", expect " + (byte)0);
                    eventSocket.Dispose();
                    return null;
                }
                // The length counts the header, so the body is the length minus 15. For example,
                // 21 gives a 6-byte body. A length of 15 or less is rejected as having no body,
                // and 200 gives 185, more than the 128-byte buffer holds, and is rejected.
                dataLen = (int)ps.ReadLong();
                if (dataLen <= 15)
                {
                    failMessage = "ConnectAssert section 3, received packet length " + dataLen + ", expect more than 15 bytes";
                    _logger.Error("ConnectAssert section 3, received packet length " + dataLen + ", expect more than 15 bytes");
                    eventSocket.Dispose();
                    return null;
                }
                dataLen = dataLen - 15;
                if (dataLen > buffer.Length)
                {
                    failMessage = "ConnectAssert section 4, received packet body length " + dataLen + ", expect at most " + buffer.Length + " bytes";
                    _logger.Error("ConnectAssert section 4, received packet body length " + dataLen + ", expect at most " + buffer.Length + " bytes");
                    eventSocket.Dispose();
                    return null;
                }
            }
            // The body is read into the same buffer, overwriting the header bytes that were
            // already parsed.
            result = eventSocket.Receive2(buffer, 0, dataLen, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "(2)EventSocket Receive2 failed. " + result;
                _logger.Error("(2)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return null;
            }
            using (ProtocalStream ps = new ProtocalStream ())
            {
                ps.WriteRaw(buffer, 0, dataLen);
                // The body holds one string, and anything other than exactly OK fails; this path
                // sets failMessage without logging.
                string r_enter = ps.ReadString();
                if (r_enter != "OK")
                {
                    eventSocket.Dispose();
                    failMessage = "ConnectAssert failed.Received string is not OK";
                    return null;
                }
            }
            // The socket returned here stays connected for the caller's later use.
            return eventSocket;
        }

        /// <summary>
        /// Asks the on-device service for its version with the same header-only request and reply
        /// checks as ConnectAssert, using module 54 and command 1. The socket is closed before the
        /// body is parsed.
        /// </summary>
        public bool ReadServiceVersion(int localPort, out string version, out string failMessage)
        {
            version = null;
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", localPort))
            {
                failMessage = "EventSocket Connect failed.";
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream ())
            {
                ps.WriteByte(54);  //module id
                ps.WriteByte(1);   //command id
                ps.WriteLong(15);  // long
                ps.WriteByte(1);  // 1
                ps.WriteInt(0);//r_sum

                byte[] data = ps.ReadRaw();
                result = eventSocket.Send2(data, 0, data.Length, 2000, ref actualReadCount);
                if (result != 0)
                {
                    failMessage = "EventSocket Send2 failed. " + result;
                    _logger.Error("EventSocket Send2 failed. " + result);
                    eventSocket.Dispose();
                    return false;
                }
            }

            // A 256-byte buffer, so a reply body of up to 256 bytes is accepted here, against 128
            // in ConnectAssert.
            byte[] buffer = new byte[256];
            result = eventSocket.Receive2(buffer, 0, 15, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "(1)EventSocket Receive2 failed. " + result;
                _logger.Error("(1)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            byte readModuleID = 0;
            byte readCommandID = 0;
            int dataLen = 0;
            using (ProtocalStream ps = new ProtocalStream ())
            {
                ps.WriteRaw(buffer, 0, 15);
                readModuleID = ps.ReadByte();
                readCommandID = ps.ReadByte();
                if (54 != readModuleID)
                {
                    failMessage = "Expect module " + 54 + ", received " + readModuleID;
                    _logger.Error("Expect module " + 54 + ", received " + readModuleID);
                    eventSocket.Dispose();
                    return false;
                }
                if (1 != readCommandID)
                {
                    failMessage = "Except command " + 1 + ", received " + readCommandID;
                    _logger.Error("Except command " + 1 + ", received " + readCommandID);
                    eventSocket.Dispose();
                    return false;
                }
                dataLen = (int)ps.ReadLong();
                if (dataLen <= 15)
                {
                    failMessage = "Expect packet length > 15, but length is " + dataLen;
                    _logger.Error("Expect packet length > 15, but length is " + dataLen);
                    eventSocket.Dispose();
                    return false;
                }
                dataLen = dataLen - 15;
                if (dataLen > buffer.Length)
                {
                    failMessage = "Expect packet body length <= " + buffer.Length + ", but length is " + dataLen;
                    _logger.Error("Expect packet body length <= " + buffer.Length + ", but length is " + dataLen);
                    eventSocket.Dispose();
                    return false;
                }
            }
            result = eventSocket.Receive2(buffer, 0, dataLen, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "(2)EventSocket Receive2 failed. " + result;
                _logger.Error("(2)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            // Nothing more is read, so the socket is disposed before the body is parsed; version
            // is the first string in the body.
            eventSocket.Dispose();
            using (ProtocalStream ps = new ProtocalStream ())
            {
                ps.WriteRaw(buffer, 0, dataLen);
                version = ps.ReadString();
            }

            return true;
        }

        /// <summary>
        /// Requests the device's system details with module 19 and command 16 and copies them into
        /// config. Because config is passed by ref, the fields are written into the caller's own
        /// variable, and a failure before parsing changes none of them.
        /// </summary>
        public bool ReadSystemInfo(int localPort, ref ConnectionDeviceAbstract.DeviceConfig config, out string failMessage)
        {
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket();
            if (!eventSocket.Connect("127.0.0.1", localPort))
            {
                failMessage = "(ReadSystemInfo)EventSocket Connect failed.";
                _logger.Error("(ReadSystemInfo)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream ())
            {
                ps.WriteByte(19);  //module id
                ps.WriteByte(16);   //command id
                ps.WriteLong(15);  // long
                ps.WriteByte(1);  // 1
                ps.WriteInt(0);//r_sum

                byte[] data = ps.ReadRaw();
                result = eventSocket.Send2(data, 0, data.Length, 2000, ref actualReadCount);
                if (result != 0)
                {
                    failMessage = "(ReadSystemInfo)EventSocket Send2 failed. " + result;
                    _logger.Error("(ReadSystemInfo)EventSocket Send2 failed. " + result);
                    eventSocket.Dispose();
                    return false;
                }
            }

            byte[] buffer = new byte[256];
            // Reads the 15-byte header and applies the same checks as ReadServiceVersion, against
            // module 19 and command 16.
            result = eventSocket.Receive2(buffer, 0, 15, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "(ReadSystemInfo 1)EventSocket Receive2 failed. " + result;
                _logger.Error("(ReadSystemInfo 1)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            byte readModuleID = 0;
            byte readCommandID = 0;
            int dataLen = 0;
            using (ProtocalStream ps = new ProtocalStream ())
            {
                ps.WriteRaw(buffer, 0, 15);
                readModuleID = ps.ReadByte();
                readCommandID = ps.ReadByte();
                if (19 != readModuleID)
                {
                    failMessage = "(ReadSystemInfo)Expect module " + 19 + ", received " + readModuleID;
                    _logger.Error("(ReadSystemInfo)Expect module " + 19 + ", received " + readModuleID);
                    eventSocket.Dispose();
                    return false;
                }
                if (16 != readCommandID)
                {
                    failMessage = "(ReadSystemInfo)Except command " + 16 + ", received " + readCommandID;
                    _logger.Error("(ReadSystemInfo)Except command " + 16 + ", received " + readCommandID);
                    eventSocket.Dispose();
                    return false;
                }
                dataLen = (int)ps.ReadLong();
                if (dataLen <= 15)
                {
                    failMessage = "(ReadSystemInfo)Expect packet length > 15, but length is " + dataLen;
                    _logger.Error("(ReadSystemInfo)Expect packet length > 15, but length is " + dataLen);
                    eventSocket.Dispose();
                    return false;
                }
                dataLen = dataLen - 15;
                if (dataLen > buffer.Length)
                {
                    failMessage = "(ReadSystemInfo)Expect packet body length <= " + buffer.Length + ", but length is " + dataLen;
                    _logger.Error("(ReadSystemInfo)Expect packet body length <= " + buffer.Length + ", but length is " + dataLen);
                    eventSocket.Dispose();
                    return false;
                }
            }
            result = eventSocket.Receive2(buffer, 0, dataLen, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "(ReadSystemInfo 2)EventSocket Receive2 failed. " + result;
                _logger.Error("(ReadSystemInfo 2)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            using (ProtocalStream ps = new ProtocalStream ())
            {
                ps.WriteRaw(buffer, 0, dataLen);
                // The fields are read back in a fixed order that must match the order in which the
                // device writes them. Moving, adding or removing a read shifts every later field,
                // including the bool that sits among the strings.
                config.AndroidVersion = ps.ReadString();
                config.ScreenResolution = ps.ReadString();
                config.Imei = ps.ReadString();
                config.ModelName = ps.ReadString();
                config.FireVersion = ps.ReadString();
                config.SimStatus = ps.ReadString();
                config.IsSinglePartition = ps.ReadBool();
                //以下新增系统信息项
                config.CPU = ps.ReadString();
                config.Memory = ps.ReadString();
                config.Storage = ps.ReadString();
                config.Battery = ps.ReadString();
                config.ColorOS = ps.ReadString();
                config.Baseband = ps.ReadString();
                config.Kernel = ps.ReadString();
            }

            return true;
        }

        /// <summary>
        /// Uploads a local file to remotePath with the adb sync protocol over a fresh host
        /// connection. The steps are transport, sync:, a STAT of the remote path, a SEND request,
        /// DATA chunks of up to 4096 bytes, DONE, and then a final status. progress receives the
        /// total and the bytes sent so far, and can cancel by returning false.
        /// </summary>
        public bool PutFile(string serialnumber, string localPath, string remotePath, AdbFileTransportCallback progress, out string failMessage)
        {
            // failMessage starts empty rather than null, and the cancel paths leave it empty.
            failMessage = "";
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;


            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "(PutFile)EventSocket Connect failed.";
                _logger.Error("(PutFile)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(PutFile host:transport)EventSocket Send2 failed. " + result;
                _logger.Error("(PutFile host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(1)PutFile failed. adb message=" + subMessage;
                    _logger.Error("(1)PutFile failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(1)PutFile failed. not available adb message.";
                    _logger.Error("(1)PutFile failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }

            // Switches this device connection into sync mode; the STAT, SEND, DATA and DONE
            // requests below are sync requests, not shell commands.
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("sync:");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(PutFile sync)EventSocket Send2 failed. " + result;
                _logger.Error("(PutFile sync)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(2)PutFile failed. adb message=" + subMessage;
                    _logger.Error("(2)PutFile failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(2)PutFile failed. not available adb message.";
                    _logger.Error("(2)PutFile failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }


            // The STAT reply is only drained: its STAT token is checked and its 12-byte body read
            // below, but nothing in it is used. The upload therefore goes ahead whether or not the
            // remote path exists.
            buffer = AdbHelper.GetSyncStateBuffer(remotePath);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(PutFile SyncState)EventSocket Send2 failed. " + result;
                _logger.Error("(PutFile SyncState)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            // Uses ReceiveAdbStat rather than ReceiveAdbOkay, because a stat request is answered
            // with the STAT token instead of OKAY.
            if (!ReceiveAdbStat(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(3)PutFile failed. adb message=" + subMessage;
                    _logger.Error("(3)PutFile failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(3)PutFile failed. not available adb message.";
                    _logger.Error("(3)PutFile failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            byte[] dataBuffer = new byte[12];
            result = eventSocket.Receive2(dataBuffer, 0, 12, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "(PutFile)EventSocket Receive2 failed. " + result;
                _logger.Error("(PutFile)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            //5.在sync服务返回"OKAY"之后，发送send命令，然后是路径字符串，后面跟着","，再后是权限字符串（"644"或者"755"）;

            buffer = AdbHelper.GetSyncSendBuffer(remotePath);
            // No reply is read after SEND; the final status is read only after DONE.
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(PutFile SyncSend)EventSocket Send2 failed. " + result;
                _logger.Error("(PutFile SyncSend)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            //6.发送"DATA"和长度，然后就是数据。该步操作重复进行，对文件数据分块
            FileStream fileStream = null;
            try
            {
                // The local file is opened only after SEND has gone out. If opening fails, the
                // socket is disposed part-way through the sync exchange and the exception text is
                // returned.
                fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e)
            {
                failMessage = "(PutFile)Open local file failed. " + e.Message;
                _logger.Error("(PutFile)Open local file failed. " + e.Message);
                eventSocket.Dispose();
                return false;
            }
            // Total size for progress reports, taken once before reading starts.
            uint dataTotalLength = (uint)fileStream.Length;
            uint dataReadLength = 0;
            // The file is sent in 4096-byte pieces. For example, a 10000-byte file gives reads of
            // 4096, 4096 and 1808, and then a read of 0 ends the loop. An empty file sends no DATA
            // at all and goes straight to DONE.
            byte[] fileBuffer = new byte[4096];
            int fileRecvData = 0;
            try
            {
                // The first read happens before the loop so that the loop condition can test
                // whether the last read returned any bytes; a read error here is reported with the
                // open-failure text.
                fileRecvData = fileStream.Read(fileBuffer, 0, 4096);
            }
            catch (Exception e)
            {
                failMessage = "(PutFile)Open local file failed. " + e.Message;
                _logger.Error("(PutFile)Open local file failed. " + e.Message);
                eventSocket.Dispose();
                fileStream.Close();
                return false;
            }
            while (0 < fileRecvData)
            {
                // Before each send, progress is asked with false as its third argument, but only
                // while PhoneModuleInterface.GetOpenedConnection returns null. Returning false
                // cancels without a failMessage.
                if (PhoneModuleInterface.GetOpenedConnection() == null)
                    if (progress != null)
                        if (!progress(dataTotalLength, dataReadLength, false))
                        {
                            eventSocket.Dispose();
                            fileStream.Close();
                            _logger.Error("(PutFile 2)PutFile: User canceled");
                            return false;
                        }
                // The try covers both building the DATA frame and sending it, so an exception from
                // either becomes a normal false return carrying the exception message.
                try
                {
                    buffer = AdbHelper.GetSyncDataBuffer(fileBuffer, fileRecvData);
                    // Data frames get a 30000 timeout instead of the 2000 used for the small
                    // requests.
                    result = eventSocket.Send2(buffer, 0, buffer.Length, 30000, ref actualReadCount);
                }
                catch (Exception e)
                {
                    failMessage = "(PutFile SyncData)EventSocket Send2 failed. " + e.Message;
                    _logger.Error("(PutFile SyncData)EventSocket Send2 failed. " + e.Message);
                    eventSocket.Dispose();
                    fileStream.Close();
                    return false;
                }

                if (result != 0)
                {
                    failMessage = "(PutFile SyncData)EventSocket Send2 failed. " + result;
                    _logger.Error("(PutFile SyncData)EventSocket Send2 failed. " + result);
                    eventSocket.Dispose();
                    fileStream.Close();
                    return false;
                }
                // The count advances only after a successful send, so the report with true as its
                // third argument tells progress how much has actually gone out. For example, after
                // the second 4096-byte chunk of the 10000-byte file it reports 8192 of 10000.
                dataReadLength += (uint)fileRecvData;
                if (progress != null)
                    if (!progress(dataTotalLength, dataReadLength, true))
                    {
                        eventSocket.Dispose();
                        fileStream.Close();
                        _logger.Error("(PutFile 2)PutFile: User canceled");
                        return false;
                    }
                try
                {
                    // Reads the next piece; a return of 0 at the end of the file ends the loop.
                    fileRecvData = fileStream.Read(fileBuffer, 0, 4096);
                }
                catch (Exception e)
                {
                    failMessage = "(PutFile)Open local file failed. " + e.Message;
                    _logger.Error("(PutFile)Open local file failed. " + e.Message);
                    eventSocket.Dispose();
                    fileStream.Close();
                    return false;
                }
            }
            // The local file is closed before DONE is sent, because all of its data has already
            // gone out.
            fileStream.Close();

            //7.用"DONE"和文件的修改时间(UNIX时间戳，4bytes)结束文件的发送
            buffer = AdbHelper.GetSyncDoneBuffer();
            // GetSyncDoneBuffer takes no arguments, so everything in the DONE frame comes from
            // inside AdbHelper and not from the local file.
            result = eventSocket.Send2(buffer, 0, buffer.Length, 30000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(PutFile SyncDone)EventSocket Send2 failed. " + result;
                _logger.Error("(PutFile SyncDone)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            //8.返回"OKAY"或者"FAIL"，经过HEX编码的长度，加上错误字符串。
            if (!ReceiveAdbOkay(eventSocket, 30000, out subMessage))
            {
                // This is the reply to the whole upload, waited for up to 30000; stage (4) in
                // failMessage marks a failure reported after DONE.
                if (subMessage != null)
                {
                    failMessage = "(4)PutFile failed. adb message=" + subMessage;
                    _logger.Error("(4)PutFile failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(4)PutFile failed. not available adb message.";
                    _logger.Error("(4)PutFile failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            return true;
        }

        /// <summary>
        /// Downloads remotePath to localPath with the sync protocol: transport, sync:, a STAT to
        /// learn mode and size, a RECV request, then DATA frames written to the local file until
        /// the STAT size has been received. On most failures failMessage holds a fixed user-facing
        /// text while the log records the detail; cancelling sets its own text.
        /// </summary>
        public bool GetFile(string serialnumber, string localPath, string remotePath, AdbFileTransportCallback progress, out string failMessage)
        {
            failMessage = "";
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "导出文件失败：遇到未知错误";
                _logger.Error("(GetFile)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "导出文件失败：遇到未知错误";
                _logger.Error("(GetFile host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "导出文件失败：遇到未知错误";
                    _logger.Error("(1)GetFile failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(1)GetFile failed. not available adb message.";
                    _logger.Error("(1)GetFile failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }

            buffer = AdbHelper.GetCommandLengthPrefixBuffer("sync:");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "导出文件失败：遇到未知错误";
                _logger.Error("(GetFile sync)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "导出文件失败：遇到未知错误";
                    _logger.Error("(2)GetFile failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "导出文件失败：遇到未知错误";
                    _logger.Error("(2)GetFile failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }

            buffer = AdbHelper.GetSyncStateBuffer(remotePath);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "导出文件失败：遇到未知错误";
                _logger.Error("(GetFile SyncState)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbStat(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "导出文件失败：遇到未知错误";
                    _logger.Error("(3)GetFile failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(3)GetFile failed. not available adb message.";
                    _logger.Error("(3)GetFile failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            // Reads the 12-byte stat body: mode, size and one more 4-byte field, each
            // little-endian.
            byte[] dataBuffer = new byte[12];
            result = eventSocket.Receive2(dataBuffer, 0, 12, 2000, ref readCount);
            if (result != 0)
            {
                failMessage = "导出文件失败：遇到未知错误";
                _logger.Error("(GetFile 1)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            //解析文件属性
            int mode = (dataBuffer[0] + (dataBuffer[1] << 8) + (dataBuffer[2] << 16) + (dataBuffer[3] << 24));
            uint size = 0;
            uint b4_0 = dataBuffer[4];
            uint b4_1 = dataBuffer[5];
            uint b4_2 = dataBuffer[6];
            uint b4_3 = dataBuffer[7];
            // The size is assembled little-endian as a uint. For example, bytes 00 10 00 00 give
            // 0x1000, which is 4096.
            size = (uint)(b4_0 + (b4_1 << 8) + (b4_2 << 16) + (b4_3 << 24));
            // A mode of 0 means the remote path was not found. The method returns false with
            // failMessage still empty and without creating the local file, since that file is
            // opened later.
            if (mode == 0)
            {
                eventSocket.Dispose();
                return false;
            }
            //开始传输
            buffer = AdbHelper.GetSyncRecvBuffer(remotePath);
            // RECV asks for the file contents; the frames that follow are read in the loop below.
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "导出文件失败：遇到未知错误";
                _logger.Error("(GetFile SyncRecv)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            FileStream fileStream = null;
            try
            {
                // FileMode.Create creates the file or truncates an existing one, so the local file
                // is written from its first byte.
                fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e)
            {
                failMessage = "导出文件失败：遇到未知错误";
                _logger.Error("(GetFile)Open local file failed. " + e.Message);
                eventSocket.Dispose();
                return false;
            }
            uint totalWholeFileLen = size;
            uint totalReadLength = 0;
            int recvByteCount = 0;
            // A 64 KiB buffer, reused both for the 8-byte frame headers and for payload pieces.
            byte[] dataRecvBuf = new byte[65536];
            // The loop ends by byte count against the STAT size rather than on a DONE frame. For
            // example, a zero-byte file never enters it and leaves an empty local file.
            while (totalReadLength < totalWholeFileLen)
            {
                // Each frame starts with an 8-byte header: DATA followed by the payload length.
                result = eventSocket.Receive2(dataRecvBuf, 0, 8, 10000, ref recvByteCount);
                if (result != 0)
                {
                    eventSocket.Dispose();
                    fileStream.Close();
                    failMessage = "导出文件失败：遇到未知错误";
                    _logger.Error("(GetFile 2)EventSocket Receive2 failed. " + result);
                    return false;
                }
                // Receive2 reporting fewer than 8 bytes is treated the same as a receive error.
                if (recvByteCount != 8)
                {
                    eventSocket.Dispose();
                    fileStream.Close();
                    failMessage = "导出文件失败：遇到未知错误";
                    _logger.Error("(GetFile)EventSocket Receive 'DATA' failed. Expect readCount 8 bytes, but " + recvByteCount + " readed");
                    return false;
                }
                // Any other 4-byte tag, a FAIL reply included, ends the download, and the tag's
                // bytes go to the log.
                if ((dataRecvBuf[0] != 'D') || (dataRecvBuf[1] != 'A') || (dataRecvBuf[2] != 'T') || (dataRecvBuf[3] != 'A'))
                {
                    eventSocket.Dispose();
                    fileStream.Close();
                    failMessage = "导出文件失败：遇到未知错误";
                    _logger.Error("(GetFile)EventSocket Receive 'DATA' failed. Readed is '" + (char)dataRecvBuf[0] + (char)dataRecvBuf[1] + (char)dataRecvBuf[2] + (char)dataRecvBuf[3] + "'");
                    return false;
                }
                int readFromMobile = 0;
                // The payload length is little-endian. For example, 00 00 01 00 gives 65536.
                readFromMobile += dataRecvBuf[4];
                readFromMobile += (dataRecvBuf[5] << 8);
                readFromMobile += (dataRecvBuf[6] << 16);
                readFromMobile += (dataRecvBuf[7] << 24);
                // A zero or negative length stops the loop early; the method then closes the file
                // and returns true with whatever has been written.
                if (readFromMobile <= 0)
                {
                    break;
                }
                // Payloads are read in pieces no larger than the buffer. For example, a stated
                // 70000 bytes is read as 65536 and then 4464, the second size coming from the
                // update after the write.
                int nMobileOneReadBlockReadTimes = System.Math.Min(readFromMobile, (int)dataRecvBuf.Length);
                int hasReadLen = 0;
                while (hasReadLen < readFromMobile)
                {
                    result = eventSocket.Receive2(dataRecvBuf, 0, nMobileOneReadBlockReadTimes, 10000, ref recvByteCount);
                    if (result != 0)
                    {
                        eventSocket.Dispose();
                        fileStream.Close();
                        failMessage = "导出文件失败：遇到未知错误";
                        _logger.Error("(GetFile Receive DATA payload)EventSocket Receive2 failed. " + result);
                        return false;
                    }
                    // Each piece must arrive whole; a shorter count fails the download.
                    if (recvByteCount != nMobileOneReadBlockReadTimes)
                    {
                        eventSocket.Dispose();
                        fileStream.Close();
                        failMessage = "导出文件失败：遇到未知错误";
                        _logger.Error("(GetFile)EventSocket Receive DATA payload failed. Expect " + nMobileOneReadBlockReadTimes + " bytes, readed " + recvByteCount + " bytes.");
                        return false;
                    }
                    try
                    {
                        fileStream.Write(dataRecvBuf, 0, recvByteCount);
                    }
                    catch (Exception e)
                    {
                        eventSocket.Dispose();
                        failMessage = "导出文件失败：遇到未知错误";
                        _logger.Error("(GetFile)write file failed. " + e.Message);
                        fileStream.Close();
                        return false;
                    }
                    hasReadLen += recvByteCount;
                    totalReadLength += (uint)recvByteCount;
                    recvByteCount = 0;
                    nMobileOneReadBlockReadTimes = System.Math.Min(readFromMobile - hasReadLen, (int)dataRecvBuf.Length);
                    // After every piece, progress receives the whole-file size and the running
                    // total, with false as its third argument. Returning false cancels and sets
                    // failMessage to the cancel text.
                    if (progress != null)
                        if (!progress(totalWholeFileLen, totalReadLength, false))
                        {
                            eventSocket.Dispose();
                            fileStream.Close();
                            failMessage = "用户取消";
                            _logger.Debug("(GetFile)GettFile: User canceled");
                            return false;
                        }
                }
            }
            fileStream.Close();
            eventSocket.Dispose();
            return true;
        }

        /// <summary>
        /// Reports whether remotePath exists and how large it is, using transport, sync:, a STAT
        /// request and a QUIT. A return of true means the exchange completed, whatever exists says;
        /// failures are only logged.
        /// </summary>
        public bool GetFileState(string serialnumber, string remotePath, out bool exists, out int length)
        {
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            exists = false;
            length = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(GetFileState)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(GetFileState)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("GetFile failed. adb message=" + subMessage);
                else
                    _logger.Error("GetFile failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            buffer = AdbHelper.GetCommandLengthPrefixBuffer("sync:");
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(GetFileState)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("GetFile failed. adb message=" + subMessage);
                else
                    _logger.Error("GetFile failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            buffer = AdbHelper.GetSyncStateBuffer(remotePath);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(GetFileState)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            // Reads the 4 reply bytes and the 12-byte body in one 16-byte receive instead of using
            // ReceiveAdbStat. A FAIL reply is therefore not decoded and fails the STAT check
            // below.
            byte[] dataBuffer = new byte[16];
            result = eventSocket.Receive2(dataBuffer, 0, 16, 5000, ref readCount);
            if (result != 0)
            {
                _logger.Error("(GetFileState)EventSocket Receive2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            string stat = Encoding.ASCII.GetString(dataBuffer, 0, 4);
            if (stat != "STAT")
            {
                _logger.Error("(GetFileState)(stat)Expect 'STAT', received " + stat);
                eventSocket.Dispose();
                return false;
            }

            // The layout matches GetFile, shifted by the 4 status bytes: mode comes from bytes 4
            // to 7 and size from 8 to 11, both little-endian. A mode of 0 gives exists false.
            int mode = (dataBuffer[4] + (dataBuffer[5] << 8) + (dataBuffer[6] << 16) + (dataBuffer[7] << 24));
            exists = (mode == 0 ? false : true);
            length = (dataBuffer[8] + (dataBuffer[9] << 8) + (dataBuffer[10] << 16) + (dataBuffer[11] << 24));

            // QUIT ends the sync session before the socket is disposed.
            buffer = AdbHelper.GetSyncQuitBuffer();
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(GetFileState)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            eventSocket.Dispose();
            return true;
        }

        /// <summary>
        /// Finds a remote path that does not exist yet by probing inputPath and then numbered
        /// variants with GetFileState. For example, /sdcard/a.txt is tried first, then
        /// /sdcard/a(1).txt, /sdcard/a(2).txt and so on, and the first free one goes to outputPath.
        /// </summary>
        public bool GenerateUniqueFileName(string serialNumber, string inputPath, out string outputPath)
        {
            int pos = 0;
            int pos2 = 0;
            string folderPath = null;
            string filename = null;
            string fileExtname = null;
            outputPath = null;

            pos = inputPath.LastIndexOf('/');
            // A path with no slash, or one ending in a slash, has no file name and is rejected.
            if (pos == -1 || pos == inputPath.Length - 1)
            {
                _logger.Error("(GenerateUniqueFileName)Illegal inputPath parameter, without filename. '" + inputPath + "'.");
                return false;
            }
            folderPath = inputPath.Substring(0, pos);

            // A dot counts as the extension separator only when it comes after the last slash and
            // is not the final character. For example, /d/.bashrc gives an empty name and the
            // extension bashrc, so its first variant is /d/(1).bashrc, while /d/a. keeps a. as the
            // name and becomes /d/a.(1).
            pos2 = inputPath.LastIndexOf('.');
            if (pos2 > pos && pos2 < inputPath.Length - 1)
            {
                filename = inputPath.Substring(pos + 1, pos2 - pos - 1);
                fileExtname = inputPath.Substring(pos2 + 1, inputPath.Length - pos2 - 1);
            }
            else
            {
                filename = inputPath.Substring(pos + 1, inputPath.Length - pos - 1);
            }

            bool exists = false;
            int length = 0;
            int maxTryTimes = 20;
            // The loop runs 19 times. It checks the original name and variants (1) to (18); the
            // (19) name is built on the last pass but never checked, and the method then returns
            // false.
            for (int i = 1; i < maxTryTimes; i++)
            {
                // Each probe opens and closes its own host connection, and a failed probe ends the
                // search at once.
                if (!GetFileState(serialNumber, inputPath, out exists, out length))
                {
                    _logger.Error("(GenerateUniqueFileName)GetFileState failed.");
                    return false;
                }
                if (!exists)
                {
                    outputPath = inputPath;
                    return true;
                }
                if (fileExtname != null)
                    inputPath = string.Format("{0}/{1}({2}).{3}", folderPath, filename, i, fileExtname);
                else
                    inputPath = string.Format("{0}/{1}({2})", folderPath, filename, i);
            }
            _logger.Error("(GenerateUniqueFileName)Try " + maxTryTimes + " times still cann't found an unqiue file name.");
            return false;
        }

        /// <summary>
        /// Deletes one remote file with a shell rm. Unlike the listing and install methods, this
        /// one reads the status with ReceiveAdbOkay after the command, so the captured text is only
        /// the command's output. Any output is taken as an error and returned in errorMessage.
        /// </summary>
        public bool RmFile(string serialnumber, string fileOnMobile, out string errorMessage)
        {
            errorMessage = "";
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(RmFile)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(RmFile)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("RmFile failed. adb message=" + subMessage);
                else
                    _logger.Error("RmFile failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            // The path is single-quoted so that spaces and shell metacharacters in it stay part of
            // one argument.
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:rm " + QuoteShellArgument(fileOnMobile));
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(RmFile)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("RmFile failed. adb message=" + subMessage);
                else
                    _logger.Error("RmFile failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            MemoryStream recvBuffer = new MemoryStream();
            // Waits up to 20000 for the shell to close the stream; ERR_REMOTECLOSED marks the
            // command as finished.
            result = eventSocket.ReceiveUtilClose2(recvBuffer, 20000, ref readCount);
            if (result != EventSocket.ERR_REMOTECLOSED)
            {
                _logger.Error("(RmFile)EventSocket ReceiveUtilClose2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            // Any output at all, even a warning, makes the call return false.
            if (readCount > 0)
            {
                string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                _logger.Error("(RmFile)" + ret);
                errorMessage = ret;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Has the device write a screenshot to targetFileOnMobile with screencap, using the same
        /// transport, status and output rules as RmFile; output is logged but not returned.
        /// </summary>
        public bool CommandMobileScreenShot(string serialnumber, string targetFileOnMobile)
        {
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(CommandMobileScreenShot)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(CommandMobileScreenShot)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("CommandMobileScreenShot failed. adb message=" + subMessage);
                else
                    _logger.Error("CommandMobileScreenShot failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            string cmd = "shell:/system/bin/screencap -p " + QuoteShellArgument(targetFileOnMobile);
            buffer = AdbHelper.GetCommandLengthPrefixBuffer(cmd);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(CommandMobileScreenShot)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("CommandMobileScreenShot failed. adb message=" + subMessage);
                else
                    _logger.Error("CommandMobileScreenShot failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            MemoryStream recvBuffer = new MemoryStream();
            result = eventSocket.ReceiveUtilClose2(recvBuffer, 20000, ref readCount);
            if (result != EventSocket.ERR_REMOTECLOSED)
            {
                _logger.Error("(CommandMobileScreenShot)EventSocket ReceiveUtilClose2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            if (readCount > 0)
            {
                string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                _logger.Error("(CommandMobileScreenShot)" + ret);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes a remote directory tree with rm -r, with the same rule as RmFile that any output
        /// means failure.
        /// </summary>
        public bool RmDirectoryAndSubFiles(string serialnumber, string folderPathOnMobile, out string errorMessage)
        {
            errorMessage = "";
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(RmDirectoryAndSubFiles)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(RmDirectoryAndSubFiles)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("RmDirectoryAndSubFiles failed. adb message=" + subMessage);
                else
                    _logger.Error("RmDirectoryAndSubFiles failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            string cmd = "shell:rm -r " + QuoteShellArgument(folderPathOnMobile);
            buffer = AdbHelper.GetCommandLengthPrefixBuffer(cmd);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(RmDirectoryAndSubFiles)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("RmDirectoryAndSubFiles failed. adb message=" + subMessage);
                else
                    _logger.Error("RmDirectoryAndSubFiles failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            MemoryStream recvBuffer = new MemoryStream();
            result = eventSocket.ReceiveUtilClose2(recvBuffer, 20000, ref readCount);
            if (result != EventSocket.ERR_REMOTECLOSED)
            {
                _logger.Error("(RmDirectoryAndSubFiles)EventSocket ReceiveUtilClose2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            if (readCount > 0)
            {
                string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                _logger.Error("(RmDirectoryAndSubFiles)" + ret);
                errorMessage = ret;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renames or moves a remote path with mv; failure text goes only to the log.
        /// </summary>
        public bool Move(string serialnumber, string OriginalName, string NewName)
        {
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(Move)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(Move)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("Move failed. adb message=" + subMessage);
                else
                    _logger.Error("Move failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            // The two paths are quoted separately, so each stays one argument even when it
            // contains spaces.
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:mv " + QuoteShellArgument(OriginalName) + " " + QuoteShellArgument(NewName));
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(Move)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("Move failed. adb message=" + subMessage);
                else
                    _logger.Error("Move failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            MemoryStream recvBuffer = new MemoryStream();
            result = eventSocket.ReceiveUtilClose2(recvBuffer, 20000, ref readCount);
            if (result != EventSocket.ERR_REMOTECLOSED)
            {
                _logger.Error("(Move)EventSocket ReceiveUtilClose2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            if (readCount > 0)
            {
                string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                _logger.Error("(Move)" + ret);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies a remote path recursively with cp -r. Any output counts as failure, and
        /// errorMessage then holds one of two fixed texts, chosen by whether the output contains No
        /// space left on device.
        /// </summary>
        public bool Copy(string serialnumber, string OriginalName, string NewName, out string errorMessage)
        {
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;
            errorMessage = "";
            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(Copy)EventSocket Connect failed.");
                eventSocket.Dispose();
                errorMessage = "EventSocket Connect failed.";
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(Copy)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                errorMessage = "EventSocket Connect failed.";
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    errorMessage = "Copy failed." + subMessage;
                    _logger.Error("Copy failed. adb message=" + subMessage);
                }
                else
                {
                    errorMessage = "Copy failed. not available adb message.";
                    _logger.Error("Copy failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }

            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:cp -r " + QuoteShellArgument(OriginalName) + " " + QuoteShellArgument(NewName));
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                errorMessage = "EventSocket Connect failed.";
                _logger.Error("(Copy)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    errorMessage = "Copy failed." + subMessage;
                    _logger.Error("Copy failed. adb message=" + subMessage);
                }
                else
                {
                    errorMessage = "Copy failed.not available adb message.";
                    _logger.Error("Copy failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }

            MemoryStream recvBuffer = new MemoryStream();
            // Passes -1 as the timeout here, unlike the fixed values used elsewhere.
            result = eventSocket.ReceiveUtilClose2(recvBuffer, -1, ref readCount);
            if (result != EventSocket.ERR_REMOTECLOSED)
            {
                errorMessage = "EventSocket Connect failed.";
                _logger.Error("(Copy)EventSocket ReceiveUtilClose2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            if (readCount > 0)
            {
                // Decoded as UTF-8, unlike the ASCII decodes elsewhere, so non-ASCII file names in
                // the output keep their characters in the log; the phrase test that follows is
                // case-sensitive.
                string ret = System.Text.Encoding.UTF8.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                _logger.Error("(Copy)" + ret);
                if (ret.Contains("No space left on device"))
                {
                    errorMessage = "粘贴失败：存储卡存储空间不足";
                }
                else
                {
                    errorMessage = "粘贴失败";
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the ro.build.version.ota property through GetProperty.
        /// </summary>
        public bool GetOTAInfo(string serialnumber, out string verOTA)
        {
            verOTA = null;
            return GetProperty(serialnumber, "ro.build.version.ota", out verOTA);
        }

        /// <summary>
        /// Reads one system property by name, using the same transport, getprop and single-line
        /// sequence as ReadMobileBrand; failures are only logged.
        /// </summary>
        private bool GetProperty(string serialnumber, string propName, out string propValue)
        {
            propValue = null;
            if (string.IsNullOrEmpty(propName)) throw new ArgumentException("Cannot call getprop with empty property name!");
            // The name goes into the shell command unquoted, so a space would split it into extra
            // getprop arguments. Such names, and empty ones, are refused with an exception rather
            // than a false return.
            if (propName.IndexOf(" ") >= 0) throw new ArgumentException("Cannot contains space in property name!");

            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("(1)GetProperty failed. adb message=" + subMessage);
                else
                    _logger.Error("(1)GetProperty failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:getprop " + propName);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(shell:command)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("(2)GetProperty failed. adb message=" + subMessage);
                else
                    _logger.Error("(2)GetProperty failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }
            byte[] buffer2 = new byte[256];
            // Waits up to 3000 for the property line, as ReadMobileBrand does.
            result = eventSocket.ReceiveUtilNewline2(buffer2, 3000, ref readCount);
            if (result != 0)
            {
                _logger.Error("EventSocket ReceiveUtilNewline2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            propValue = Encoding.ASCII.GetString(buffer2, 0, readCount - 2);  // substrcut the last "\r\n"
            return true;
        }

        /// <summary>
        /// Creates one remote directory with mkdir, with the same rule as RmFile that any output
        /// means failure. Slashes are normalised first: parent /sdcard and name New give
        /// /sdcard/New/, and a parent that already ends in a slash gets no second one.
        /// </summary>
        public bool MakeDirectory(string serialnumber, string parentDirectory, string dirName)
        {
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            // An empty parent gives LastIndexOf -1 and Length-1 -1, so no slash is added and the
            // path becomes dirName plus a trailing slash.
            if (parentDirectory.LastIndexOf("/") != parentDirectory.Length - 1)
                parentDirectory += "/";
            string folderPath = parentDirectory + dirName;
            if (folderPath.LastIndexOf("/") != folderPath.Length - 1)
                folderPath += "/";

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(MakeDirectory)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(MakeDirectory)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("MakeDirectory failed. adb message=" + subMessage);
                else
                    _logger.Error("MakeDirectory failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }
            string cmd = "shell:mkdir " + QuoteShellArgument(folderPath);
            buffer = AdbHelper.GetCommandLengthPrefixBuffer(cmd);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(MakeDirectory)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("MakeDirectory failed. adb message=" + subMessage);
                else
                    _logger.Error("MakeDirectory failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            MemoryStream recvBuffer = new MemoryStream();
            result = eventSocket.ReceiveUtilClose2(recvBuffer, 20000, ref readCount);
            if (result != EventSocket.ERR_REMOTECLOSED)
            {
                _logger.Error("(MakeDirectory)EventSocket ReceiveUtilClose2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            eventSocket.Dispose();
            if (readCount > 0)
            {
                string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                _logger.Error("(MakeDirectory)" + ret);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uninstalls a package with pm uninstall and reads all output until the device closes the
        /// stream. No status is read first, so the status bytes are part of the text, and success
        /// is decided only by Success appearing in it.
        /// </summary>
        public bool UninstallPackage(string serialnumber, string packageName)
        {
            int actualReadCount = 0;
            int readCount = 0;
            int result = 0;

            EventSocket eventSocket = new EventSocket ();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(UninstallApp)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(UninstallApp)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage = null;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                    _logger.Error("UninstallApp failed. adb message=" + subMessage);
                else
                    _logger.Error("UninstallApp failed. not available adb message.");
                eventSocket.Dispose();
                return false;
            }

            // The package name is quoted the same way as the paths in the other shell commands.
            buffer = AdbHelper.GetCommandLengthPrefixBuffer("shell:pm uninstall " + QuoteShellArgument(packageName));
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(UninstallApp)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            using (MemoryStream recvBuffer = new MemoryStream())
            {
                // Waits up to 400000 for the device to close the stream, far longer than the other
                // shell calls.
                result = eventSocket.ReceiveUtilClose2(recvBuffer, 400000, ref readCount);
                if (result != EventSocket.ERR_REMOTECLOSED)
                {
                    _logger.Error("(UninstallApp)EventSocket ReceiveUtilClose2 failed. " + result);
                    eventSocket.Dispose();
                    return false;
                }

                // Empty output and output without Success both return false, and the socket is
                // disposed on both paths.
                if (readCount > 0)
                {
                    eventSocket.Dispose();
                    string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                    if (ret.IndexOf("Success") >= 0)
                        return true;
                    else
                    {
                        _logger.Error("(UninstallApp)Unexpect result - without 'Success', received_string=" + ret);
                        return false;
                    }
                }
                else
                {
                    _logger.Error("(UninstallApp)EventSocket ReceiveUtilClose2 with no data.");
                    eventSocket.Dispose();
                    return false;
                }
            }
        }

        /// <summary>
        /// Installs an APK that is already on the device with pm install and maps the result to
        /// InstallError. errorCode starts as INSTALL_FAILED_UNKNOWN and becomes INSTALL_SUCCEEDED
        /// only when the output contains Success. On a failed install that produced output,
        /// failMessage carries the raw output.
        /// </summary>
        public bool InstallPackage(string serialnumber, string pathOnMobile, InstallLocation location, bool coverInstall, out InstallError errorCode, out string failMessage)
        {
            errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
            failMessage = null;
            int actualReadCount = 0;
            int readCount = 0;
            int result;

            EventSocket eventSocket = new EventSocket();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                failMessage = "(InstallApp)EventSocket Connect failed.";
                _logger.Error("(InstallApp)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(InstallApp host:transport)EventSocket Send2 failed. " + result;
                _logger.Error("(InstallApp host:transport)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    failMessage = "(1)InstallApp failed. adb message=" + subMessage;
                    _logger.Error("(1)InstallApp failed. adb message=" + subMessage);
                }
                else
                {
                    failMessage = "(1)InstallApp failed. not available adb message.";
                    _logger.Error("(1)InstallApp failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }

            // -r is added for coverInstall, then -f for Internal or -s for External; any other
            // location adds neither. For example, coverInstall true, Internal and
            // /data/local/tmp/a.apk give shell:pm install -r -f '/data/local/tmp/a.apk'.
            StringBuilder sb = new StringBuilder("shell:pm install ");
            if (coverInstall)
                sb.Append("-r ");
            if (location == InstallLocation.Internal)
                sb.Append("-f ");
            else if (location == InstallLocation.External)
                sb.Append("-s ");
            sb.Append(QuoteShellArgument(pathOnMobile));
            buffer = AdbHelper.GetCommandLengthPrefixBuffer(sb.ToString());
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                failMessage = "(InstallApp shell:command)EventSocket Send2 failed. " + result;
                _logger.Error("(InstallApp shell:command)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            using (MemoryStream recvBuffer = new MemoryStream())
            {
                // Waits up to 120000 for the device to close the output stream.
                result = eventSocket.ReceiveUtilClose2(recvBuffer, 120000, ref readCount);
                if (result != EventSocket.ERR_REMOTECLOSED)
                {
                    failMessage = "(InstallApp)EventSocket ReceiveUtilClose2 failed. " + result;
                    _logger.Error("(InstallApp)EventSocket ReceiveUtilClose2 failed. " + result);
                    eventSocket.Dispose();
                    return false;
                }

                if (readCount > 0)
                {
                    string ret = Encoding.ASCII.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                    eventSocket.Dispose();
                    // As with uninstall, the unconsumed status bytes sit at the start of the text,
                    // which the substring search ignores.
                    if (ret.IndexOf("Success") >= 0)
                    {
                        errorCode = InstallError.INSTALL_SUCCEEDED;
                        return true;
                    }
                    else
                    {
                        _logger.Error("(InstallApp)Without Success, the received_string=" + ret);
                        errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
                        // The text between the first [ and the first ], when the ] comes later, is
                        // taken as an InstallError member name. For example, Failure [X] gives X,
                        // which Enum.Parse maps case-sensitively to the member named X or else
                        // throws, and the catch then falls back to INSTALL_FAILED_UNKNOWN.
                        // Enum.Parse also accepts a plain number, which becomes that enum value.
                        int pos = ret.IndexOf("[");
                        int pos2 = ret.IndexOf("]");
                        if (pos >= 0 && pos2 > pos)
                        {
                            string errorstring = ret.Substring(pos + 1, pos2 - pos - 1);
                            try
                            {
                                errorCode = (InstallError)Enum.Parse(typeof(InstallError), errorstring);
                            }
                            catch
                            {
                                errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
                            }
                        }
                        failMessage = "Install failed:" + ret;
                        return false;
                    }
                }
                else
                {
                    errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
                    failMessage = "(InstallApp)EventSocket ReceiveUtilClose2 with no data." + errorCode;
                    _logger.Error("(InstallApp)EventSocket ReceiveUtilClose2 with no data.");
                    eventSocket.Dispose();
                    return false;
                }
            }
        }

        /// <summary>
        /// Lists a remote directory with ls -l and returns each output line in dirList. The status
        /// bytes are not read separately, so the output starts with them and they are stripped
        /// before splitting. Output containing one of the known error texts returns false, with the
        /// raw output in error.
        /// </summary>
        public bool ListDirectory(string serialnumber, string curDirectory, out List<string> dirList, out string error)
        {
            // dirList is created at the start, so callers get an empty list rather than null on
            // failure.
            dirList = new List<string>();
            error = string.Empty;
            int actualReadCount = 0;
            int readCount = 0;
            int result;

            EventSocket eventSocket = new EventSocket();
            if (!eventSocket.Connect("127.0.0.1", _port))
            {
                _logger.Error("(ListDirectory)EventSocket Connect failed.");
                eventSocket.Dispose();
                return false;
            }

            byte[] buffer = AdbHelper.GetCommandLengthPrefixBuffer("host:transport:" + serialnumber);
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(ListDirectory)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }
            string subMessage;
            if (!ReceiveAdbOkay(eventSocket, 2000, out subMessage))
            {
                if (subMessage != null)
                {
                    _logger.Error("ListDirectory failed. adb message=" + subMessage);
                }
                else
                {
                    _logger.Error("ListDirectory failed. not available adb message.");
                }
                eventSocket.Dispose();
                return false;
            }
            // For example, /sdcard becomes /sdcard/ before it is quoted.
            if (!curDirectory.EndsWith("/"))
                curDirectory += "/";
            StringBuilder sb = new StringBuilder("shell:ls -l " + QuoteShellArgument(curDirectory));
            buffer = AdbHelper.GetCommandLengthPrefixBuffer(sb.ToString());
            result = eventSocket.Send2(buffer, 0, buffer.Length, 2000, ref actualReadCount);
            if (result != 0)
            {
                _logger.Error("(ListDirectory)EventSocket Send2 failed. " + result);
                eventSocket.Dispose();
                return false;
            }

            using (MemoryStream recvBuffer = new MemoryStream())
            {
                result = eventSocket.ReceiveUtilClose2(recvBuffer, 120000, ref readCount);
                if (result != EventSocket.ERR_REMOTECLOSED)
                {
                    _logger.Error("(ListDirectory)EventSocket ReceiveUtilClose2 failed. " + result);
                    eventSocket.Dispose();
                    return false;
                }

                if (readCount > 0)
                {
                    string ret = Encoding.UTF8.GetString(recvBuffer.GetBuffer(), 0, (int)readCount);
                    eventSocket.Dispose();
                    // Success needs OKAY somewhere in the output and none of the three listed
                    // error phrases; the phrases are matched as exact, case-sensitive text.
                    if (ret.Contains("OKAY") && !ret.Contains("No such file or directory") && !ret.Contains("no closing quote") && !ret.Contains("opendir failed, Permission denied"))
                    {
                        // Drops the first 4 characters, which are the status bytes at the start of
                        // the text.
                        string dirs = ret.Substring(4);
                        int index = dirs.IndexOf("\r\n");
                        // Splits on CRLF and stops at the first empty line or at a tail with no
                        // CRLF, and neither of those is added. For example, OKAY x CRLF y CRLF,
                        // with no spaces, gives x and y. The first line after the status is kept
                        // as an entry, whatever it holds.
                        while (index > 0)
                        {
                            string dir = dirs.Substring(0, index);
                            dirList.Add(dir);
                            dirs = dirs.Substring(index + 2);
                            index = dirs.IndexOf("\r\n");
                        }
                        return true;
                    }
                    else
                    {
                        error = ret;
                        _logger.Error("(ListDirectory)Without Success, the received_string=" + ret);
                        return false;
                    }
                }
                else
                {

                    _logger.Error("(ListDirectory)EventSocket ReceiveUtilClose2 with no data.");
                    eventSocket.Dispose();
                    return false;
                }
            }
        }
    }
}
