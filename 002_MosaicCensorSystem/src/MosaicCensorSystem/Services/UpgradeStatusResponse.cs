/*
 * Maps the snake_case fields of an upgrade-status JSON reply onto properties through
 * JsonPropertyName. Any field missing from the JSON stays null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MosaicCensorSystem.Services
{
    public class UpgradeStatusResponse
    {
        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("tier")]
        public string Tier { get; set; }

        [JsonPropertyName("target_tier")]
        public string TargetTier { get; set; }

        [JsonPropertyName("source")]
        public string Source { get; set; }

        [JsonPropertyName("reason")]
        public string Reason { get; set; }

        [JsonPropertyName("patron_status")]
        public string PatronStatus { get; set; }

        /// <summary>
        /// This field is a list, unlike the single tier strings, and is null when the reply omits
        /// it.
        /// </summary>
        [JsonPropertyName("entitled_tier_ids")]
        public List<string> EntitledTierIds { get; set; }

        [JsonPropertyName("error")]
        public string Error { get; set; }
    }
}
