/*
 * Tests SkeletonRestManager<Stuff>, whose answers are wrapped in an object with IsSuccess, Data,
 * Message and ValidationMessages. On success, every verb returns the object held in Data. On
 * failure, ValidationMessages become a ValidationException; if there are none, Message is turned
 * into one. A failure with neither gives BadContentFormatException.
 */
using Skeleton.Mobile.Framework.Data.Models.Exceptions;
using Skeleton.Mobile.Framework.Data.Rest.RestWebRepository;

using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Skeleton.Mobile.Framework.Data.Rest.Tests
{
    public class SkeletonRestManagerTests
    {
        [Fact]
        public async Task VerbsReturnDataOfSuccess()
        {
            // The server gives this same answer to every request, so all four verbs read the same
            // Data.
            using (var server = new LoopbackServer(body: "{\"IsSuccess\":true,\"Data\":{\"Id\":1,\"Name\":\"first\"}}"))
            {
                var manager = new SkeletonRestManager<Stuff>(server.Url);

                Assert.Equal("first", (await manager.SendGetRequest("stuffs", "?filter=ALL")).Name);
                Assert.Equal("first", (await manager.SendPostRequest("stuffs", new Stuff())).Name);
                Assert.Equal("first", (await manager.SendPutRequest("stuffs", new Stuff(), "?id=1")).Name);
                // A null DELETE body is accepted.
                Assert.Equal("first", (await manager.SendDeleteRequest("stuffs", null, "?id=1")).Name);
                Assert.Equal(new[] { "GET", "POST", "PUT", "DELETE" }, server.Requests.Select(r => r.Method));
            }
        }

        /// <summary>
        /// In the second case there are no ValidationMessages, so Message itself is expected to
        /// become the single validation message.
        /// </summary>
        [Theory]
        [InlineData("{\"IsSuccess\":false,\"Message\":\"m\",\"ValidationMessages\":[{\"DisplayName\":\"Name is required\"}]}",
                    typeof(ValidationException), "Name is required")]
        [InlineData("{\"IsSuccess\":false,\"Message\":\"Stuff 9 not found\"}", typeof(ValidationException), "Stuff 9 not found")]
        [InlineData("{\"IsSuccess\":false}", typeof(BadContentFormatException), "")]
        public async Task FailureEnvelopeRaisesItsError(string body, Type expected, string message)
        {
            using (var server = new LoopbackServer(body: body))
            {
                // The check address is the live server, so the connectivity check reaches a
                // running server.
                var manager = new SkeletonRestManager<Stuff>(server.Url) { InternetCheckUrl = server.Url };

                var error = await Assert.ThrowsAsync(expected, () => manager.SendGetRequest("stuffs", ""));

                // For a BadContentFormatException the cast gives null, so "" is compared with the
                // expected "".
                Assert.Equal(message, (error as ValidationException)?.ValidationMessages.Single().DisplayName ?? "");
            }
        }
    }
}
