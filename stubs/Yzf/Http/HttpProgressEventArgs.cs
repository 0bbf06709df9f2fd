// Stand-in for Yzf.Http.HttpProgressEventArgs of the vendor's Yzf.Http library (not served by any registry).
using System;

namespace Yzf.Http
{
    public class HttpProgressEventArgs : EventArgs
    {
        public HttpProgressEventArgs(int percent)
        {
            Percent = percent;
        }

        public int Percent { get; private set; }
    }
}
