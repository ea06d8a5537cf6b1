/*
 * The error part of a JSON-RPC reply: a numeric code and its text.
 */
using System.Text.Json.Serialization;

namespace ZenviVio.DataModel
{
	public class Error
	{
		[JsonPropertyName("code")]
		public long Code { get; set; }

		[JsonPropertyName("description")]
		public string Description { get; set; }
	}
}
