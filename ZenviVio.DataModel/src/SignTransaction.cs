/*
 * A signing transaction record that binds state, authorization, description, card, signature
 * references and error to JSON keys. State reads and writes as its EnumMember string, for example
 * "attention_required".
 */
using System.Text.Json.Serialization;
using Macross.Json.Extensions;

namespace ZenviVio.DataModel
{
    public class SignTransaction : RepoNode
	{
        [JsonPropertyName("state")]
        [JsonConverter(typeof(JsonStringEnumMemberConverter))]
        public State State { get; set; }

        [JsonPropertyName("authorization")]
        public string Authorization { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("card")]
        public string Card { get; set; }

        [JsonPropertyName("signatures")]
        public SignatureReference[] Signatures { get; set; }

        [JsonPropertyName("error")]
        public Error Error { get; set; }
    }
}
