using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaTo.Signaling
{
    /// <summary>A signal sent through a channel or an inbox, as compact JSON.</summary>
    public sealed class SignalMessage
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };

        [JsonPropertyName("t")] public string? Type { get; set; }
        [JsonPropertyName("from")] public string? FromId { get; set; }
        [JsonPropertyName("cs")] public string? FromCallsign { get; set; }
        [JsonPropertyName("to")] public string? ToId { get; set; }
        [JsonPropertyName("txt")] public string? Text { get; set; }
        [JsonPropertyName("sdp")] public string? Sdp { get; set; }
        [JsonPropertyName("cand")] public string? Candidate { get; set; }
        [JsonPropertyName("mid")] public string? SdpMid { get; set; }
        [JsonPropertyName("mli")] public int SdpMLineIndex { get; set; }
        [JsonPropertyName("tx")] public bool IsTransmitting { get; set; }

        /// <summary>Creation time in Unix milliseconds; tells a retry from a copy of the same message.</summary>
        [JsonPropertyName("ts")] public long Timestamp { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

        /// <summary>The message, or null for text that is not a message.</summary>
        public static SignalMessage? FromJson(string json)
        {
            try
            {
                var msg = JsonSerializer.Deserialize<SignalMessage>(json, JsonOptions);
                return string.IsNullOrEmpty(msg?.Type) ? null : msg;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
