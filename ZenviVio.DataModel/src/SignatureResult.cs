/*
 * Pairs a signature value with the key usage counter read alongside it from JSON.
 */
using System.Text.Json.Serialization;

namespace ZenviVio.DataModel
{
    public class SignatureResult
    {

		[JsonPropertyName("value")]
		public string Value { get; set; }

		[JsonPropertyName("keyUsageCounter")]
		public long KeyUsageCounter { get; set; }
	}
}
