using Newtonsoft.Json;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The form of one database point in a Thing Description: <c>href</c> the database tag address, <c>type</c> the
    /// type the value is read as, and <c>pollingTime</c> the interval between readings, in milliseconds.
    /// </summary>
    internal sealed class DatabaseForm
    {
        [JsonProperty("href")]
        public string? Href { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        /// <summary>
        /// Milliseconds; a form without pollingTime leaves it at zero.
        /// </summary>
        [JsonProperty("pollingTime")]
        public long PollingTime { get; set; }
    }
}
