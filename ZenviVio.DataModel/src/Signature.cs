/*
 * One signature request and its result as JSON: key, algorithm, input, requesting process, value
 * and error.
 */
using System.Text.Json.Serialization;
using Macross.Json.Extensions;

namespace ZenviVio.DataModel
{
	public class Signature : RepoNode
	{
		/// <summary>
		/// No property converter is needed here; State's type-level attribute already maps it to
		/// strings such as "done".
		/// </summary>
		[JsonPropertyName("state")]
		public State State { get; set; }

		[JsonPropertyName("keyId")]
		public string KeyId { get; set; }

		[JsonPropertyName("algorithm")]
		public long Algorithm { get; set; }

		[JsonPropertyName("inputData")]
		public string InputData { get; set; }

		[JsonPropertyName("description")]
		public string Description { get; set; }

		[JsonPropertyName("processExeName")]
		public string ProcessExeName { get; set; }

		[JsonPropertyName("processName")]
		public string ProcessName { get; set; }

		[JsonPropertyName("processId")]
		public long ProcessId { get; set; }

		[JsonPropertyName("value")]
		public string Value { get; set; }

		[JsonPropertyName("error")]
		public Error Error { get; set; }

		/// <summary>
		/// Ignored by JSON, so Card is never read from the payload and stays empty until code sets
		/// it.
		/// </summary>
		[JsonIgnore]
		public string Card { get; set; } = "";
	}
}
