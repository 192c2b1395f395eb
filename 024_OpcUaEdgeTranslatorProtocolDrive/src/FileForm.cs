using Newtonsoft.Json;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The Form.json of a Web of Things thing description — the mapping of a device that speaks none of the
    /// platform's protocols, and is given to the station as a FILE instead of a program.
    /// </summary>
    /// <remarks>
    /// Three properties of the form are read:
    /// <c>href</c> the file to read, <c>type</c> the format of it, and <c>pollingTime</c> the interval between
    /// readings, in milliseconds.
    /// </remarks>
    internal sealed class FileForm
    {
        /// <summary>
        /// Newtonsoft names are given because the thing description spells them in lower camel
        /// case.
        /// </summary>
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
