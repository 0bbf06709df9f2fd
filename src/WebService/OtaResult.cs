using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Elvidor.WebService
{
    /// <summary>
    /// OTA查询（json接口）的应答
    /// </summary>
    [DataContract]
    public class OtaResult
    {
        [DataMember(Name = "new_version")]
        public string new_version { get; set; }

        [DataMember(Name = "patch_name")]
        public string patch_name { get; set; }

        [DataMember(Name = "patch_size")]
        public string patch_size { get; set; }

        [DataMember(Name = "patch_md5")]
        public string patch_md5 { get; set; }

        [DataMember(Name = "down_url")]
        public string down_url { get; set; }

        [DataMember(Name = "description")]
        public string description { get; set; }

        /// <summary>
        /// 从应答的json字节解析，内容不是OtaResult时返回null
        /// </summary>
        public static OtaResult ParseFromMemory(byte[] data)
        {
            var serializer = new DataContractJsonSerializer(typeof(OtaResult));
            using (var stream = new MemoryStream(data))
            {
                return serializer.ReadObject(stream) as OtaResult;
            }
        }
    }
}
