/*
 * Drives RestManager<Stuff> against a LoopbackServer over real HTTP. The checks cover the method,
 * address and body the server received, and how statuses and bodies turn into return values or
 * exceptions. They also cover timeout, cancellation, retry to an alternate address, the
 * connectivity check, and log lines written through Trace. Manager points the connectivity check
 * at the same live server, so the check succeeds unless a test redirects it to a closed port.
 */
using Skeleton.Mobile.Framework.Data.Models.Exceptions;
using Skeleton.Mobile.Framework.Data.Rest.RestWebRepository;
using Skeleton.Mobile.Framework.Device.Exceptions;

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Skeleton.Mobile.Framework.Data.Rest.Tests
{
    /// <summary>
    /// The expected request bodies depend on this property order, Id then Name, and on a null Name
    /// being written as null.
    /// </summary>
    public class Stuff
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    public class RestManagerTests
    {
        private const string StuffJson = "{\"Id\":1,\"Name\":\"first\"}";

        private static RestManager<Stuff> Manager(LoopbackServer server, string alternateUrl = "")
        {
            // The check address is the live server, so on a failure the client treats the device
            // as online. This lets the errors caused by the answer itself come through.
            return new RestManager<Stuff>(server.Url, alternateUrl) { InternetCheckUrl = server.Url };
        }

        [Fact]
        public void UrlMustEndWithSlash()
        {
            // A base address without a trailing slash is refused when the manager is constructed.
            Assert.Throws<ArgumentException>(() => new RestManager<Stuff>("http://127.0.0.1:1"));
        }

        [Fact]
        public async Task GetRequestsAddressAndReturnsAnswer()
        {
            using (var server = new LoopbackServer(body: StuffJson))
            {
                var manager = Manager(server);

                Assert.Equal("first", (await manager.SendGetRequest("stuffs", "?filter=ALL")).Name);
                Assert.Equal("first", (await manager.SendGetRequest("stuffs", "?filter=ALL", 2, CancellationToken.None)).Name);
                // Both overloads must send a GET to the base address plus "stuffs" plus the
                // parameters, which are given with their leading "?". The count check below makes
                // sure both requests actually arrived.
                Assert.All(server.Requests, r => Assert.Equal(("GET", "/stuffs?filter=ALL"), (r.Method, r.Url)));
                Assert.Equal(2, server.Requests.Count);
            }
        }

        [Fact]
        public async Task PostSendsJsonBody()
        {
            using (var server = new LoopbackServer(body: StuffJson))
            {
                var result = await Manager(server).SendPostRequest("stuffs", new Stuff { Id = 2, Name = "second" });

                var request = server.Requests.Single();
                Assert.Equal("first", result.Name);
                // The body must be compact JSON with no spaces, in property order.
                Assert.Equal(("POST", "/stuffs", "{\"Id\":2,\"Name\":\"second\"}"), (request.Method, request.Url, request.Body));
            }
        }

        [Fact]
        public async Task PutSendsJsonBodyWithParameters()
        {
            using (var server = new LoopbackServer(body: StuffJson))
            {
                var result = await Manager(server).SendPutRequest("stuffs", new Stuff { Name = "new" }, "?id=1");

                var request = server.Requests.Single();
                Assert.Equal("first", result.Name);
                // An unset Id is sent as 0, the default of int.
                Assert.Equal(("PUT", "/stuffs?id=1", "{\"Id\":0,\"Name\":\"new\"}"), (request.Method, request.Url, request.Body));
            }
        }

        [Fact]
        public async Task DeleteSendsJsonBodyWithParameters()
        {
            using (var server = new LoopbackServer(body: StuffJson))
            {
                var result = await Manager(server).SendDeleteRequest("stuffs", new Stuff { Id = 1 }, "?id=1");

                var request = server.Requests.Single();
                Assert.Equal("first", result.Name);
                // DELETE also carries a JSON body, and the unset Name is written as null.
                Assert.Equal(("DELETE", "/stuffs?id=1", "{\"Id\":1,\"Name\":null}"), (request.Method, request.Url, request.Body));
            }
        }

        [Fact]
        public async Task RawResultsReturnTheBody()
        {
            using (var server = new LoopbackServer(body: "not json"))
            {
                var manager = Manager(server);

                // Raw-result methods return the body text as it is, without parsing it as JSON.
                Assert.Equal("not json", await manager.SendGetRequestWithRawResult("stuffs", "?id=1", CancellationToken.None));
                Assert.Equal("not json", await manager.SendPostRequestWithRawResult("stuffs", "{}", CancellationToken.None));
                // The POST has no parameters, so its address is just "/stuffs".
                Assert.Equal(new[] { "/stuffs?id=1", "/stuffs" }, server.Requests.Select(r => r.Url));
            }
        }

        [Fact]
        public async Task HeadersGoWithTheRequest()
        {
            using (var server = new LoopbackServer(body: StuffJson))
            {
                // The authentication header is given at construction, not through CustomHeaders.
                var manager = new RestManager<Stuff>(server.Url, "", new AuthenticationHeaderValue("Bearer", "secret"));
                manager.CustomHeaders["X-App"] = "stuffs";
                manager.ContentType = "application/vnd.stuff+json";

                await manager.SendPostRequest("stuffs", new Stuff());

                var headers = server.Requests.Single().Headers;
                Assert.Equal("Bearer secret", headers["Authorization"]);
                Assert.Equal("stuffs", headers["X-App"]);
                // StartsWith allows for a charset suffix that may be added to the content type.
                Assert.StartsWith("application/vnd.stuff+json", headers["Content-Type"]);
            }
        }

        [Fact]
        public async Task SlowAnswerTimesOut()
        {
            using (var server = new LoopbackServer(body: StuffJson, delayMilliseconds: 3000))
            {
                var manager = Manager(server);
                // The server waits 3000 ms before answering and the timeout is 1 s, so the client
                // gives up first.
                await manager.SetTimeout(1);

                var error = await Assert.ThrowsAsync<ConnectionLostError>(() => manager.SendGetRequest("stuffs", ""));

                // The expected message includes the configured number of seconds.
                Assert.Equal("Operation canceled. Timeout - 1 s", error.Message);
            }
        }

        [Fact]
        public async Task CancelledRequestReturnsNull()
        {
            using (var server = new LoopbackServer(body: StuffJson))
            {
                var source = new CancellationTokenSource();
                // The token is already cancelled before any request is made.
                source.Cancel();

                // A cancelled request is expected to return null instead of throwing.
                Assert.Null(await Manager(server).SendGetRequest("stuffs", "", source.Token));
                Assert.Null(await Manager(server).SendPostRequest("stuffs", new Stuff(), 2, true, source.Token));
            }
        }

        /// <summary>
        /// 401 and 403 give VerificationException with the status reason phrase. 400 gives
        /// NetworkConnectionError whose message joins the reason phrase and the body, e.g. "Bad
        /// Request - oops". 503 and 500 give their own exceptions, with the body as the message.
        /// </summary>
        [Theory]
        [InlineData(401, typeof(VerificationException), "Unauthorized")]
        [InlineData(403, typeof(VerificationException), "Forbidden")]
        [InlineData(400, typeof(NetworkConnectionError), "Bad Request - oops")]
        [InlineData(503, typeof(ServiceUnavailableException), "oops")]
        [InlineData(500, typeof(InternalServerErrorException), "oops")]
        public async Task HttpFailuresRaiseTheirErrors(int status, Type expected, string message)
        {
            using (var server = new LoopbackServer(status, "oops"))
            {
                var error = await Assert.ThrowsAsync(expected, () => Manager(server).SendGetRequest("stuffs", ""));

                Assert.Equal(message, error.Message);
                // Only the 400 case produces a NetworkConnectionError, and its StatusCode must
                // hold that status.
                if (error is NetworkConnectionError networkError)
                    Assert.Equal(HttpStatusCode.BadRequest, networkError.StatusCode);
            }
        }

        [Fact]
        public async Task UnreachableServerIsConnectionLost()
        {
            // There is no alternate address here, so nothing can succeed and both verbs must fail
            // as a lost connection.
            var manager = new RestManager<Stuff>(LoopbackServer.ClosedUrl());

            await Assert.ThrowsAsync<ConnectionLostError>(() => manager.SendGetRequest("stuffs", ""));
            await Assert.ThrowsAsync<ConnectionLostError>(() => manager.SendPutRequest("stuffs", new Stuff(), "?id=1", CancellationToken.None));
        }

        /// <summary>
        /// An empty body gives NetworkConnectionError. A body containing "Access is denied", or an
        /// html page mentioning Unauthorized, gives VerificationException. Any other unreadable
        /// body gives BadContentFormatException. When the third argument is true, any non-empty
        /// body also gives BadContentFormatException.
        /// </summary>
        [Theory]
        [InlineData("", false, typeof(NetworkConnectionError), "Server response is null")]
        [InlineData("Access is denied", false, typeof(VerificationException), "Access is denied")]
        [InlineData("<html>Unauthorized</html>", false, typeof(VerificationException), "Unauthorized")]
        [InlineData("<html>not json</html>", false, typeof(BadContentFormatException), "")]
        [InlineData(StuffJson, true, typeof(BadContentFormatException), "Application expect empty result")]
        public async Task BadAnswersRaiseTheirErrors(string body, bool withoutOutput, Type expected, string message)
        {
            using (var server = new LoopbackServer(body: body))
            {
                var error = await Assert.ThrowsAsync(expected, () => Manager(server).SendGetRequest("stuffs", "", withoutOutput));

                // When the expected message is empty this always passes, so that case checks only
                // the exception type.
                Assert.Contains(message, error.Message);
            }
        }

        [Fact]
        public async Task BadAnswerOfflineIsConnectionLost()
        {
            using (var server = new LoopbackServer(body: "<html>not json</html>"))
            {
                var manager = Manager(server);
                // The answer is the same unreadable html as in the theory above, but the check
                // address is now closed. The expected error changes from BadContentFormatException
                // to ConnectionLostError.
                manager.InternetCheckUrl = LoopbackServer.ClosedUrl();

                await Assert.ThrowsAsync<ConnectionLostError>(() => manager.SendGetRequest("stuffs", ""));
            }
        }

        [Fact]
        public async Task EmptyAnswerWithoutOutputIsNull()
        {
            using (var server = new LoopbackServer())
            {
                // The default server answers 200 with an empty body. With the third argument true
                // this returns null, and null data is accepted for DELETE.
                Assert.Null(await Manager(server).SendDeleteRequest("stuffs", null, "?id=1", true));
            }
        }

        [Theory]
        [InlineData("GET")]
        [InlineData("POST")]
        [InlineData("PUT")]
        [InlineData("DELETE")]
        public async Task RetryGoesToAlternateUrl(string method)
        {
            using (var server = new LoopbackServer(body: StuffJson))
            {
                // The primary address is closed and the alternate is the live server. Check
                // requests go to "/check", so they can be told apart from the "/stuffs" request.
                var manager = new RestManager<Stuff>(LoopbackServer.ClosedUrl(), server.Url) { InternetCheckUrl = server.Url + "check" };
                var token = CancellationToken.None;

                // Each verb is called with the count 2 and the flag true, so a second attempt can
                // reach the alternate address.
                var result = method == "GET" ? await manager.SendGetRequest("stuffs", "?id=1", 2, true, token)
                    : method == "POST" ? await manager.SendPostRequest("stuffs", new Stuff(), 2, true, token)
                    : method == "PUT" ? await manager.SendPutRequest("stuffs", new Stuff(), "?id=1", 2, true, token)
                    : await manager.SendDeleteRequest("stuffs", new Stuff(), "?id=1", 2, true, token);

                Assert.Equal("first", result.Name);
                // Single requires that exactly one "/stuffs" request, with the right method,
                // reached the alternate.
                Assert.Equal(method, server.Requests.Single(r => r.Url.StartsWith("/stuffs")).Method);
            }
        }

        [Fact]
        public async Task RetryStopsAfterRepeatCountAttempts()
        {
            using (var server = new LoopbackServer())
            {
                // There is no alternate and the primary is closed, so every attempt fails.
                var manager = new RestManager<Stuff>(LoopbackServer.ClosedUrl()) { InternetCheckUrl = server.Url };

                await Assert.ThrowsAsync<ConnectionLostError>(() => manager.SendGetRequest("stuffs", "", 3, true, CancellationToken.None));

                // each failed attempt asks the check address once
                Assert.Equal(3, server.Requests.Count);
            }
        }

        [Fact]
        public async Task InternetCheckFollowsCheckAddress()
        {
            using (var server = new LoopbackServer())
            {
                var manager = Manager(server);

                // The check result follows only whether the check address answers.
                Assert.True(await manager.IsDeviceConnectedToInternet());
                manager.InternetCheckUrl = LoopbackServer.ClosedUrl();
                Assert.False(await manager.IsDeviceConnectedToInternet());
            }
        }

        [Fact]
        public async Task RequestsAreLoggedThroughTrace()
        {
            var lines = new ConcurrentQueue<string>();
            var listener = new CollectingListener(lines);
            // Trace.Listeners is shared by the whole process, so the listener is removed in
            // finally. Otherwise it would keep collecting lines from other tests.
            Trace.Listeners.Add(listener);
            try
            {
                using (var server = new LoopbackServer(401))
                {
                    await Assert.ThrowsAsync<VerificationException>(() => Manager(server).SendGetRequest("stuffs", ""));

                    // ErrorLog writes lines in the form "time type: message (details)". So an
                    // operation record contains "Operation", and an error record contains "Error:
                    // " followed by its message.
                    Assert.Contains(lines, l => l.Contains(server.Url) && l.Contains("Operation") && l.Contains("Send GET Request"));
                    Assert.Contains(lines, l => l.Contains("Error: Verification failed"));
                }
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Both abstract members are overridden. Each call queues its text as one separate entry.
        /// </summary>
        private sealed class CollectingListener : TraceListener
        {
            private readonly ConcurrentQueue<string> lines;

            public CollectingListener(ConcurrentQueue<string> lines)
            {
                this.lines = lines;
            }

            public override void Write(string message)
            {
                this.lines.Enqueue(message);
            }

            public override void WriteLine(string message)
            {
                this.lines.Enqueue(message);
            }
        }
    }
}
