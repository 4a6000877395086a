/*
 * Sends JSON requests over HTTP to a base address and turns each reply into a typed object or an
 * exception. Every sender logs the call, applies the headers, maps selected error status codes to
 * exceptions and reads the body as text, which GetResult deserializes with Json.NET; unusable text
 * goes to OnBadContent. The public overloads come in three forms: plain, with a cancellation
 * token, and with a repeat count that loops and may move to the alternate address once a retry is
 * granted. The timeout, headers and remaining-attempt counter are instance fields shared by every
 * call on one manager. SkeletonRestManager wraps a RestManager over ValidatedResult envelopes and
 * returns Data or throws based on their validation fields.
 */
using Skeleton.Mobile.Framework.Data.Http.Tools;
using Skeleton.Mobile.Framework.Data.Models.Exceptions;
using Skeleton.Mobile.Framework.Device;
using Skeleton.Mobile.Framework.Device.Exceptions;
using Skeleton.Mobile.Framework.Error.Log;

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Skeleton.Mobile.Framework.Data.Rest.RestWebRepository
{
	/// <summary>
	/// Provides the tools for usage the Restful services. 
	/// <example>Sample:
	///     <code>
	///     public async Task GetStuffs()
	///     {
	///         var restManager = new RestManager(restServiceURlAddress);
	///            
	///         restManager.SetTimeout(2000);
	///                
	///         var stuffsObj = await restManager.SendGetRequest("stuffs", 
	///                                                              "?filter=ALL");
    /// 
    ///         if (stuffsObj != null)
    ///         {
    ///             // If you want to get result of type list of object
    ///             var stuffsList = JsonConvert.
    ///                 DeserializeObject&lt;List&lt;StuffsLookups&gt;&gt;(
    ///                     stuffsObj.ToString());
    ///         }
    ///        
    ///     }
    ///     </code>
    /// </example>
	/// </summary>
	/// <typeparam name="T">Type of the result information</typeparam>
	public class RestManager<T> where T : class
	{
		/// <summary>
		/// Initial ContentType; every PUT, POST and DELETE body is built as StringContent with
		/// ContentType as its media type, so changing the property changes every later body.
		/// </summary>
		private const string DefaultContentType = "application/json";

        /// <summary>
        /// Initial InternetCheckUrl; its reachability decides whether a failure is reported as bad
        /// content, as a retryable error or as a lost connection.
        /// </summary>
        private const string DefaultInternetCheckUrl = "https://www.google.com";

        /// <summary>
        /// Remaining attempts for the retry overloads; each retry overload overwrites it on entry
        /// and TryMoreCalls decrements it through a ref, so the count belongs to the instance
        /// rather than to a single call.
        /// </summary>
        private int repeatCount;

        /// <summary>
        /// Passed to HttpClientStorage.GetSafetyHttpClient for every request and quoted in timeout
        /// messages; it stays 0 until SetTimeout is called.
        /// </summary>
        private int secondsTimeout;

        /// <summary>
        /// Restful services URL address
        /// </summary>
        public string RestServiceUrl { get; private set; }

        /// <summary>
        /// Alternative Restful services URL address
        /// </summary>
        public string AlternateRestServiceUrl { get; private set; }

        /// <summary>
        /// A set of key/value pairs that will send with current request
        /// </summary>
        public IDictionary<string, string> CustomHeaders { get; set; }

        /// <summary>
        /// Authentication header value
        /// </summary>
        public AuthenticationHeaderValue Authorization { get; private set; }

        /// <summary>
        /// Default result value
        /// </summary>
        public T DefaulValue { get; set; }

        /// <summary>
        /// Type of content
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Address that IsDeviceConnectedToInternet asks
        /// </summary>
        public string InternetCheckUrl { get; set; }


        #region Contructors
        /// <summary>
        /// Create RestManager with default url addresses
        /// </summary>
        /// <param name="restServiceUrl">Restful services URL address</param>
        /// <param name="alternateRestServiceUrl">
        /// Alternative Restful services URL address. 
        /// WARNING. This address used when the main server url is not available.
        /// </param>
        /// <param name="authorization">Authentication header value</param>
        public RestManager(string restServiceUrl,
                            string alternateRestServiceUrl = "",
                            AuthenticationHeaderValue authorization = null)
        {
            // Addresses are built by plain concatenation of base, methodUrl and parameters, so the
            // base must end in '/': for example svc/api/ plus stuffs plus ?filter=ALL gives
            // svc/api/stuffs?filter=ALL. A null or empty address passes this check, and the
            // alternate address is not checked.
            if (!String.IsNullOrEmpty(restServiceUrl)
                && restServiceUrl[restServiceUrl.Length - 1] != '/')
            {
                throw new ArgumentException("At the end of the address must "
                                             + "be the character '/'");
            }

            this.RestServiceUrl = restServiceUrl;
            this.AlternateRestServiceUrl = alternateRestServiceUrl;
            this.Authorization = authorization;

            // Starts empty; AddHeaders copies its pairs onto the client before each request.
            this.CustomHeaders = new Dictionary<string, string>();
            ContentType = DefaultContentType;
            InternetCheckUrl = DefaultInternetCheckUrl;
        }
        #endregion

        /// <summary>
        /// Set time of waiting 
        /// </summary>
        /// <param name="timeSec">Waiting time in seconds</param>
        public async Task SetTimeout(int timeSec)
        {
            // No await comes before the assignment, so the method finishes synchronously and the
            // value applies to every request started afterwards, whichever overload sends it.
            this.secondsTimeout = timeSec;
        }
        #region SendRequest

        #region GET

        /// <summary>
        /// Send GET request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="parameters">
        /// Set of parameters for operation in URL form ("?parameter1=...")
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendGetRequest(string methodUrl,
                                            string parameters,
                                            bool withoutOutput = false)
        {
            try
            {
                // Single attempt against RestServiceUrl. With withoutOutput true the reply must be
                // empty and the result is null; any text in the body is treated as bad content.
                var output = await SendGetRequestWithRawResult(methodUrl, parameters, CancellationToken.None, null, withoutOutput);

                // Deserialization sits inside the same try, so bad or empty content from GetResult
                // also reaches HandleException.
                return await GetResult(output, withoutOutput);

            }
            catch (Exception ex)
            {
                // This HandleException overload throws on every branch, so this return never
                // yields a value; network-unavailable and timeout-like failures leave as
                // ConnectionLostError and anything else is rethrown.
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Send GET request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="parameters">
        /// Set of parameters for operation in URL form ("?parameter1=...")
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendGetRequest(string methodUrl,
                                                    string parameters,
                                                    CancellationToken token,
                                                    bool withoutOutput = false)
        {
            try
            {
                var output = await SendGetRequestWithRawResult(methodUrl, parameters, token, null, withoutOutput);

                return await GetResult(output, withoutOutput);

            }
            catch (Exception ex)
            {
                // If the token is cancelled and the failure is network-unavailable or
                // timeout-like, this returns null instead of throwing, so callers must expect null
                // after cancellation.
                return HandleException(ex, token);
            }
        }

        /// <summary>
        /// Send GET request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="parameters">
        /// Set of parameters for operation in URL form ("?parameter1=...")
        /// </param>
        /// <param name="repeatCount">
        /// Set the number of attempts to resend requests according to the parameters
        /// <param name="token">A token notify task identyfikator</param>
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendGetRequest(string methodUrl,
                                      string parameters,
                                      int repeatCount,
                                      CancellationToken token,
                                      bool withoutOutput = false)
        {
            // Passes repetWithWebException as false, so the retry decision never returns true and
            // the loop body runs only once.
            return await SendGetRequest(methodUrl, parameters, repeatCount, false, token, withoutOutput);
        }

        /// <summary>
        /// Send GET request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="parameters">
        /// Set of parameters for operation in URL form ("?parameter1=...")
        /// </param>
        /// <param name="repeatCount">
        /// Set the number of attempts to resend requests according to the parameters
        /// <param name="repetWithWebException">Set repeat with or without WebException</param>
        /// <param name="token">A token notify task identyfikator</param>
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendGetRequest(string methodUrl,
                                      string parameters,
                                      int repeatCount,
                                      bool repetWithWebException,
                                      CancellationToken token,
                                      bool withoutOutput = false)
        {
            // Stored on the instance because TryMoreCalls decrements it through a ref across loop
            // turns. Example: 3 lets the first two network failures retry, and the third ends the
            // loop with ConnectionLostError; 0 or 1 gives a single attempt.
            this.repeatCount = repeatCount;
            var tryCommunicate = true;
            T output = null;

            // Starts on the main address; url is the only value that changes between turns.
            var url = RestServiceUrl;

            while (tryCommunicate)
            {
                // Cleared at the top so that only an explicit true from the retry decision starts
                // another turn; success and every exception path leave it false.
                tryCommunicate = false;

                try
                {
                    // Passing url overrides the base address, which lets a retry reach
                    // AlternateRestServiceUrl.
                    var tempData = await SendGetRequestWithRawResult(methodUrl, parameters, token, null, withoutOutput, url);

                    output = await GetResult(tempData, withoutOutput);

                }
                catch (Exception ex)
                {
                    try
                    {
                        // Returns true only for a network-unavailable failure when the token is
                        // not cancelled, the probe address is reachable, repetWithWebException is
                        // set and attempts remain. It returns false when the token is cancelled
                        // and throws in every other case.
                        tryCommunicate = await
                            HandleException(ex, token, methodUrl, repetWithWebException);
                        // Once a retry is granted and an alternate address is set, every later
                        // turn uses the alternate; nothing switches back to the main address.
                        if (tryCommunicate && !String.IsNullOrEmpty(AlternateRestServiceUrl))
                            url = AlternateRestServiceUrl;
                    }
                    catch(Exception er)
                    {
                        // Converts the thrown exception. It leaves the method as
                        // ConnectionLostError or the original exception, or, when the token is
                        // cancelled and the error is network or timeout related, it returns and
                        // the loop ends with output still null.
                        HandleException(er, token);
                        tryCommunicate = false;
                    }
                }
            }

            // Null when the loop ended through cancellation or when withoutOutput was set;
            // otherwise the deserialized reply.
            return output;
        }
        #endregion

        #region POST
        /// <summary>
        /// Send POST request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPostRequest(string methodUrl,
                                             object data,
                                             bool withoutOutput = false)
        {
            try
            {
                // Serialization is inside the try, so an object Json.NET cannot serialize also
                // ends up in HandleException and is rethrown.
                var jsonData = JsonConvert.SerializeObject(data);

                // POST appends no parameters to the address; the JSON text is the only payload.
                var tempData = await SendPostRequestWithRawResult(methodUrl,
                                                                  jsonData,
                                                                  CancellationToken.None, 
                                                                  null,
                                                                  withoutOutput);

                return await GetResult(tempData, withoutOutput);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Send POST request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPostRequest(string methodUrl,
                                             object data,
                                             CancellationToken token,
                                             bool withoutOutput = false)
        {
            try
            {
                var jsonData = JsonConvert.SerializeObject(data);

                var tempData = await SendPostRequestWithRawResult(methodUrl, 
                                                                        jsonData, 
                                                                        token,
                                                                        null,
                                                                        withoutOutput);

                return await GetResult(tempData, withoutOutput);
            }
            catch (Exception ex)
            {
                // Same conversion as the GET token overload: null only after cancellation with a
                // network or timeout failure.
                return HandleException(ex, token);
            }

        }

        /// <summary>
        /// Send POST request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <param name="repeatCount">
        /// Set the number of attempts to resend requests according to the parameters
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPostRequest(string methodUrl,
                                       object data,
                                       int repeatCount,
                                       CancellationToken token,
                                       bool withoutOutput = false)
        {
            // Delegates with repetWithWebException false, so, as with GET, no failure is retried.
            return await SendPostRequest(methodUrl, data, repeatCount, false, token, withoutOutput);
        }

        /// <summary>
        /// Send POST request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <param name="repeatCount">
        /// Set the number of attempts to resend requests according to the parameters
        /// <param name="repetWithWebException">Set repeat with or without WebException</param>
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPostRequest(string methodUrl,
                                       object data,
                                       int repeatCount,
                                       bool repetWithWebException,
                                       CancellationToken token,
                                       bool withoutOutput = false)
        {
            this.repeatCount = repeatCount;
            var tryCommunicate = true;

            // Serialized once before the loop, so every attempt sends the same JSON text.
            var textData = JsonConvert.SerializeObject(data);
            T output = null;

            var url = RestServiceUrl;

            while (tryCommunicate)
            {
                tryCommunicate = false;
                try
                {
                    // Same retry shape as the GET loop; only the address varies between attempts.
                    var tempData = await
                        SendPostRequestWithRawResult(methodUrl, 
                                                     textData, 
                                                     token,
                                                     null,
                                                     withoutOutput, 
                                                     url);

                    output = await GetResult(tempData, withoutOutput);

                }
                catch (Exception ex)
                {
                    try
                    {
                        tryCommunicate = await
                            HandleException(ex, token, methodUrl,
                                          repetWithWebException);
                        if (tryCommunicate && !String.IsNullOrEmpty(AlternateRestServiceUrl))
                            url = AlternateRestServiceUrl;
                    }
                    catch (Exception er)
                    {
                        HandleException(er, token);
                        tryCommunicate = false;
                    }
                }
            }

            return output;
        }
        #endregion

        #region PUT
        /// <summary>
        /// Send PUT request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPutRequest(string methodUrl,
                                            object data,
                                            string parameters,
                                            bool withoutOutput = false)
        {
            try
            {
                var jsonData = JsonConvert.SerializeObject(data);

                // The private SendPutRequest builds the address, sends and deserializes, so this
                // overload only serializes the data and supplies the main address.
                return await
                    SendPutRequest(RestServiceUrl, 
                                   methodUrl,
                                   jsonData, 
                                   parameters,
                                   CancellationToken.None,
                                   null,
                                   withoutOutput);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Send PUT request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPutRequest(string methodUrl,
                                    object data,
                                    string parameters,
                                    CancellationToken token,
                                    bool withoutOutput = false)
        {
            try
            {
                var jsonData = JsonConvert.SerializeObject(data);

                return await
                    SendPutRequest(RestServiceUrl,
                        methodUrl,
                        jsonData,
                        parameters,
                        token,
                        null,
                        withoutOutput);
            }
            catch (Exception ex)
            {
                return HandleException(ex, token);
            }
        }

        /// <summary>
        /// Send PUT request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPutRequest(string methodUrl,
                                            object data,
                                            string parameters,
                                            int repeatCount,
                                            CancellationToken token,
                                            bool withoutOutput = false)
        {
            // Delegates with repetWithWebException false, so the loop makes exactly one attempt.
            return await SendPutRequest(methodUrl, data, parameters, repeatCount,
                                        false, token, withoutOutput);
        }

        /// <summary>
        /// Send PUT request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendPutRequest(string methodUrl,
                                            object data,
                                            string parameters,
                                            int repeatCount,
                                            bool repetWithWebException,
                                            CancellationToken token,
                                            bool withoutOutput = false)
        {
            this.repeatCount = repeatCount;
            var tryCommunicate = true;
            // Serialized once outside the loop; the private overload receives text, not the
            // object.
            var textData = JsonConvert.SerializeObject(data);
            T output = null;

            var url = RestServiceUrl;

            while (tryCommunicate)
            {
                tryCommunicate = false;
                try
                {
                    // The private overload already runs GetResult, so output is assigned directly.
                    output = await SendPutRequest(url,
                                                    methodUrl,
                                                    textData,
                                                    parameters,
                                                    token,
                                                    null,
                                                    withoutOutput);
                }
                catch (Exception er)
                {
                    try
                    {
                        tryCommunicate = await
                          HandleException(er, token, methodUrl, repetWithWebException);
                        if (tryCommunicate && !String.IsNullOrEmpty(AlternateRestServiceUrl))
                            url = AlternateRestServiceUrl;
                    }
                    catch(Exception ex)
                    {
                        HandleException(ex, token);
                        tryCommunicate = false;
                    }
                }
            }

            return output;
        }
        #endregion

        #region DELETE
        /// <summary>
        /// Send DELETE request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendDeleteRequest(string methodUrl,
                                            object data,
                                            string parameters,
                                            bool withoutOutput = false)
        {
            try
            {
                var jsonData = JsonConvert.SerializeObject(data);

                // The private SendDeleteRequest builds a request message so that the JSON body
                // travels with the DELETE.
                return await
                    SendDeleteRequest(RestServiceUrl,
                                        methodUrl,
                                        jsonData,
                                        parameters,
                                        CancellationToken.None, 
                                        null,
                                        withoutOutput);
            }
            catch (Exception ex)
            {
                return HandleException(ex);
            }
        }

        /// <summary>
        /// Send DELETE request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendDeleteRequest(string methodUrl,
                                                object data,
                                                string parameters,
                                                CancellationToken token,
                                                bool withoutOutput = false)
        {
            try
            {
                var jsonData = JsonConvert.SerializeObject(data);

                return await
                    SendDeleteRequest(RestServiceUrl,
                        methodUrl,
                        jsonData,
                        parameters,
                        token,
                        null,
                        withoutOutput);
            }
            catch (Exception ex)
            {
                return HandleException(ex, token);
            }
        }

        /// <summary>
        /// Send PUT request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendDeleteRequest(string methodUrl,
                                            object data,
                                            string parameters,
                                            int repeatCount,
                                            CancellationToken token,
                                            bool withoutOutput = false)
        {
            // Delegates with repetWithWebException false, so the loop makes exactly one attempt.
            return await SendDeleteRequest(methodUrl, data, parameters, repeatCount,
                                        false, token, withoutOutput);
        }

        /// <summary>
        /// Send PUT request to current URL address
        /// </summary>
        /// <typeparam name="T">Type of return object</typeparam>
        /// <param name="methodUrl">Address of operation in Restful service</param>
        /// <param name="data">
        /// Object that contains the set of information for current operation
        /// </param>
        /// <returns>Result of returning object</returns>
        public async Task<T> SendDeleteRequest(string methodUrl,
                                            object data,
                                            string parameters,
                                            int repeatCount,
                                            bool repetWithWebException,
                                            CancellationToken token,
                                            bool withoutOutput = false)
        {
            this.repeatCount = repeatCount;
            var tryCommunicate = true;
            // Serialized once so that a retried DELETE repeats the identical body.
            var textData = JsonConvert.SerializeObject(data);

            T output = null;

            var url = RestServiceUrl;

            while (tryCommunicate)
            {
                tryCommunicate = false;
                try
                {
                    // As with PUT, the private overload deserializes, so no separate GetResult is
                    // needed here.
                    output = await SendDeleteRequest(url,
                                                    methodUrl,
                                                    textData,
                                                    parameters,
                                                    token,
                                                    null,
                                                    withoutOutput);
                }
                catch (Exception er)
                {
                    try
                    {
                        tryCommunicate = await
                          HandleException(er, token, methodUrl, repetWithWebException);
                        if (tryCommunicate && !String.IsNullOrEmpty(AlternateRestServiceUrl))
                            url = AlternateRestServiceUrl;
                    }
                    catch (Exception ex)
                    {
                        HandleException(ex, token);
                        tryCommunicate = false;
                    }
                }
            }

            return output;
        }
        #endregion

        /// <summary>
        /// Check the Internet connection
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsDeviceConnectedToInternet()
        {
            try
            {
                // Passes 0 rather than secondsTimeout when requesting the client.
                using (var httpClient = await HttpClientStorage.GetSafetyHttpClient(0))
                {

                    // Clearing ensures no authorization or custom headers already on the client
                    // are sent to the probe address.
                    httpClient.Client.DefaultRequestHeaders.Clear();
                    var response = await httpClient.Client.GetAsync(InternetCheckUrl);

                    // Any 2xx status counts as connected; other statuses give false, as does any
                    // exception caught below.
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }

        }


        /// <summary>
        /// Request to defined address by POST method
        /// </summary>
        /// <param name="methodUrl">The wev API URL address</param>
        /// <param name="data">Request data in JSON format</param>
        /// <param name="timeoutMilliSec">The time to wait</param>
        /// <returns></returns>
        public async Task<string> SendPostRequestWithRawResult(string methodUrl, 
                                                                string data,
                                                                CancellationToken token,
                                                                Encoding encoding = null,
                                                               bool withoutOutput = false,
                                                        string restServiceURL = "")
        {
            // A null encoding means UTF-8 for the body.
            if (encoding == null)
                encoding = Encoding.UTF8;
            
            // An empty restServiceURL means the main address; the retry loops pass the current
            // address here.
            if(string.IsNullOrEmpty(restServiceURL))
                restServiceURL = RestServiceUrl;

            // The log write is awaited before the request is built, so its duration adds to every
            // send.
            await ErrorLog.Instance.AddRecord(ErrorTypes.Operation,
                                      string.Format(
                                      "RestServiceUrl: {0}, MethodUrl: {1}, Encoding: {2}"
                                      , restServiceURL
                                      , methodUrl
                                      , encoding),
                                "Send Request",
                                       "Send POST Request");

            string output = null;

            // The body is the caller's JSON text with ContentType as its media type; StringContent
            // also adds the encoding's charset to the Content-Type header.
            var content = new StringContent(data, encoding, ContentType);

            // No parameters for POST: the address is base plus methodUrl only.
            var url = restServiceURL + methodUrl;

            HttpResponseMessage response = null;

            try
            {
                using (var httpClient = await HttpClientStorage.GetSafetyHttpClient(secondsTimeout))
                {

                    AddHeaders(httpClient.Client);

                    // Cancellation, timeouts and transport failures raise exceptions other than
                    // WebException here, so they skip the catch below and propagate to the
                    // caller's HandleException.
                    response = await httpClient.Client.PostAsync(url, content, token);
                    
                    // The body is read before CheckResponse so that error statuses can carry the
                    // server text in their exceptions.
                    output = await response.Content.ReadAsStringAsync();

                    // Throws for 400, 401, 403, 500 and 503; any other status, 404 included,
                    // returns its body for GetResult to judge.
                    await CheckResponse(response, output);
                }
            }
            catch (WebException ex)
            {
                // HandleExceptionInternal always throws, so output is never returned after a
                // WebException.
                HandleExceptionInternal(ex);
            }
            finally
            {
                // The response is disposed even when CheckResponse throws; its body has already
                // been copied into output.
                if(response != null)
                    response.Dispose();
            }

            return output;
        }

        /// <summary>
        /// Sends a GET to base plus methodUrl plus parameters with the manager's headers and
        /// returns the raw body after CheckResponse; the public GET overloads pass the result to
        /// GetResult.
        /// </summary>
        public async Task<string> SendGetRequestWithRawResult(string methodUrl,
                                                        string parameters,
                                                        CancellationToken token,
                                                        Encoding encoding = null,
                                                        bool withoutOutput = false,
                                                        string restServiceURL = "")
        {
            if (encoding == null)
                encoding = Encoding.UTF8;

            if (string.IsNullOrEmpty(restServiceURL))
                restServiceURL = RestServiceUrl;

            await ErrorLog.Instance.AddRecord(ErrorTypes.Operation,
                                      string.Format(
                                      "RestServiceUrl: {0}, MethodUrl: {1}, Encoding: {2}"
                                      , restServiceURL
                                      , methodUrl
                                      , encoding),
                                "Send Request",
                                       "Send GET Request");

            string output = null;

            // parameters is appended verbatim, so it must bring its own leading '?'; null adds
            // nothing because string concatenation treats null as empty.
            var url = restServiceURL + methodUrl + parameters;

            HttpResponseMessage response = null;

            try
            {
                using (var httpClient = await HttpClientStorage.GetSafetyHttpClient(secondsTimeout))
                {
                    AddHeaders(httpClient.Client);

                    response = await httpClient.Client.GetAsync(url, token);

                    output = await response.Content.ReadAsStringAsync();

                    await CheckResponse(response, output);
                }

            }
            catch (WebException ex)
            {
                HandleExceptionInternal(ex);
            }
            finally
            {
                if (response != null)
                    response.Dispose();
            }

            return output;
        }

        #region Private Method


        /// <summary>
        /// Unlike the raw senders, this takes the base address first, uses it exactly as given and
        /// returns the deserialized object, so the public PUT overloads need no GetResult of their
        /// own.
        /// </summary>
        private async Task<T> SendPutRequest(string restServiceURL,
                                      string methodUrl,
                                      string data,
                                      string parameters,
                                      CancellationToken token,
                                      Encoding encoding = null,
                                      bool withoutOutput = false)
        {
            if (encoding == null)
                encoding = Encoding.UTF8;

            await ErrorLog.Instance.AddRecord(ErrorTypes.Operation,
                                      string.Format(
                                      "RestServiceUrl: {0}, MethodUrl: {1}, Encoding: {2}"
                                      , restServiceURL
                                      , methodUrl
                                      , encoding),
                                "Send Request",
                                       "Send PUT Request");

            string output = null;

            // PUT, unlike POST, appends parameters to the address as well as sending a body.
            var url = restServiceURL + methodUrl + parameters;
            var content = new StringContent(data, encoding, ContentType);

            HttpResponseMessage response = null;

            try
            {
                using (var httpClient = await HttpClientStorage.GetSafetyHttpClient(secondsTimeout))
                {

                    AddHeaders(httpClient.Client);

                    response = await httpClient.Client.PutAsync(url, content, token);

                    output = await response.Content.ReadAsStringAsync();

                    await CheckResponse(response, output);
                }
            }
            catch (WebException ex)
            {
                HandleExceptionInternal(ex);
            }
            finally
            {
                if (response != null)
                    response.Dispose();
            }

            // Bad or empty content raises from here, inside the caller's try.
            return await GetResult(output, withoutOutput);
        }

        private async Task<T> SendDeleteRequest(string restServiceURL,
                                        string methodUrl,
                                        string data,
                                        string parameters,
                                        CancellationToken token,
                                        Encoding encoding = null,
                                        bool withoutOutput = false)
        {
            if (encoding == null)
                encoding = Encoding.UTF8;

            await ErrorLog.Instance.AddRecord(ErrorTypes.Operation,
                                      string.Format(
                                      "RestServiceUrl: {0}, MethodUrl: {1}, Encoding: {2}"
                                      , restServiceURL
                                      , methodUrl
                                      , encoding),
                                "Send Request",
                                       "Send DELETE Request");

            string output = null;

            var url = restServiceURL + methodUrl + parameters;
            var content = new StringContent(data, encoding, ContentType);

            HttpResponseMessage response = null;

            try
            {
                using (var httpClient = await HttpClientStorage.GetSafetyHttpClient(secondsTimeout))
                {
                    // HttpClient.DeleteAsync accepts no content, so an explicit request message
                    // carries the JSON body.
                    var requestMessage = new HttpRequestMessage(HttpMethod.Delete, url)
                    {
                        Content = content
                    };

                    AddHeaders(httpClient.Client);

                    response = await httpClient.Client.SendAsync(requestMessage, token);

                    output = await response.Content.ReadAsStringAsync();

                    await CheckResponse(response, output);
                }
            }
            catch (WebException ex)
            {
                HandleExceptionInternal(ex);
            }
            finally
            {
                if (response != null)
                    response.Dispose();
            }

            // Same deserialization step as PUT; withoutOutput true requires an empty body.
            return await GetResult(output, withoutOutput);
        }

        /// <summary>
        /// Maps selected status codes to typed exceptions; 2xx and unlisted codes fall through
        /// without effect.
        /// </summary>
        private async Task CheckResponse(HttpResponseMessage response,
                                    string output)
        {
            if (response.StatusCode == HttpStatusCode.Forbidden ||
                response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only authorization failures are logged before throwing, and the exception
                // carries the reason phrase rather than the body.
                await ErrorLog.Instance.AddRecord(
                    ErrorTypes.Error, "Verification failed", false);

                throw new VerificationException(response.ReasonPhrase);
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // The body is appended to the message: a 400 with body {"error":"x"} gives "Bad
                // Request - {"error":"x"}".
                throw new NetworkConnectionError("Bad Request - " + output,
                                                 response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                throw new ServiceUnavailableException(output);
            }

            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new InternalServerErrorException(output);
            }
        }

        /// <summary>
        /// Turns body text into T or an exception. When output is expected, empty text throws
        /// NetworkConnectionError and invalid JSON goes to OnBadContent; when withoutOutput is set,
        /// any non-empty text counts as bad content.
        /// </summary>
        private async Task<T> GetResult(string output, bool withoutOutput)
        {
            if (!withoutOutput)
            {
                T result = null;

                try
                {
                    // NetworkConnectionError is not a Json.NET exception, so it skips both catches
                    // below and leaves the method directly.
                    if (!String.IsNullOrEmpty(output))
                        result =
                            JsonConvert.DeserializeObject<T>(output);
                    else
                        throw new NetworkConnectionError("Server response is null");
                }
                catch (JsonReaderException ex)
                {
                    // OnBadContent always throws, so these paths never reach the return.
                    await OnBadContent(output, ex.Message);
                }
                catch (JsonSerializationException ex)
                {
                    await OnBadContent(output, ex.Message);
                }

                // Can still be null when the body is the JSON literal null.
                return result;
            }
            else
            {
                if (!String.IsNullOrEmpty(output))
                {
                    await OnBadContent(output, "Application expect empty result");
                }
            }

            // Reached only when no output was expected and the body was empty.
            return null;
        }


        /// <summary>
        /// Always throws, sorting unusable text into an authorization failure, a format error or a
        /// lost connection. Its callers only pass non-empty text, so data is never null here.
        /// </summary>
        private async Task OnBadContent(string data, string message)
        {
            // Matched case-sensitively on the raw text; for example, a page containing
            // Unauthorized becomes VerificationException whatever the JSON error was.
            if (data.Contains("Access is denied") ||
                data.Contains("Unauthorized") ||
                data.Contains("directory not found"))
            {
                throw new VerificationException(data);
            }

            // A reachable probe address means the server really sent wrong content; an unreachable
            // one means the connection itself failed.
            if (await IsDeviceConnectedToInternet())
            {
                throw new BadContentFormatException(data, message);
            }
            else
            {
                throw new ConnectionLostError(message, 
                                              WebExceptionStatus.ConnectFailure);
            }
        }
        #endregion


        /// <summary>
        /// Resets the client's default headers on every request, so only this manager's
        /// Authorization and CustomHeaders are sent.
        /// </summary>
        private void AddHeaders(HttpClient httpClient)
        {
            httpClient.DefaultRequestHeaders.Clear();
            if(Authorization != null)
                httpClient.DefaultRequestHeaders.Authorization = Authorization;

            // The null-conditional check tolerates CustomHeaders being set to null.
            // DefaultRequestHeaders.Add validates names, so a content header such as Content-Type
            // throws here; the body's media type comes from ContentType instead.
            if(CustomHeaders?.Count() > 0)
            {
                foreach (var header in CustomHeaders)
                {
                    httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
        }
        #region Exception Handling

        /// <summary>
        /// Always throws: network-unavailable errors become ConnectionLostError with
        /// ConnectFailure, and anything else is rethrown.
        /// </summary>
        private void HandleExceptionInternal(Exception ex)
        {
            if (ContainsConnectionLostError(ex))
            {
                throw new ConnectionLostError(ex.Message,
                                              WebExceptionStatus.ConnectFailure);
            }
            else
            {
                throw ex;
            }
        }

        /// <summary>
        /// Decides whether a retry loop may go again: it returns false when the token is cancelled
        /// and true while TryMoreCalls grants attempts. Non-network errors, and network errors
        /// while repeatWithWebException is off, are rethrown; if the probe address is unreachable
        /// as well, ConnectionLostError is thrown instead.
        /// </summary>
        private async Task<bool> HandleException(Exception ex, 
                                                  CancellationToken token,
                                                  string methodUrl,
                                                 bool repeatWithWebException)
        {
            if (ContainsConnectionLostError(ex))
            {
                if (token.IsCancellationRequested)
                    return false;

                // The probe runs after each network failure, so every failed attempt costs an
                // extra request to InternetCheckUrl.
                var result = await IsDeviceConnectedToInternet();

                if (result)
                {
                    // Passing the field by ref makes the decrement persist into the next loop turn
                    // and the next retry call on this instance.
                    if (repeatWithWebException)
                        return TryMoreCalls(ex, token, ref this.repeatCount);
                    else
                        throw ex;
                }
                else
                {
                    throw new ConnectionLostError(ex.Message,
                                      WebExceptionStatus.ConnectFailure);
                }
            }
            else
            {
                throw ex;
            }
        }

        /// <summary>
        /// Uses up one attempt and returns true while any remain. Example: repeatCount 2 becomes 1
        /// and returns true; the next failure makes it 0 and falls through to the exhausted case.
        /// </summary>
        private bool TryMoreCalls(Exception ex,
                                  CancellationToken token,
                                  ref int repeatCount)
        {
            repeatCount--;

            if (repeatCount > 0)
                return true;

            // When called from HandleException the error is always network-unavailable, so this
            // branch is taken there: it returns false after cancellation and otherwise throws
            // ConnectionLostError.
            if (IsOperationsClosed(ex) || ContainsConnectionLostError(ex))
            {
                if (token.IsCancellationRequested)
                    return false;

                // With secondsTimeout 20 the message reads "Operation canceled. Timeout - 20 s".
                throw new ConnectionLostError(
                    String.Format("Operation canceled. Timeout - {0} s",
                                             secondsTimeout),
                                              WebExceptionStatus.ConnectFailure);
            }
            else
            {
                throw ex;
            }
        }

        /// <summary>
        /// Used by the token overloads and by the inner catch of the retry loops. It returns null
        /// only when the token is cancelled and the error is network or timeout related; every
        /// other case throws.
        /// </summary>
        private T HandleException(Exception ex, CancellationToken token)
        {
            if (ContainsConnectionLostError(ex))
            {
                if (token.IsCancellationRequested)
                    return null;
                else
                    throw new ConnectionLostError(ex, ex.Message);
            }
            else if (IsOperationsClosed(ex))
            {
                // Timeout-like failures without cancellation are reported as a lost connection
                // that quotes secondsTimeout.
                if (!token.IsCancellationRequested)
                    throw new ConnectionLostError(
                    String.Format("Operation canceled. Timeout - {0} s",
                    secondsTimeout),
                    WebExceptionStatus.ConnectFailure);
                else return null;
            }
            else
            {
                throw ex;
            }
        }

        /// <summary>
        /// Variant without a token: it throws on every branch, so the return statements that call
        /// it never produce a value.
        /// </summary>
        private T HandleException(Exception ex)
        {
            if (ContainsConnectionLostError(ex))
            {

                throw new ConnectionLostError(ex.Message,
                                              WebExceptionStatus.ConnectFailure);
            }
            else if (IsOperationsClosed(ex))
            {
                throw new ConnectionLostError(
                String.Format("Operation canceled. Timeout - {0} s",
                secondsTimeout),
                WebExceptionStatus.ConnectFailure);
            }
            else
            {
                throw ex;
            }
        }

        /// <summary>
        /// Classification is delegated to the device layer's exceptions handler. Each call logs the
        /// exception details together with the verdict, and some paths check the same exception
        /// twice, which writes two records.
        /// </summary>
        private bool ContainsConnectionLostError(Exception ex)
        {
            var result = Device.Device.Instance.ExceptionsHandler.
                ExceptionIsNetworkNotAvailable(ex);

            ErrorLog.Instance.StartAddRecord(
                ErrorTypes.Operation,
                String.Format("Exception is {0}, with HRESULT {1}, HelpLink {2} "
                              + "and message {3}. Output - {4}"
                                , ex.GetType()
                                , ex.HResult
                                , ex.HelpLink
                                , ex.Message
                                , result),
                                false);

            return result;
        }

        /// <summary>
        /// Counts OperationCanceledException and its subclasses, such as the TaskCanceledException
        /// that HttpClient raises on timeout, as closed operations, along with messages that
        /// mention a closed socket or "timed out".
        /// </summary>
        private bool IsOperationsClosed(Exception ex)
        {
            if (ex is OperationCanceledException
                || (ex.Message.Contains("Socket")
                        && ex.Message.Contains("closed"))
                 || (ex.Message.Contains("timed out")))
                return true;
            else
                return false;
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Exposes the plain and token overloads of an inner RestManager whose replies are
    /// ValidatedResult&lt;T&gt; envelopes, and returns only their Data. It offers no retry
    /// overloads, so each call makes a single attempt against the main address.
    /// </summary>
    public class SkeletonRestManager<T> where T : class
    {
        /// <summary>
        /// Replies are deserialized as ValidatedResult&lt;T&gt;, so the server's JSON must follow
        /// that envelope's property names.
        /// </summary>
        private RestManager<Models.ValidatedResult<T>> restManager;

        #region Contructors
        /// <summary>
        /// Create RestManager with default url addresses
        /// </summary>
        /// <param name="restServiceUrl">Restful services URL address</param>
        /// <param name="alternateRestServiceUrl">
        /// Alternative Restful services URL address. 
        /// WARNING. This address used when the main server url is not available.
        /// </param>
        /// <param name="authorization">Authentication header value</param>
        public SkeletonRestManager(string restServiceUrl,
                            string alternateRestServiceUrl = "",
                            AuthenticationHeaderValue authorization = null)
        {

            // The arguments pass straight through, so RestManager's trailing '/' rule applies here
            // too.
            this.restManager = new RestManager<Models.ValidatedResult<T>>(restServiceUrl,
                                                      alternateRestServiceUrl,
                                                      authorization);
        }
        #endregion

        /// <summary>
        /// Address that IsDeviceConnectedToInternet asks
        /// </summary>
        public string InternetCheckUrl
        {
            get { return this.restManager.InternetCheckUrl; }
            set { this.restManager.InternetCheckUrl = value; }
        }

        public Task SetTimeout(int timeSec)
        {
            // Forwards to the inner manager, whose timeout field is already set when this returns.
            return this.restManager.SetTimeout(timeSec);
        }

        public async Task<T> SendGetRequest(string methodUrl,
                                            string parameters)
        {
            var result = await restManager.SendGetRequest(methodUrl,
                                                        parameters);

            // CheckResult turns the envelope into Data or an exception; a null envelope gives
            // null.
            return CheckResult(result);
        }

        public async Task<T> SendGetRequest(string methodUrl,
                             string parameters,
                             CancellationToken token)
        {
            var result = await restManager.SendGetRequest(methodUrl,
                                                        parameters,
                                                        token);

            // A cancelled token with a network or timeout failure yields a null envelope and
            // therefore a null result.
            return CheckResult(result);
        }

        public async Task<T> SendPostRequest(string methodUrl,
                                      object data)
        {
            var result = await restManager.SendPostRequest(methodUrl,
                                                         data);

            return CheckResult(result);
        }

        public async Task<T> SendPostRequest(string methodUrl,
                                      object data,
                                    CancellationToken token)
        {
            var result = await restManager.SendPostRequest(methodUrl,
                                                         data,
                                                         token);

            return CheckResult(result);
        }

        public async Task<T> SendPutRequest
            (string methodUrl, object data, string parameters)
        {
            // parameters is appended to the address, and data becomes the JSON body.
            var result = await restManager.SendPutRequest(methodUrl, data, parameters);

            return CheckResult(result);
        }

        public async Task<T> SendPutRequest
            (string methodUrl, object data, string parameters, CancellationToken token)
        {
            var result = await restManager.SendPutRequest(methodUrl, data, parameters, token);

            return CheckResult(result);
        }

        public async Task<T> SendDeleteRequest
            (string methodUrl, object data, string parameters)
        {
            var result = await restManager.SendDeleteRequest(methodUrl, data, parameters);

            return CheckResult(result);
        }

        public async Task<T> SendDeleteRequest
            (string methodUrl, object data, string parameters, CancellationToken token)
        {
            var result = await restManager.SendDeleteRequest(methodUrl, 
                                                             data,
                                                             parameters,
                                                             token);

            return CheckResult(result);
        }

        public Task<bool> IsDeviceConnectedToInternet()
        {
            return this.restManager.IsDeviceConnectedToInternet();
        }

        /// <summary>
        /// Order matters: IsSuccess wins even when validation messages are present. Otherwise,
        /// non-empty ValidationMessages raise ValidationException, then a non-empty Message is
        /// wrapped as a single ValidateMessage with that DisplayName, and only an envelope with
        /// neither becomes BadContentFormatException.
        /// </summary>
        private T CheckResult(Models.ValidatedResult<T> result)
        {
            if(result != null)
            {
                // Example: {IsSuccess:false, Message:"Name required"} with no validation messages
                // throws ValidationException holding one entry whose DisplayName is "Name
                // required".
                if(result.IsSuccess)
                    return result.Data;
                else if (result.ValidationMessages != null && result.ValidationMessages.Length > 0)
                    throw new ValidationException(result.ValidationMessages);
                else if(!string.IsNullOrEmpty(result.Message))
                    throw new ValidationException(new Data.Models.ValidateMessage[] { new Data.Models.ValidateMessage()
                                                                                { DisplayName = result.Message }});
                else
                    throw new BadContentFormatException("", result.Message);
            }

            // A null envelope comes from cancellation or from a body that is the JSON literal
            // null.
            return null;
        }

    }
}
