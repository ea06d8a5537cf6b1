/*
 * Only the sync-check flag is serialized, since the inherited NodePath is ignored.
 */
using System.Text.Json.Serialization;
using Macross.Json.Extensions;

namespace ZenviVio.DataModel
{
    public class ProviderSyncCheckRequired : RepoNode
    {
        [JsonPropertyName("syncStatusCheckRequired")]
        public bool SyncStatusCheckRequired { get; set; }
    }
}
