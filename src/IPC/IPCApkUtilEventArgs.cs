/*
 * Carries the text that followed the installer prefix of a pipe message to IPCApkUtilEvent.
 */
namespace Elvidor.IPC
{
    public class IPCApkUtilEventArgs : System.EventArgs
    {
        public string Data
        {
            get { return _data; }
        }

        public IPCApkUtilEventArgs(string data)
        {
            _data = data;
        }

        private string _data;
    }
}
