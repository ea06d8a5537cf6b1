using System.Text.Json.Serialization;

namespace ZenviVio.DataModel
{
	public class SignatureReference
	{
		/// <summary>
		/// The node path of the signature.
		/// </summary>
		[JsonPropertyName("reference")]
		public string Reference { get; set; }

		[JsonPropertyName("error")]
		public Error Error { get; set; }
	}
}
