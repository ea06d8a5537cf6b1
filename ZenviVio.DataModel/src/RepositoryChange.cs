using System.Text.Json.Serialization;

namespace ZenviVio.DataModel
{
	/// <summary>
	/// The change notice the repository service broadcasts after a write.
	/// </summary>
	public class RepositoryChange
	{
		[JsonPropertyName("subject")]
		public string Subject { get; set; }

		[JsonPropertyName("typeOfChange")]
		public ChangeType TypeOfChange { get; set; }
	}
}
