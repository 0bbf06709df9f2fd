/*
 * Wraps one backup contact as a bindable list row and derives its display text once, in the
 * constructor. The name comes from SmsHelper.GetFullName when the contact has any names. The first
 * two phone numbers are stored, together with a combined PhoneNumber string. Each display property
 * raises a change notification under its own name only when the new value differs, while
 * PhoneContactEntity keeps the underlying contact without notifying.
 */
using System;
using System.Linq;
using Elvidor.Business;
using Elvidor.Helper;
using log4net;
using Elvidor.Phone;
using Elvidor.Backup;

namespace Elvidor.PhoneManagementCenter.Internel
{
    //联系人信息

    public class ContactItem : EntityModelBase
    {
        private string _contactName="";
        private string _fristPhoneNumber="";
        private string _secondPhoneNumber="";
        private string _phoneNumber = "";
        private Backup.Contact _phoneContactEntity;
        private string _fristPhoneNumAttribution;
        private bool _isSelected;

        public ContactItem(Backup.Contact contact)
        {
            // The loop acts only at index 0, so the name is computed once when at least one name
            // exists and stays empty otherwise.
            for (int index = 0; index < contact.Names.Count(); ++index)
            {
                if (index == 0)
                {
                    _contactName = SmsHelper.GetFullName(contact);
                }
            }
            // Only the first two phones are used: phones A and B give FristPhoneNumber A,
            // SecondPhoneNumber B and PhoneNumber "A, B". A single phone gives just "A", and a
            // third or later phone is ignored.
            for (int index = 0; index < contact.Phones.Count(); ++index)
            {
                if (index == 0)
                {
                    this._fristPhoneNumber = contact.Phones[index].PhoneNumber;
                    // Goes through the property setter, so a PropertyChanged notification is
                    // raised during construction.
                    PhoneNumber = this._fristPhoneNumber;
                }
                if (index == 1)
                {
                    this._secondPhoneNumber = contact.Phones[index].PhoneNumber;
                    this.PhoneNumber = this._fristPhoneNumber + ", " + this._secondPhoneNumber;
                } 
            }

            // Attribution starts empty until a value is assigned through FristPhoneNumAttribution.
            this._fristPhoneNumAttribution = "";
            this._phoneContactEntity = contact;

        } 

        /// <summary>
        /// Holds the source contact; unlike the other properties, its setter raises no change
        /// notification.
        /// </summary>
        public Backup.Contact PhoneContactEntity
        {
            get
            {
                return _phoneContactEntity;
            }
            set
            {
                if (this._phoneContactEntity != value)
                {
                    this._phoneContactEntity = value;
                }
            } 
        }

        public string ContactName
        {
            get
            {
                return this._contactName;
            }
            set
            {
                if ( this._contactName != value )
                {
                    this._contactName = value;
                    this.RaisePropertyChanged("ContactName");
                }
            }
        }

        public string FristPhoneNumber
        {
            get
            {
                return this._fristPhoneNumber;
            }
            set
            {
                if (this._fristPhoneNumber != value)
                {
                    this._fristPhoneNumber = value;
                    this.RaisePropertyChanged("FristPhoneNumber");
                }
            }
        }

        public string SecondPhoneNumber
        {
            get
            {
                return this._secondPhoneNumber;
            }
            set
            {
                if (this._secondPhoneNumber != value)
                {
                    this._secondPhoneNumber = value;
                    this.RaisePropertyChanged("SecondPhoneNumber");
                }
            }
        }

        /// <summary>
        /// Combined text of up to two numbers built in the constructor; setting FristPhoneNumber or
        /// SecondPhoneNumber later does not rebuild it.
        /// </summary>
        public string PhoneNumber
        {
            get
            {
                return this._phoneNumber;
            }
            set
            {
                if (this._phoneNumber != value)
                {
                    this._phoneNumber = value;
                    this.RaisePropertyChanged("PhoneNumber");
                }
            }
        }

        public string FristPhoneNumAttribution
        {
            get
            {
                return this._fristPhoneNumAttribution;
            }
            set
            {
                if (this._fristPhoneNumAttribution != value)
                {
                    this._fristPhoneNumAttribution = value;
                    this.RaisePropertyChanged("FristPhoneNumAttribution");
                }
            }
        }

        /// <summary>
        /// Row selection state; assigning the same value again raises no notification.
        /// </summary>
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
                    this.RaisePropertyChanged("Selected");
                }
            }
        }
    }
}
