/*
 * Backs the close-tip dialog with one bindable flag, DirectlyClose, read from the user profile at
 * construction and written back by the dialog's OK handler. The setter notifies bindings only on
 * an actual change, and Dispose runs CancelSubscribes once.
 */
using log4net;
using Elvidor.Business;
using Elvidor.Config;

namespace Elvidor
{
    class CloseTipDataContext : ModelBase
    {
        private bool _directlyClose;
        private bool _disposed = false;
        public bool DirectlyClose
        {
            get
            {
                return this._directlyClose;
            }
            set
            {
                if (value != this._directlyClose)
                {
                    this._directlyClose = value;
                    this.RaisePropertyChanged("DirectlyClose");
                }
            }
        }
        

        public CloseTipDataContext()
        {
            UserProfile userProfile = ConfigService.UserProfile;
            // Writing the field directly means construction raises no change notification.
            this._directlyClose = userProfile.GetDirectlyClose();
        }


        protected override void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            this.CancelSubscribes();
            this._disposed = true;
        }

        public override void CancelSubscribes()
        {
        }
    }
}
