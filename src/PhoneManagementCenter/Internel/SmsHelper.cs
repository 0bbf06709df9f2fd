/*
 * Helpers for turning SMS data into display text: they convert a millisecond timestamp, escape
 * special characters in message bodies, build a contact's full name, and resolve a phone number to
 * a contact name by trying several prefixed and unprefixed forms. A small model class holds one
 * conversation row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elvidor.Backup;

namespace Elvidor.PhoneManagementCenter.Internel
{
	public class SmsHelper
	{
		private const string str86 = "+86";
		private const string str12593 = "12593";
		private const string str12520 = "12520";

		/// <summary>
		/// Treats time as milliseconds after 1970-01-01 08:00; for example, 1000 gives 08:00:01 on
		/// that day.
		/// </summary>
		public static DateTime ConvertTime(long time)
		{
			DateTime date1 = new DateTime(1970, 1, 1, 8, 0, 0);
			return new DateTime(time * 10000 + date1.Ticks);
		}

		private static Elvidor.Backup.Contact GetContactByNumber(List<Elvidor.Backup.Contact> _contactList, string number)
		{
			// Pairs each contact with each of its phones and returns the first contact in list
			// order whose number matches, ignoring case, or null.
			return _contactList.SelectMany(contact => contact.Phones, (contact, phone) =>
				{
					return new
					{
						contact = contact,
						phone = phone
					};
				}).Where(a =>
					{
						return string.Compare(a.phone.PhoneNumber, number, true) == 0;
					}).Select(a =>
					{
						return a.contact;
					}).FirstOrDefault() as Elvidor.Backup.Contact;
		}

		/// <summary>
		/// Carriage returns are dropped, each line feed becomes two spaces, and each listed symbol
		/// becomes a numeric entity, so a"b turns into a&amp;#34;b.
		/// </summary>
		public static string FormatMsg(string text)
		{
			StringBuilder stringBuilder = new StringBuilder(text);
			stringBuilder.Replace("\r", "");
			stringBuilder.Replace("\n", "  ");
			int index = 0;

			while (index < stringBuilder.Length)
			{
				char spChar = stringBuilder[index];

				switch (spChar)
				{
					case '"':
						// The symbol is overwritten with ';' and the entity head is inserted
						// before it; skipping 5 characters steps past the whole entity, so its own
						// '&' is not escaped again.
						stringBuilder[index] = ';';
						stringBuilder.Insert(index, "&#34");
						index += 5;
						break;
					case '&':
						stringBuilder[index] = ';';
						stringBuilder.Insert(index, "&#38");
						index += 5;
						break;
					case '\'':
						stringBuilder[index] = ';';
						stringBuilder.Insert(index, "&#39");
						index += 5;
						break;
					case '\\':
						stringBuilder[index] = ';';
						stringBuilder.Insert(index, "&#92");
						index += 5;
						break;
					case '<':
						stringBuilder[index] = ';';
						stringBuilder.Insert(index, "&#60");
						index += 5;
						break;
					case '>':
						stringBuilder[index] = ';';
						stringBuilder.Insert(index, "&#62");
						index += 5;
						break;
					default:
						++index;
						break;
				}
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Returns true when the default encoding needs more bytes than there are characters, or
		/// when any character appears in the digit and symbol list below.
		/// </summary>
		private static bool IsChineseString(string name)
		{
			byte[] bytes = Encoding.Default.GetBytes(name);
			if (bytes.Length == name.Length)
			{
				for (int index = 0; index < name.Length; ++index)
				{
					string str = "0123456789+-*/#.~`!@#$%^\\&|=_?><,{}[]();':";
					if (str.IndexOf(name[index]) >= 0)
						return true;
				}
				return false;
			}
			return true;
		}

		private static bool IsChineseName(Elvidor.Backup.Contact contact)
		{
			// Reads only the first entry of Names, so a contact with no names fails here.
			string name = string.Format("{0}{1}{2}", contact.Names[0].NameMiddleName, contact.Names[0].NameLastName, contact.Names[0].NameFirstName);
			if (!string.IsNullOrEmpty(name))
			{
				if (!IsChineseString(name))
					return false;
			}
			return true;
		}

		public static string GetFullName(Elvidor.Backup.Contact contact)
		{
			string nameStr = "";
			// In this branch the parts are joined with no separators, last name first.
			if (IsChineseName(contact))
			{
				nameStr += (string)contact.Names[0].NameLastName;
				nameStr += (string)contact.Names[0].NameMiddleName;
				nameStr += (string)contact.Names[0].NameFirstName;
				nameStr += (string)contact.Names[0].NameSuffixName;
			}
			else
			{
				string str = contact.Names[0].NameFirstName;
				if (!string.IsNullOrEmpty(str))
					nameStr = nameStr + (string)str + " ";

				str = contact.Names[0].NameMiddleName;
				if (!string.IsNullOrEmpty(str))
					nameStr = nameStr + (string)str + " ";

				str = contact.Names[0].NameLastName;
				if (!string.IsNullOrEmpty(str))
					nameStr = nameStr + (string)str + " ";

				// Each present part is followed by a space. The ", " appended here is the last one
				// in the string unless the suffix contains one, so it is removed again: "John
				// Smith " with suffix "Jr" gives "John Smith Jr".
				if (!string.IsNullOrEmpty(nameStr))
				{
					nameStr += ", ";
					nameStr += (string)contact.Names[0].NameSuffixName;
					int index = nameStr.LastIndexOf(", ");
					nameStr = nameStr.Remove(index, 2);
					return nameStr;
				}

				nameStr += (string)contact.Names[0].NameSuffixName;
			}

			return nameStr;
		}

		/// <summary>
		/// A null list, or no match in any form, returns the number unchanged.
		/// </summary>
		public static string GetNameByNumber(List<Elvidor.Backup.Contact> _contactList, string number)
		{
			if (_contactList == null)
				return number;

			Elvidor.Backup.Contact contact1 = GetContactByNumber(_contactList, number);
			string number1;

			if (contact1 == null)
			{
				// Next it tries the number with each prefix added, then with each prefix stripped
				// when present; the prefix test ignores case.
				number1 = "+86" + number;
				contact1 = GetContactByNumber(_contactList, number1);
			}

			if (contact1 == null)
			{
				number1 = "12593" + number;
				contact1 = GetContactByNumber(_contactList, number1);
			}

			if (contact1 == null)
			{
				number1 = "12520" + number;
				contact1 = GetContactByNumber(_contactList, number1);
			}

			if (contact1 == null && number.Length >= 3)
			{
				number1 = number;
				if (string.Compare(number1.Substring(0, 3), "+86", true) == 0)
					number1 = number1.Remove(0, "+86".Length);

				contact1 = GetContactByNumber(_contactList, number1);
			}

			if (contact1 == null && number.Length >= 5)
			{
				number1 = number;
				if (string.Compare(number1.Substring(0, 5), "12593", true) == 0)
					number1 = number1.Remove(0, "12593".Length);

				contact1 = GetContactByNumber(_contactList, number1);
			}

			if (contact1 == null && number.Length >= 5)
			{
				number1 = number;
				if (string.Compare(number1.Substring(0, 5), "12520", true) == 0)
					number1 = number1.Remove(0, "12520".Length);

				contact1 = GetContactByNumber(_contactList, number1);
			}

			return contact1 != null ? GetFullName(contact1) : number;
		}
	}

	public class SmsItemModel
	{
		public string Name { get; set; }
		public string PhoneNumber { get; set; }
		public int SmsCount { get; set; }
		public string LastMessage { get; set; }
		public bool IsExist { get; set; }
	}

}
