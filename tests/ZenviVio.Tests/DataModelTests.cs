/*
 * Checks that the data model's enum properties serialize with System.Text.Json as their named
 * strings, for example SyncStatus.SyncError as "sync_error", under camel-case property names. The
 * test also checks that a transaction with nested signature references and errors deserializes
 * back to the same values.
 */
using System.Text.Json;
using Xunit;
using ZenviVio.DataModel;

namespace ZenviVio.Tests
{
    public class DataModelTests
    {
        [Fact]
        public void EnumsTravelAsTheirEnumMemberStrings()
        {
            var tx = new SignTransaction
            {
                State = State.Waiting,
                Card = "/cards/1",
                Signatures = new[] { new SignatureReference { Reference = "/cards/1/signatures/2", Error = new Error { Code = 7, Description = "no" } } }
            };
            var card = new Card { Lcs = Lcs.Creation, SyncStatus = SyncStatus.SyncError };
            var signature = new Signature { State = State.New };

            var txJson = JsonSerializer.Serialize(tx);
            var cardJson = JsonSerializer.Serialize(card);
            // Matches exact JSON fragments, so both the property name's casing and the enum
            // spelling are checked.
            Assert.Contains("\"state\":\"waiting\"", txJson);
            Assert.Contains("\"syncStatus\":\"sync_error\"", cardJson);
            Assert.Contains("\"lcs\":\"creation\"", cardJson);
            Assert.Contains("\"state\":\"new\"", JsonSerializer.Serialize(signature));

            // Deserializing the produced text checks the string-to-enum direction as well as the
            // nested arrays and objects.
            var back = JsonSerializer.Deserialize<SignTransaction>(txJson);
            Assert.Equal(State.Waiting, back.State);
            Assert.Equal("/cards/1/signatures/2", back.Signatures[0].Reference);
            Assert.Equal(7, back.Signatures[0].Error.Code);
            Assert.Equal(SyncStatus.SyncError, JsonSerializer.Deserialize<Card>(cardJson).SyncStatus);
        }
    }
}
