/*
 * Deserialization target for releases.json, mapping the lowercase version and fileName keys to
 * properties.
 */
using Newtonsoft.Json;

namespace ValneNex.Core.Entities
{
    public class UpdateInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("fileName")]
        public string FileName { get; set; }
    }
}
