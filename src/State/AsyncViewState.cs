/*
 * Wraps a value with loading and error fields under the JSON names data, loading and error;
 * AsyncViewState fixes the value type to ViewState.
 */
using Newtonsoft.Json;
using WellaVik.Models;
using WellaVik.Utils;

namespace WellaVik.State
{
    public class AsyncState<T>
    {
        [JsonProperty("data")]
        public T Data { get; set; }

        [JsonProperty("loading")]
        public bool Loading { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
    
    public class AsyncViewState: AsyncState<ViewState>
    {
    }
}
