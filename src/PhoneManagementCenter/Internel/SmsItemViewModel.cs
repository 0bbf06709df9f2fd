using Elvidor.Business;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// Wraps an SmsItemModel for binding and forwards Name, PhoneNumber, SmsCount and LastMessage
    /// to it. IsExist and Selected live only in this view model.
    /// </summary>
    public class SmsItemViewModel : EntityModelBase
    {
        SmsItemModel _smsItemModel;
        private bool _isExist;
        private bool _isSelected;

        public SmsItemViewModel(SmsItemModel smsItemModel)
        {
            this._smsItemModel = smsItemModel;
        }

        public string Name
        {
            get { return _smsItemModel.Name; }
            // Setting an equal value returns early, so no notification is raised.
            set
            {
                if (value == _smsItemModel.Name)
                    return;

                _smsItemModel.Name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string PhoneNumber
        {
            get { return _smsItemModel.PhoneNumber; }
            // This setter writes through to the model but raises no property-change notification,
            // so bindings do not refresh on it.
            set
            {
                if (value == _smsItemModel.PhoneNumber)
                    return;

                _smsItemModel.PhoneNumber = value;
            }

        }

        public int SmsCount
        {
            get { return _smsItemModel.SmsCount; }
            set
            {
                if (value == _smsItemModel.SmsCount)
                    return;

                _smsItemModel.SmsCount = value; RaisePropertyChanged("SmsCount");
            }
        }

        public string LastMessage
        {
            get { return _smsItemModel.LastMessage; }
            set
            {
                if (value == _smsItemModel.LastMessage)
                    return;

                _smsItemModel.LastMessage = value; RaisePropertyChanged("LastMessage");
            }
        }
        /// <summary>
        /// Kept in its own field and not read from or written to the wrapped model's IsExist.
        /// </summary>
        public bool IsExist
        {
            get { return this._isExist; }
            set
            {
                if (this._isExist != value)
                {
                    this._isExist = value;
                    RaisePropertyChanged("IsExist");
                }
            }
        }

        public bool Selected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                if (this._isSelected != value)
                {
                    this._isSelected = value;
                    RaisePropertyChanged("Selected");
                }
            }
        }
    }
}
