using Newtonsoft.Json;
using System.Collections.Generic;

namespace WellaVik.Models
{
    /// <summary>
    /// A pre-signed upload form: the URL to post to and the form fields to send with the file.
    /// </summary>
    public class GetFileUploadForm
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("form")]
        public Dictionary<string, string> Form { get; set; }
    }
}
