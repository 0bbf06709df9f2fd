using System.Collections.Generic;
using Elvidor.Backup;
using Elvidor.PhoneManagementCenter.Internel;
using Xunit;

namespace Elvidor.Tests
{
    public class SmsHelperTests
    {
        private static Contact NewContact(string first, string middle, string last, string suffix, params string[] numbers)
        {
            var contact = new Contact();
            var name = new ContactDataItem(contact) { NameFirstName = first };
            // Entires 2, 4 and 5 hold last, middle and suffix. The expected names show the joining
            // order: Chinese names last-first with no spaces, others first middle last suffix with
            // spaces.
            name.Entires[2] = last;
            name.Entires[4] = middle;
            name.Entires[5] = suffix;
            contact.Names.Add(name);
            foreach (var number in numbers)
            {
                contact.Phones.Add(new ContactDataItem(contact) { PhoneNumber = number });
            }
            return contact;
        }

        [Fact]
        public void ShowsTheSendersNameForItsNumberWithOrWithoutPrefix()
        {
            var contacts = new List<Contact> { NewContact("三", "", "张", null, "13800138000"), NewContact("John", "Q", "Smith", "Jr", "+8613900139000") };

            Assert.Equal("张三", SmsHelper.GetNameByNumber(contacts, "+8613800138000"));
            // A prefix in front of the stored number still matches it.
            Assert.Equal("张三", SmsHelper.GetNameByNumber(contacts, "1259313800138000"));
            Assert.Equal("John Q Smith Jr", SmsHelper.GetNameByNumber(contacts, "13900139000"));
            // An unknown number, or no contact list at all, gives the number itself back.
            Assert.Equal("10086", SmsHelper.GetNameByNumber(contacts, "10086"));
            Assert.Equal("10086", SmsHelper.GetNameByNumber(null, "10086"));
        }

        [Fact]
        public void EscapesMessageTextForTheConversationPage()
        {
            // < > " & ' and \ become numeric entities, and the & of those entities is not escaped
            // again. The \r\n comes out as two spaces.
            Assert.Equal("a&#60;b&#62; &#34;c&#34; &#38; d&#39;s&#92;  e", SmsHelper.FormatMsg("a<b> \"c\" & d's\\\r\ne"));
        }
    }
}
