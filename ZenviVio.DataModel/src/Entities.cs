/*
 * Status enums here travel as their EnumMember strings, and the records bind transaction, provider
 * and account fields to JSON keys. Provider derives its display name and web address from its own
 * fields, and its two sync flags read SyncStatus alone.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Macross.Json.Extensions;

namespace ZenviVio.DataModel
{
	/// <summary>
	/// The type-level converter makes every State property use these strings, even where the
	/// property carries no converter of its own, such as DataTransaction.State.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumMemberConverter))]
	public enum State
	{
		[EnumMember(Value = "new")]
		New = 1,
		[EnumMember(Value = "processing")]
		Processing = 2,
		[EnumMember(Value = "cancelled")]
		Cancelled = 3,
		[EnumMember(Value = "error")]
		Error = 4,
		[EnumMember(Value = "done")]
		Done = 5,
		[EnumMember(Value = "waiting")]
		Waiting = 6,
		[EnumMember(Value = "attention_required")]
		AttentionRequired = 7,
		[EnumMember(Value = "rejected")]
		Rejected = 8,
		[EnumMember(Value = "failed")]
		Failed = 9,
		/// <summary>
		/// Unknow is 0, so any State left unset has this value; it has no EnumMember string.
		/// </summary>
		Unknow = 0
	}

	public class SigningTransactionErrorCode
	{
		public const long WrongOTT = 1;

		public const long OTTCodeExpired = 9;

		public const long NotAuthorized = 7;

		public const long UnexpectedError = 99;
	}

	[JsonConverter(typeof(JsonStringEnumMemberConverter))]
	public enum SyncStatus
	{
		[EnumMember(Value = "none")]
		None = 0,
		[EnumMember(Value = "out_of_sync")]
		OutOfSync = 1,
		[EnumMember(Value = "synchronization")]
		Synchronization = 2,
		[EnumMember(Value = "sync_error")]
		SyncError = 3,
		[EnumMember(Value = "synchronized")]
		Synchronized = 4,
	}

	[JsonConverter(typeof(JsonStringEnumMemberConverter))]
	public enum Lcs
	{
		[EnumMember(Value = "none")]
		None = 0,
		[EnumMember(Value = "creation")]
		Creation = 1,
		[EnumMember(Value = "initialization")]
		Initialization = 2,
		[EnumMember(Value = "operational")]
		Operational = 3,
		[EnumMember(Value = "locked")]
		Locked = 4,
		[EnumMember(Value = "terminated")]
		Terminated = 5,
	}

	public class DataTransaction : RepoNode
	{

		[JsonPropertyName("operation")]
		public string Operation { get; set; } = "data_synchronization";

		[JsonPropertyName("card")]
		public string Card { get; set; }

		[JsonPropertyName("authorization")]
		public string Authorization { get; set; }

		[JsonPropertyName("state")]
		public State State { get; set; }

		[JsonPropertyName("error")]
		public Error Error { get; set; }

	}

	/// <summary>
	/// With no explicit numbers, Creation is 0, Update 1 and Removal 2, so an unset ChangeType
	/// reads as Creation.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumMemberConverter))]
	public enum ChangeType
	{
		[EnumMember(Value = "creation")]
		Creation,

		[EnumMember(Value = "update")]
		Update,

		[EnumMember(Value = "removal")]
		Removal
	}

	/// <summary>
	/// Without JsonPropertyName attributes these properties serialize under their C# names;
	/// initializers supply defaults such as 10 virtual readers and an auto-commit time of 3.
	/// </summary>
	public class Settings
	{
		public bool AutoAcceptOTT { get; set; }
		public bool VerifyIfDataIsUpToDate { get; set; }
		public bool SessionOTT { get; set; }
		public bool EnableTransactionAllKeys { get; set; }
		public int NumberOfVirtualReaders { get; set; } = 10;
		public bool HideWindowAfterSuccessfullSign { get; set; } = true;
		public bool CheckCertsRegistarationInOS { get; set; } = true;
		public int AutoCommitTime { get; set; } = 3;
		public string MinMultisignVersion { get; set; } = "";
	}	

	public class Provider : RepoNode
	{

		public const string MSzafirName = "mSzafir";

		public const string MSzafirUrl = "www.mszafir.pl";

		[JsonIgnore]
		public string UiName
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(Name))
				{
					return Name;
				}

				string[] parts = NodePath.Split('/');
				return parts.LastOrDefault();
			}
		}

		[JsonPropertyName("name")]
		public string Name { get; set; }

		[JsonPropertyName("syncStatus")]
		[JsonConverter(typeof(JsonStringEnumMemberConverter))]
		public SyncStatus SyncStatus { get; set; }

		[JsonIgnore]
		public bool Disconnected => !(SyncStatus == SyncStatus.Synchronized);

		[JsonIgnore]
		public bool NeedsSynchronization => SyncStatus == SyncStatus.SyncError || SyncStatus == SyncStatus.OutOfSync;

		[JsonPropertyName("version")]
		public string Version { get; set; }

		[JsonPropertyName("address")]
		public string Address { get; set; }

		[JsonIgnore]
		public string WebAddress
		{
			get
			{
				// CompareTo is a culture-aware comparison; a match returns the fixed URL constant
				// in place of Address.
				if (UiName.CompareTo(MSzafirName) == 0)
				{
					return MSzafirUrl;
				}
				return Address;
			}
		}

		[JsonPropertyName("caCertificatesPath")]
		public string CaCertificatesPath { get; set; }

		[JsonPropertyName("certificates")]
		public CaCertificate[] Certificates { get; set; }

		[JsonPropertyName("caCertificatesRevision")]
		public long CaCertificatesRevision { get; set; }

		[JsonPropertyName("maxHashCount")]
		public int MaxHashCount { get; set; }  
	}


	public class AccountData
	{
		[JsonPropertyName("accountId")]
		public string AccountId { get; set; }

		[JsonPropertyName("serverChangeCounter")]
		public long ServerChangeCounter { get; set; }

		/// <summary>
		/// There is no converter on this property, yet the Lcs enum's own attribute still makes it
		/// read and write as a string.
		/// </summary>
		[JsonPropertyName("lcs")]
		public Lcs Lcs { get; set; }

		[JsonPropertyName("creationTime")]
		public long CreationTime { get; set; }

		[JsonPropertyName("lastModificationTime")]
		public long LastModificationTime { get; set; }

		[JsonPropertyName("changeCounter")]
		public long ChangeCounter { get; set; }

		[JsonPropertyName("caCertificatesRevision")]
		public long CaCertificatesRevision { get; set; }

		[JsonPropertyName("atr")]
		public string Atr { get; set; }
	}
}
