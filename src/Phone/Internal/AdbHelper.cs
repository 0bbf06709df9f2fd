using System;
using System.Text;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// ADB主机协议的消息：服务请求（"%04x"长度+文本）和
    /// sync请求（4个字母的标识+小端32位数值+数据）。
    /// </summary>
    static class AdbHelper
    {
        private const int kRegularFile0644 = 0x81A4;  // S_IFREG | 0644，SEND时给出的文件模式

        public static byte[] GetCommandLengthPrefixBuffer(string command)
        {
            byte[] text = Encoding.UTF8.GetBytes(command);
            byte[] buffer = new byte[4 + text.Length];
            Encoding.ASCII.GetBytes(text.Length.ToString("x4"), 0, 4, buffer, 0);
            Buffer.BlockCopy(text, 0, buffer, 4, text.Length);
            return buffer;
        }

        public static byte[] GetSyncStateBuffer(string remotePath)
        {
            return GetSyncPathBuffer("STAT", remotePath);
        }

        public static byte[] GetSyncSendBuffer(string remotePath)
        {
            return GetSyncPathBuffer("SEND", remotePath + "," + kRegularFile0644);
        }

        public static byte[] GetSyncRecvBuffer(string remotePath)
        {
            return GetSyncPathBuffer("RECV", remotePath);
        }

        public static byte[] GetSyncDataBuffer(byte[] data, int count)
        {
            return GetSyncBuffer("DATA", count, data, count);
        }

        public static byte[] GetSyncDoneBuffer()
        {
            int mtime = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return GetSyncBuffer("DONE", mtime, null, 0);
        }

        public static byte[] GetSyncQuitBuffer()
        {
            return GetSyncBuffer("QUIT", 0, null, 0);
        }

        private static byte[] GetSyncPathBuffer(string id, string path)
        {
            byte[] text = Encoding.UTF8.GetBytes(path);
            return GetSyncBuffer(id, text.Length, text, text.Length);
        }

        private static byte[] GetSyncBuffer(string id, int value, byte[] data, int count)
        {
            byte[] buffer = new byte[8 + count];
            Encoding.ASCII.GetBytes(id, 0, 4, buffer, 0);
            buffer[4] = (byte)value;
            buffer[5] = (byte)(value >> 8);
            buffer[6] = (byte)(value >> 16);
            buffer[7] = (byte)(value >> 24);
            if (count > 0)
                Buffer.BlockCopy(data, 0, buffer, 8, count);
            return buffer;
        }
    }
}
