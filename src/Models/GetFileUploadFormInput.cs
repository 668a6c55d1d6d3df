using Newtonsoft.Json;

namespace WellaVik.Models
{
    /// <summary>
    /// Request for a pre-signed upload form; Expiration is in seconds.
    /// </summary>
    public class GetFileUploadFormInput
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("targetId")]
        public string TargetId { get; set; }

        [JsonProperty("targetType")]
        public string TargetType { get; set; }

        [JsonProperty("expiration")]
        public int Expiration { get; set; }
    }
}
