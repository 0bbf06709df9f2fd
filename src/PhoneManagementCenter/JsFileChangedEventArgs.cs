/*
 * Event data pairing a JsChangeFlag with a string; both are set only by the constructor, since the
 * property setters are private.
 */
using System;

namespace Elvidor.PhoneManagementCenter
{
    public class JsFileChangedEventArgs : EventArgs
    {
        public JsFileChangedEventArgs(JsChangeFlag flag, string value)
        {
            this.Flag = flag;
            this.Params = value;           
        }

        public JsChangeFlag Flag
        {
            get;
            private set;
        }


        /// <summary>
        /// Holds the constructor's value argument unchanged, including null, because the
        /// constructor does no checking.
        /// </summary>
        public string Params
        {
            get;
            private set;
        }
    }
}
