using Newtonsoft.Json;

namespace Updater
{
    /// <summary>
    /// The body of a log upload: {"error": ..., "success": ..., "log": ...}.
    /// </summary>
    public class UpdateLogReport<T1, T2, T3>
    {
        [JsonProperty("error", Order = 1)]
        public T1 Error { get; set; }
        [JsonProperty("success", Order = 2)]
        public T2 Success { get; set; }
        [JsonProperty("log", Order = 3)]
        public T3 Log { get; set; }

        public UpdateLogReport(T1 error, T2 success, T3 log)
        {
            Error = error;
            Success = success;
            Log = log;
        }
    }
}
