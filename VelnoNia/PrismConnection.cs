/*
 * Wraps HTTP calls to a cluster's REST API and returns the body as a string or as objects parsed
 * by JavaScriptSerializer. CheckPrismConnection and each Connect method pass their verb, the JSON
 * content type and the standard timeout to ResultFromHttpRequest, which builds the request,
 * retries status codes listed in the configuration and otherwise throws. Authentication is kept
 * per cluster IP in MemoryCache.Default. With no cached entry, a request sends the given
 * Authorization header and a fresh cookie container, and a 200 reply may cache that container.
 * Later requests send the cached cookies instead. A 401 drops the entry.
 */
using VelnoNia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.IO.Compression;
using System.Runtime.Caching;
using System.Net.NetworkInformation;

namespace VelnoNia
{
    public class PrismConnection
    {
        /// <summary>
        /// Supplies the retry count and retryable status codes that ResultFromHttpRequest reads on
        /// every call; a null config makes that method throw as soon as it reads them.
        /// </summary>
        RALRONIAConfig RalroniaConfig;

        public PrismConnection(RALRONIAConfig ralroniaConfig)
        {
            RalroniaConfig = ralroniaConfig;
        }
       
        /// <summary>
        /// Gives true only when the request ends in 200 or 201 and the body deserializes to a
        /// non-null object. A 202 or 204 reply makes ResultFromHttpRequest return null, so the
        /// result is false. An error status that is not retried, or whose retries run out, throws
        /// instead of returning false.
        /// </summary>
        public bool CheckPrismConnection(string requestUrl,string requestHeaderString, string clusterIp, HttpRequestType req = HttpRequestType.GET)
        {
            using (RalroniaEntryExitTrace ralroniaTrace = new RalroniaEntryExitTrace("PrismConnection.CheckPrismConnection"))
            {
                string result = ResultFromHttpRequest(requestUrl, requestHeaderString, string.Empty, clusterIp, req, null, RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_JSON, RALRONIAHelper.HTTP_REQUEST_TIMEOUT);
                // Uses the serializer's default MaxJsonLength, so a body longer than that limit
                // throws during deserialization rather than returning false.
                var jsonObject = result == null ? null : new JavaScriptSerializer(new JsonObjectTypeResolver()).DeserializeObject(result);
                if(jsonObject!=null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Connects Welrotra Databse via HTTP Get and returns string output.
        /// This function to support large JSON Object Deserialization.
        /// </summary>
        /// <param name="requestUrl">Request URL</param>
        /// <param name="requestHeaderString">Header containing authentication string</param>
        /// <returns>Json Returned from HTTP</returns>
        public object ConnectWelrotraGET(string requestUrl, string requestHeaderString, string clusterIp)
        {
            using (RalroniaEntryExitTrace ralroniaTrace = new RalroniaEntryExitTrace("PrismConnection.ConnectWelrotraGET"))
            {
                string result = ResultFromHttpRequest(requestUrl, requestHeaderString, string.Empty, clusterIp, HttpRequestType.GET, null, RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_JSON, RALRONIAHelper.HTTP_REQUEST_TIMEOUT);

                // Parse JSON objects, with the limits defined somewhat arbitrarily
                var serializer = new JavaScriptSerializer(new JsonObjectTypeResolver()) { MaxJsonLength = Int32.MaxValue };
                // MaxJsonLength is raised to Int32.MaxValue only in this method; the POST, PUT and
                // DELETE wrappers and CheckPrismConnection keep the default limit, so very large
                // bodies parse only here. A null result from the request is returned as null
                // without parsing.
                var jsonObject = result == null ? null : serializer.DeserializeObject(result);
                return jsonObject;
            }
        }

        /// <summary>
        /// Sends the same GET as ConnectWelrotraGET but returns the raw body, leaving parsing and
        /// its size limit to the caller; a 2xx reply other than 200 or 201 gives null.
        /// </summary>
        public string ConnectWelrotraGETAsString(string requestUrl, string requestHeaderString, string clusterIp)
        {
            using (RalroniaEntryExitTrace ralroniaTrace = new RalroniaEntryExitTrace("PrismConnection.ConnectWelrotraGETAsString"))
            {
                string result = ResultFromHttpRequest(requestUrl, requestHeaderString, string.Empty, clusterIp, HttpRequestType.GET, null, RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_JSON, RALRONIAHelper.HTTP_REQUEST_TIMEOUT);
                return result;
            }
        }

        /// <summary>
        /// Connects Welrotra Databse via HTTP POST and returns JSON Object Output
        /// </summary>
        /// <param name="requestUrl">Request URL</param>
        /// <param name="requestHeaderString">Header containing authentication string</param>
        /// <param name="jsonData">JSON body</param>
        /// <returns>Json Returned from HTTP</returns>
        public object ConnectWelrotraPOST(string requestUrl, string requestHeaderString, string jsonData, string clusterIp)
        {
            using (RalroniaEntryExitTrace ralroniaTrace = new RalroniaEntryExitTrace("PrismConnection.ConnectWelrotraPOST"))
            {
                // jsonData must not be null: for POST it is measured for logging and then UTF-8
                // encoded before sending, and both steps fail on null. An empty string is sent as
                // a zero-byte body.
                string result = ResultFromHttpRequest(requestUrl, requestHeaderString, jsonData, clusterIp, HttpRequestType.POST, null, RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_JSON, RALRONIAHelper.HTTP_REQUEST_TIMEOUT);
                var jsonObject = result == null ? null : new JavaScriptSerializer(new JsonObjectTypeResolver()).DeserializeObject(result);
                return jsonObject;
            }
        }

        /// <summary>
        /// Connects Welrotra Databse via HTTP PUT and returns JSON Object Output
        /// </summary>
        /// <param name="requestUrl">Request URL</param>
        /// <param name="requestHeaderString">Header containing authentication string</param>
        /// <param name="jsonData">JSON body</param>
        /// <returns>Json Returned from HTTP</returns>
        public object ConnectWelrotraPUT(string requestUrl, string requestHeaderString, string jsonData,string clusterIp)
        {
            using (RalroniaEntryExitTrace ralroniaTrace = new RalroniaEntryExitTrace("PrismConnection.ConnectWelrotraPUT"))
            {
                // Like POST, a PUT always writes a body, so an empty jsonData still opens the
                // request stream and writes zero bytes.
                string result = ResultFromHttpRequest(requestUrl, requestHeaderString, jsonData,clusterIp, HttpRequestType.PUT, null, RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_JSON, RALRONIAHelper.HTTP_REQUEST_TIMEOUT);
                var jsonObject = result == null ? null : new JavaScriptSerializer(new JsonObjectTypeResolver()).DeserializeObject(result);
                return jsonObject;
            }
        }

        /// <summary>
        /// Connects Welrotra Databse via HTTP DELETE and returns JSON Object Output
        /// </summary>
        /// <param name="requestUrl">Request URL</param>
        /// <param name="requestHeaderString">Header containing authentication string</param>
        /// <param name="jsonData">JSON body</param>
        /// <returns>Json Returned from HTTP</returns>
        public object ConnectWelrotraDELETE(string requestUrl, string requestHeaderString, string jsonData, string clusterIp)
        {
            using (RalroniaEntryExitTrace ralroniaTrace = new RalroniaEntryExitTrace("PrismConnection.ConnectWelrotraDELETE"))
            {
                // DELETE writes a body only when jsonData is non-empty; with an empty string the
                // request goes out with no request stream at all.
                string result = ResultFromHttpRequest(requestUrl, requestHeaderString, jsonData, clusterIp, HttpRequestType.DELETE, null, RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_JSON, RALRONIAHelper.HTTP_REQUEST_TIMEOUT);
                var jsonObject = result == null ? null : new JavaScriptSerializer(new JsonObjectTypeResolver()).DeserializeObject(result);
                return jsonObject;
            }
        }

        /// <summary>
        /// Pings Host and returns result.
        /// </summary>
        /// <param name="sHostname">Host</param>
        /// <returns>True if pingable. False if not.</returns>
        public bool GetPingReply(string sHostname)
        {
            Utils.logger.TraceMsg("ping host: {0}", sHostname);

            using (Ping pingSend = new Ping())
            {
                // Sends a single ICMP echo with a 3000 ms timeout (300 * 10) and treats any status
                // other than Success, such as TimedOut, as unreachable. A host name that cannot be
                // resolved makes Send throw rather than return false.
                PingReply reply = pingSend.Send(sHostname, 300 * 10);
                if (reply != null && reply.Status == IPStatus.Success)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Calls the Welrotra REST API and converts the result to a string by reading the response stream.
        /// </summary>
        /// <param name="requestUrl">Request URL</param>
        /// <param name="requestHeaderString">Request header</param>
        /// <param name="jsonData">JSON body</param>
        /// <returns>Welrotra API Response</returns>
        public string ResultFromHttpRequest(string requestUrl, string requestHeaderString, string jsonData, string clusterIp, HttpRequestType requestMethod, IDictionary<string, string> requestHeaders, string contentType, int httpRequestTimeout)
        {
            using(RalroniaEntryExitTrace ralroniaTrace = new RalroniaEntryExitTrace("ResultFromHttpRequest"))
            {
                bool resendRequest = false;
                // Starts at 1 and is compared with ReqRetryCount before each retry. With
                // ReqRetryCount = 3, failures after sends one, two and three are retried, because
                // retryCount is 1, 2 and 3, all of which are <= 3. A fourth failure finds 4 > 3
                // and throws, so the request goes out at most four times.
                int retryCount = 1;
                int reqRetryCount = RalroniaConfig.RALRONIARetryConfig.ReqRetryCount;
                // Status codes eligible for retry, held as integers and matched against the
                // WebException's HTTP status; any other code throws at once.
                List<int> reqsToRetry = RalroniaConfig.RALRONIARetryConfig.ReqsToRetry;

                // Track if a cached session cookie is not being used
                CookieContainer cookieContainer = null;
                // Set once any pass used a cached cookie container and never reset. After a 401 on
                // cached cookies, the retry sends the Authorization header. A 401 on a request
                // that only ever sent the header is not retried.
                bool isCachedCookieEstablished = false;
                
                // Assigns the process-wide ServicePointManager protocol list on every call, so it
                // also governs every other HttpWebRequest the process opens afterwards.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                Utils.logger.TraceMsg("ResultFromHttpRequest:\nHttp Url = {0}", requestUrl);
                do
                {
                    // Cleared at the top of each pass so that only the WebException handler can
                    // schedule another iteration.
                    resendRequest = false;
                    // A new request object is built on every pass, because an HttpWebRequest that
                    // has already been sent cannot be sent again.
                    HttpWebRequest httpWebRequest = WebRequest.Create(requestUrl) as HttpWebRequest;
                    try
                    {

                        // A URL whose scheme yields a non-HTTP request, such as ftp, makes this
                        // null. Nothing is sent, the loop ends, and the method returns null.
                        if (httpWebRequest != null)
                        {
                            httpWebRequest.Method = requestMethod.ToString();
                            // The body is sent with the headers instead of after a 100 Continue
                            // reply. ServicePoint is shared by requests to the same host, so the
                            // setting applies to them too.
                            httpWebRequest.ServicePoint.Expect100Continue = false;
                            // HttpWebRequest.Timeout is in milliseconds and covers the wait for
                            // the response.
                            httpWebRequest.Timeout = httpRequestTimeout;
                            //Skip Cert sign check for this request only
                            httpWebRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

                            // Returns the cached container when one exists and no Authorization
                            // header is added. It returns null when it instead attached a new
                            // container plus the header, and that null is what later decides
                            // whether cookies get cached.
                            cookieContainer = SetAuthorizationHeaderOrCookieContainer(httpWebRequest, clusterIp, requestHeaderString);

                            if (cookieContainer != null)
                            {
                                isCachedCookieEstablished = true;
                            }

                            // Every caller in this class passes null. Headers given here are added
                            // after any Authorization header, and restricted names such as
                            // Content-Type must be set through properties, because Headers.Add
                            // rejects them.
                            if (requestHeaders != null)
                            {
                                foreach (KeyValuePair<string, string> header in requestHeaders)
                                {
                                    httpWebRequest.Headers.Add(header.Key, header.Value);
                                }
                            }

                            // The content type is set for every verb, including a GET that carries
                            // no body.
                            httpWebRequest.ContentType = contentType;
                            httpWebRequest.KeepAlive = RALRONIAHelper.CONNECTION_KEEP_ALIVE;


                        // POST and PUT always write a body, even an empty one; DELETE writes one
                        // only for non-empty jsonData; GET never does.
                        if ((requestMethod == HttpRequestType.POST) || (requestMethod == HttpRequestType.PUT) || (requestMethod == HttpRequestType.DELETE && !string.IsNullOrEmpty(jsonData)))
                        {
                            // Bodies are traced only for non-stream content types under 5000
                            // characters: a 4999-character JSON string is logged, but one of 5000
                            // characters is not.
                            if(!contentType.Equals(RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_STREAM) && jsonData.Length < 5000)
                                Utils.logger.TraceMsg("SendWebRequest:\nHttp Post or Put Body = {0}", jsonData.ToString());
                            // The length written is the UTF-8 byte count, which exceeds
                            // jsonData.Length when the text holds non-ASCII characters.
                            byte[] byteArray = Encoding.UTF8.GetBytes(jsonData);                            
                            using (var postStream = httpWebRequest.GetRequestStream())
                            {
                                postStream.Write(byteArray, 0, byteArray.Length);
                            }
                        }

                // GetResponse throws WebException for 4xx and 5xx replies, which sends control to
                // the handler below, so code past this point sees only non-error statuses.
                using (HttpWebResponse response = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                // Cookies are cached only after a 200 on a request that sent the Authorization
                // header. A 201, or a request that already used the cached container, leaves the
                // cache as it is.
                if (response != null && response.StatusCode == HttpStatusCode.OK && cookieContainer == null)
                {
                    CacheCookieContainer(httpWebRequest.CookieContainer, response, clusterIp);
                }

                // Success is limited to 200 and 201; any other status GetResponse lets through,
                // such as 202 or 204, is logged and gives null.
                if (response == null || ( response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created))
                {
                    Utils.logger.TraceErr("SendWebRequest: HttpWebResponse StatusCode = {0}", response.StatusCode);
                    return null;
                }

                // Grab the response
                Stream dataStream = response.GetResponseStream();
                if (dataStream == null)
                {
                    Utils.logger.TraceErr("SendWebRequest: HttpWebResponse is null.");
                    return null;
                }

                //Read the content.
                string responseDetails = (new StreamReader(dataStream)).ReadToEnd();
                    // StreamReader decodes with its default UTF-8 encoding unless the stream
                    // starts with a byte order mark; the charset the server declares is not
                    // consulted.
                    return responseDetails;
                }
                }
                }
                catch (WebException ex)
                {
                    // ex.Response is null when no HTTP reply arrived, for example on a timeout or
                    // a refused connection; that gives code 0 and leads straight to the non-retry
                    // throw. Otherwise the error response is disposed once the handler finishes.
                    using (HttpWebResponse httpResponse = ex.Response as HttpWebResponse)
                    {

                        // GetHashCode of the status enum returns its integer value, so
                        // Unauthorized gives 401, the form in which ReqsToRetry holds codes.
                        int code = httpResponse != null ? httpResponse.StatusCode.GetHashCode() : 0;
                        if (httpResponse != null && reqsToRetry.Contains(code))
                        {
                            if (retryCount <= reqRetryCount)
                            {
                                resendRequest = true;
                                // This branch is reached only when 401 is listed in ReqsToRetry
                                // and retries remain. Removing the entry makes the next pass send
                                // the Authorization header with a new container.
                                if(httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    // Unauthorized. Remove the token from the cache.
                                    MemoryCache.Default.Remove(clusterIp);
                                    Utils.logger.TraceMsg("ResultFromHttpRequest: Received {0}-{1} from server." +
                                        "Removed cookie from cache", 
                                        httpResponse.StatusCode.GetHashCode(), httpResponse.StatusCode);
                                    // A 401 when no cached cookie was ever used means the header
                                    // itself was rejected, so retrying would repeat the same
                                    // failure.
                                    if (!isCachedCookieEstablished)
                                    {
                                        // Do not retry. Need to throw error and let the user know 
                                        // something is wrong
                                        resendRequest = false;
                                    }
                                    
                                }
                            }
                            if(resendRequest)
                            {
                                Utils.logger.TraceMsg("ResultFromHttpRequest: Retrying request for - {0}-{1}, Retry no. - {2}", 
                                    httpResponse.StatusCode.GetHashCode(), httpResponse.StatusCode, retryCount);
                                // Counted only when a retry is actually scheduled, which is what
                                // bounds the loop.
                                retryCount++;
                            }
                            else
                            {
                                // Runs when retries are used up or when a 401 arrives on the
                                // header path. Callers get a plain Exception whose message holds
                                // the URL, statuses, response body and WebException text.
                                string errorMessage = formatWebException(ex, requestUrl, null);
                                Utils.logger.TraceErr("ResultFromHttpRequest: Request retries are completed - {0}. Exception - {1}",
                                    reqRetryCount, errorMessage);
                                throw new Exception(errorMessage);
                            }
                        }
                        else
                        {
                            // Status codes not in ReqsToRetry, and failures without an HTTP reply,
                            // throw at once with no retry.
                            string errorMessage = formatWebException(ex, requestUrl, null);
                            Utils.logger.TraceErr("ResultFromHttpRequest: {0}", errorMessage);
                            throw new Exception(errorMessage);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Catches failures from the try block other than WebException, logs them and
                    // rethrows with the original stack. Exceptions thrown from the WebException
                    // handler above do not pass through here.
                    Utils.logger.TraceErr("ResultFromHttpRequest: Exception = {0}\n" +
                                        "Request Url = {1}\n" +
                                        "Request Body = {2}", ex.ToString(), requestUrl, jsonData);
                    throw;
                }
            } while (resendRequest);
                // Reached only when the loop ends without returning or throwing, which happens
                // only when the created request was not an HttpWebRequest.
                return null;
            }
            }


        private static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Looks up the cluster IP in the cookie cache. On a miss, it gives the request a new empty
        /// container, so cookies set by the server are captured for CacheCookieContainer, and it
        /// adds the Authorization header. On a hit, it reuses the cached container without the
        /// header. It returns only the cached container, or null, never the new one.
        /// </summary>
        private CookieContainer SetAuthorizationHeaderOrCookieContainer(HttpWebRequest httpWebRequest, string clusterIp, string authorizationHeaderString)
        {
            CookieContainer cookieContainer = GetCookieContainerFromCache(clusterIp);

            if (cookieContainer == null)
            {
                Utils.logger.TraceMsg("RALRONIAProvisioning.PrismConnection.SetAuthorizationHeaderOrCookieContainer(): cache does not contain entry for cluster: {0}", clusterIp);

                httpWebRequest.CookieContainer = new CookieContainer();
                httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, authorizationHeaderString);

                Utils.logger.TraceMsg("RALRONIAProvisioning.PrismConnection.SetAuthorizationHeaderOrCookieContainer(): Authorization header is added to httpwebrequest");
            }
            else
            {
                Utils.logger.TraceMsg("RALRONIAProvisioning.PrismConnection.SetAuthorizationHeaderOrCookieContainer(): cache contains entry for cluster: {0}", clusterIp);

                httpWebRequest.CookieContainer = cookieContainer;

                Utils.logger.TraceMsg("RALRONIAProvisioning.PrismConnection.SetAuthorizationHeaderOrCookieContainer(): Existing cookiecontainer is assigned to httpwebrequest");
            }

            return cookieContainer;
        }

        /// <summary>
        /// Adds cookie container to cache for clusterip
        /// </summary>
        /// <param name="cookieContainer">Cookie</param>
        /// <param name="clusterIp">cluster ip</param>
        private void CacheCookieContainer(CookieContainer cookieContainer, HttpWebResponse httpWebResponse, string clusterIp)
        {
            // Called only after a 200 on the header path, with the request's own container, which
            // by then holds any cookies the response set.
            Utils.logger.TraceMsg("CacheCookieContainer: Add cookie container for cluster ip : {0}", clusterIp);
            try
            {
                string cacheKey = clusterIp;
                object cachedEntry = MemoryCache.Default.Get(cacheKey);
                // An entry already present for this IP, for example one stored by another request,
                // is kept, and this container is dropped.
                if (cachedEntry != null)
                    return;
                Cookie sessionCookie = null;
                //Get the session cookie
                if (httpWebResponse.Cookies.Count > 0)
                {
                    foreach (Cookie cookie in httpWebResponse.Cookies)
                    {
                        // The first cookie with a future expiry is taken as the session cookie.
                        // Cookies with no expiry have Expires equal to DateTime.MinValue and are
                        // skipped, so a response that sets only those caches nothing.
                        if (cookie.Expires.ToLocalTime() > DateTime.Now)
                        {
                            sessionCookie = cookie;
                            break;
                        }
                    }
                }
                if (sessionCookie != null)
                {
                    DateTime sessionCookieExpirationTime = sessionCookie.Expires.ToLocalTime();
                    // The cache lifetime is the cookie's local expiry shifted by the configured
                    // number of minutes. For example, a value of 5 and an expiry of 10:30 keep the
                    // entry until 10:35.
                    DateTime cachedSessioncookieExpirationtime = sessionCookieExpirationTime.AddMinutes(RALRONIAHelper.SESSION_AND_CACHED_SESSION_EXPIRATION_TIME_DIFFERENCE);
                    // AddOrGetExisting never overwrites, so an entry added since the check above
                    // wins and this container is discarded.
                    MemoryCache.Default.AddOrGetExisting(cacheKey, cookieContainer, cachedSessioncookieExpirationtime);
                    Utils.logger.TraceMsg("CacheCookieContainer: Added Token to memory Cache. Cluster {0} is added to cache with expiration time: {1}", clusterIp, cachedSessioncookieExpirationtime);
                }
                else
                {
                    Utils.logger.TraceMsg("CacheCookieContainer - No session cookie found");
                }
            }
            catch
            {
                // Any failure while reading cookies or caching is logged and swallowed, so the
                // response body is still returned; the next request simply sends the header again.
                Utils.logger.TraceErr("CacheCookieContainer - Error while fetching session cookie.");
            }
        }

        private CookieContainer GetCookieContainerFromCache(string clusterIp)
        {
            Utils.logger.TraceMsg(string.Format("RALRONIAProvisioning.PrismConnection.GetCookieContainerFromCache(): Get cookie container from cache for cluster : {0}", clusterIp));
            CookieContainer cookieContainer = null;
            if (MemoryCache.Default.Get(clusterIp) != null)
            {
                // Reads the cache a second time. An entry that expires between the two reads, or
                // one that is not a CookieContainer, yields null and so leads to the header path.
                cookieContainer = MemoryCache.Default.Get(clusterIp) as CookieContainer;
            }
            return cookieContainer;
        }

        /// <summary>
        /// Returns a format string
        /// </summary>
        /// <param name="ex">WebException</param>
        /// <param name="requestUrl">Request URL</param>
        /// <param name="requestBody">Request body</param>
        /// <returns>String formatting</returns>
        private string formatWebException(WebException ex, string requestUrl, string requestBody)
        {
            // construct a standard exception string to be used in the message to event log
            string errString = "Request Url = {0}\n" +
                             "Request Body = {1},\n" +
                             "Request status : {2}, \n" +
                             "Http Status :{3},\n" +
                             "Response : {4},\n" +
                             "Exception :{5}";

            // Stays 0 when the exception carries no HTTP response, such as on a timeout, so the
            // message shows status 0.
            int? httpStatus = 0;
            string responseString = string.Empty;
            HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
            if (httpResponse != null)
            {
                httpStatus = (int?)httpResponse.StatusCode;
                Stream responseStream = httpResponse.GetResponseStream();
                if (responseStream != null)
                {
                    // Puts the server's error body into the message; this consumes the response
                    // stream.
                    responseString = new StreamReader(responseStream).ReadToEnd();
                }
            }
            // Both callers pass null for requestBody, which string.Format renders as empty, so the
            // Request Body field is blank.
            return (string.Format(errString, requestUrl, requestBody, ex.Status, httpStatus, responseString, ex.ToString()));
        }
    }


    /// <summary>
    /// Logs Entry when constructed and Exit when disposed. Used in a using block, it writes an Exit
    /// for each Entry even when the wrapped call throws.
    /// </summary>
    public class RalroniaEntryExitTrace : IDisposable
    {
        private string _tracemodule = string.Empty;
        public RalroniaEntryExitTrace(string tracemodule)
        {
            _tracemodule = tracemodule;
            Utils.logger.TraceMsg("Entry: {0}", tracemodule);
        }
        public void Dispose()
        {
            Utils.logger.TraceMsg("Exit: {0}", _tracemodule);
        }
    }
}
