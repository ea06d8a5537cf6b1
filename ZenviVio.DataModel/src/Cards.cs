/*
 * Card describes a smart card, its keys and its sync state as JSON. CardLabel and
 * CardSyncCheckRequired each carry a single field, and because the inherited NodePath is ignored,
 * each writes only its own property.
 */
using System.Text.Json.Serialization;
using Macross.Json.Extensions;

namespace ZenviVio.DataModel
{
	public class Card : RepoNode
	{
		[JsonPropertyName("label")]
		public string Label { get; set; }

		[JsonPropertyName("serialNumber")]
		public string SerialNumber { get; set; }

		[JsonPropertyName("atr")]
		public string Atr { get; set; }

		/// <summary>
		/// Written as the enum's EnumMember string, so Lcs.Operational becomes "operational" rather
		/// than 3.
		/// </summary>
		[JsonPropertyName("lcs")]
		[JsonConverter(typeof(JsonStringEnumMemberConverter))]
		public Lcs Lcs { get; set; }

		[JsonPropertyName("syncStatus")]
		[JsonConverter(typeof(JsonStringEnumMemberConverter))]
		public SyncStatus SyncStatus { get; set; }

		[JsonPropertyName("syncError")]
		public Error SyncError { get; set; }

		[JsonPropertyName("supportedAlgorithms")]
		public int[] SupportedAlgorithms { get; set; }

		[JsonPropertyName("keys")]
		public Key[] Keys { get; set; }

		[JsonPropertyName("provider")]
		public string Provider { get; set; }

		[JsonPropertyName("accountData")]
		public AccountData AccountData { get; set; }
	}

	public class CardLabel : RepoNode 
	{ 
		[JsonPropertyName("label")]
		public string Label { get; set; } 
	}

	public class CardSyncCheckRequired : RepoNode
	{
		[JsonPropertyName("syncStatusCheckRequired")]
		public bool SyncStatusCheckRequired { get; set; }
	}

}
