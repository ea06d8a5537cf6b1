/*
 * Key holds one card key as JSON: its identifiers, algorithm, public key parts, certificate and
 * usage counters.
 */
using System.Text.Json.Serialization;
using Macross.Json.Extensions;

namespace ZenviVio.DataModel
{
	public class Key
    {
		[JsonPropertyName("label")]
		public string Label { get; set; }

		[JsonPropertyName("keyId")]
		public string KeyId { get; set; }

		[JsonPropertyName("keyAlg")]
		public string KeyAlg { get; set; }

		/// <summary>
		/// The property binds to the JSON key exactly as spelled in the attribute, not to its C#
		/// name, so the payload must use that spelling.
		/// </summary>
		[JsonPropertyName("lenght")]
		public int Length { get; set; }

		[JsonPropertyName("publicExponent")]
		public string PublicExponent { get; set; }

		[JsonPropertyName("publicModulus")]
		public string PublicModulus { get; set; }

		[JsonPropertyName("certificate")]
		public string Certificate { get; set; }

		[JsonPropertyName("certificateId")]
		public string CertificateId { get; set; }

		[JsonPropertyName("serialNumber")]
		public string SerialNumber { get; set; }

		[JsonPropertyName("useCountBelowLimit")]
		public bool UseCountBelowLimit { get; set; }

		[JsonPropertyName("useCounter")]
		public long UseCounter { get; set; }
	}
}
