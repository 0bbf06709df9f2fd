using System;
using System.Collections.Generic;
using Elvidor.Backup;

namespace Elvidor.Phone
{
    public class ContactListEventArgs : EventArgs
    {
        public ContactListEventArgs(IList<Contact> contacts, IList<ContactGroup> groups)
        {
            this.Contacts = contacts;
            this.Groups = groups;
        }

        public IList<Contact> Contacts { get; private set; }
        public IList<ContactGroup> Groups { get; private set; }
    }
}
