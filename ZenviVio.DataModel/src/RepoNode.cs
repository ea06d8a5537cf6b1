/*
 * Base for model nodes; it keeps each node's path outside the JSON payload.
 */
using System.Text.Json.Serialization;
using Macross.Json.Extensions;

namespace ZenviVio.DataModel
{
	public class RepoNode
	{
		[JsonIgnore]
		public string NodePath { get; set; } = "";
	}
}
