using System.Text.Json.Serialization;

namespace ZenviVio.DataModel
{
	public class Reader : RepoNode
	{
		/// <summary>
		/// The path of the inserted card, or "" when the reader is empty.
		/// </summary>
		[JsonPropertyName("card")]
		public string Card { get; set; }
	}
}
