/*
 * A seven-field text description that ParseFromString builds from a JSON string, with each field
 * bound to a JSON name through a DataMember attribute.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Elvidor.SystemUpdate
{
    [System.Serializable]
    public class DescriptionJson
    {
        [DataMember(Name = "title1", Order = 0, IsRequired = true)]
        public string title1;

        [DataMember(Name = "recommend", Order = 1, IsRequired = true)]
        public string recommend;

        [DataMember(Name = "content1", Order = 2, IsRequired = true)]
        public string content1;

        [DataMember(Name = "title2", Order = 3, IsRequired = true)]
        public string title2;

        [DataMember(Name = "content2", Order = 4, IsRequired = true)]
        public string content2;

        [DataMember(Name = "more_word", Order = 5, IsRequired = true)]
        public string more_word;

        [DataMember(Name = "more_url", Order = 6, IsRequired = true)]
        public string more_url;

        /// <summary>
        /// Returns null instead of throwing. This covers null content, because GetBytes throws on
        /// null, as well as unparsable JSON and a result that is not a DescriptionJson. Callers
        /// must check for null.
        /// </summary>
        public static DescriptionJson ParseFromString(string content)
        {
            try
            {
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(DescriptionJson));
                // The string is encoded as UTF-8 bytes, because the serializer reads from a stream
                // rather than from a string.
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)))
                {
                    object obj = deseralizer.ReadObject(stream);
                    if (obj != null && obj is DescriptionJson)
                    {
                        return (DescriptionJson)obj;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
