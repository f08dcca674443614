/*
 * Talks to a remote license service over HTTP: it lists a pool's licenses, checks one out,
 * completes or releases that checkout, uploads a license and probes health, reporting HTTP and
 * network failures as ApiResult values. All calls but the health probe go through SendWithRetry
 * and, by default, one shared HttpClient carrying the API key and client version headers.
 * _v2Unavailable is shared state: the first route-level 404 from v2 listing or checkout switches
 * both to v1 routes for the rest of the process. The LeaseToken a checkout returns picks the
 * follow-up: a non-null token goes to v2 complete or release, and a null one completes by deleting
 * the entry.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WELBETOR.Activation
{
    public static class LicenseCloudService
    {
        /// <summary>
        /// Replaceable within the assembly. The lambda reads SharedClient only when it is invoked,
        /// so it sees the built client even though this initializer runs before SharedClient's.
        /// SendWithRetry invokes it on every attempt, CheckHealth once per probe.
        /// </summary>
        internal static Func<HttpClient> HttpClientFactory { get; set; } = () => SharedClient;

        /// <summary>
        /// Consulted only by CheckHealth in this class; the other operations call GetApiBaseUrl
        /// directly, so replacing this factory does not redirect them.
        /// </summary>
        internal static Func<string> ApiBaseUrlFactory { get; set; } = GetApiBaseUrl;

        /// <summary>
        /// Sink for the retry and health-probe log lines; the other messages in this class go
        /// straight to AppLog.Info.
        /// </summary>
        internal static Action<string> LogAction { get; set; } = AppLog.Info;

        /// <summary>
        /// Must stay declared above SharedClient: static initializers run in textual order, and
        /// CreateSharedClient reads this value for its header. Falls back to "unknown" when the
        /// assembly has no version.
        /// </summary>
        private static readonly string ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

        /// <summary>
        /// Built once, when the static fields are initialized, so the API key is read from
        /// configuration only then and later changes to it are not picked up.
        /// </summary>
        private static readonly HttpClient SharedClient = CreateSharedClient();

        private static HttpClient CreateSharedClient()
        {
            var client = new HttpClient();
            // Bounds every request sent through this client. An expiry surfaces as
            // TaskCanceledException, which SendWithRetry counts as a timeout, so three timed-out
            // attempts plus the 0.5 s and 1.5 s pauses take about 92 s.
            client.Timeout = TimeSpan.FromSeconds(30);

            var apiKey = GetApiKey();
            if (!string.IsNullOrEmpty(apiKey))
            {
                // Default headers go on every request from this client, so neither the key nor the
                // version has to be added per call.
                client.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", apiKey);
            }
            else
            {
                // A missing key is only logged; the client is still built and requests go out
                // without the header.
                AppLog.Info("Warning: No API key configured - requests will likely fail with 401 Unauthorized");
            }

            client.DefaultRequestHeaders.Add("X-Client-Version", ClientVersion);
            return client;
        }

        private static string GetApiBaseUrl()
        {
            // Read on each call rather than cached, so every operation re-reads configuration and
            // logs the warning again while the setting is absent.
            var url = ConfigurationManager.AppSettings["LicenseManagementServiceUrl"];
            if (string.IsNullOrWhiteSpace(url))
            {
                AppLog.Info("Warning: LicenseManagementServiceUrl not configured in App.config");
                // The empty string is the not-configured signal; the v2 operations, uploads and
                // the health probe test for it with IsNullOrEmpty and fail before sending
                // anything.
                return string.Empty;
            }

            // Removes every trailing slash, e.g. "base//" becomes "base", so appending "/api/..."
            // never yields a double slash.
            return url.TrimEnd('/');
        }

        private static string GetApiKey()
        {
            var apiKey = ConfigurationManager.AppSettings["ApiKey"];
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                AppLog.Info("Warning: ApiKey not configured in App.config - API requests may fail");
                return string.Empty;
            }

            return apiKey;
        }

        private static bool IsTransient(HttpStatusCode statusCode)
        {
            var code = (int)statusCode;
            // Transient means 408, 429 or any 5xx: e.g. a 503 is retried, while a 404 or 409 is
            // returned at once.
            return statusCode == HttpStatusCode.RequestTimeout || code == 429 || code >= 500;
        }

        /// <summary>
        /// Sends the request built by requestFactory up to three times (backoffMs length plus one),
        /// waiting 500 ms before the second attempt and 1500 ms before the third. The factory runs
        /// once per attempt because an HttpRequestMessage cannot be sent twice, and all attempts
        /// carry the same X-Correlation-Id. Returns the first non-transient response, the last
        /// response even if transient, or null when the final attempt times out or hits a network
        /// error; other exceptions propagate.
        /// </summary>
        private static async Task<HttpResponseMessage> SendWithRetry(Func<HttpRequestMessage> requestFactory, string operationName)
        {
            var correlationId = Guid.NewGuid().ToString("N");
            var backoffMs = new[] { 500, 1500 };
            HttpResponseMessage lastResponse = null;

            for (int attempt = 0; attempt <= backoffMs.Length; attempt++)
            {
                if (attempt > 0)
                {
                    // The retry number doubles as the backoff index minus one: retry 1 waits 500
                    // ms, retry 2 waits 1500 ms.
                    LogAction($"{operationName}: retry {attempt} (correlation {correlationId})");
                    await Task.Delay(backoffMs[attempt - 1]);
                    // The earlier transient response is never returned, so it is released here.
                    lastResponse?.Dispose();
                }

                try
                {
                    var request = requestFactory();
                    request.Headers.Add("X-Correlation-Id", correlationId);
                    var response = await HttpClientFactory().SendAsync(request);

                    // On the last attempt (attempt == 2) even a 503 is handed back, so the caller
                    // can classify it.
                    if (!IsTransient(response.StatusCode) || attempt == backoffMs.Length)
                        return response;

                    // Kept only so it can be disposed before the next attempt.
                    lastResponse = response;
                }
                catch (TaskCanceledException)
                {
                    // No cancellation token is passed to SendAsync, so a cancelled send here comes
                    // from the client's Timeout. On earlier attempts the loop simply moves on to
                    // the next pass.
                    LogAction($"{operationName}: timeout on attempt {attempt + 1} (correlation {correlationId})");
                    if (attempt == backoffMs.Length)
                        return null;
                }
                catch (HttpRequestException ex)
                {
                    // Transport failures land here; like timeouts, they are retried until the last
                    // attempt, which returns null so that callers report ApiErrorKind.Network.
                    LogAction($"{operationName}: network error on attempt {attempt + 1}: {ex.Message} (correlation {correlationId})");
                    if (attempt == backoffMs.Length)
                        return null;
                }
            }

            return lastResponse;
        }

        /// <summary>
        /// Maps a failed status to an error kind. The order matters: 404 and 409 are 4xx codes and
        /// must be caught before the generic &gt;= 400 test. E.g. 403 gives Unauthorized, 429 gives
        /// ClientError, 502 gives ServerError, and a 3xx gives Unknown.
        /// </summary>
        internal static ApiErrorKind Classify(HttpStatusCode statusCode)
        {
            var code = (int)statusCode;
            if (statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden) return ApiErrorKind.Unauthorized;
            if (statusCode == HttpStatusCode.NotFound) return ApiErrorKind.NotFound;
            if (statusCode == HttpStatusCode.Conflict) return ApiErrorKind.Conflict;
            if (code >= 500) return ApiErrorKind.ServerError;
            if (code >= 400) return ApiErrorKind.ClientError;
            return ApiErrorKind.Unknown;
        }

        /// <summary>
        /// Prefers the response body as the error detail and falls back to the reason phrase when
        /// the body is blank or cannot be read.
        /// </summary>
        private static async Task<string> ReadError(HttpResponseMessage response)
        {
            try
            {
                var content = await response.Content.ReadAsStringAsync();
                return string.IsNullOrWhiteSpace(content) ? response.ReasonPhrase : content;
            }
            catch
            {
                return response.ReasonPhrase;
            }
        }

        /// <summary>
        /// Network, Unauthorized, ServerError and NotFound get a fixed localized text and drop
        /// detail. All other kinds (Conflict, ClientError, Unknown) return defaultMessage, with
        /// detail after a blank line when present, e.g. "Upload failed" with "bad id" gives "Upload
        /// failed\n\nbad id".
        /// </summary>
        public static string DescribeError(ApiErrorKind kind, string detail, string defaultMessage)
        {
            switch (kind)
            {
                case ApiErrorKind.Network:
                    return Loc.ApiErrorNetwork;
                case ApiErrorKind.Unauthorized:
                    return Loc.ApiErrorUnauthorized;
                case ApiErrorKind.ServerError:
                    return Loc.ApiErrorServerError;
                case ApiErrorKind.NotFound:
                    return Loc.ApiErrorLicenseNotFound;
                default:
                    return string.IsNullOrWhiteSpace(detail) ? defaultMessage : defaultMessage + "\n\n" + detail;
            }
        }

        public static string DescribeError<T>(ApiResult<T> result, string defaultMessage)
            => DescribeError(result.ErrorKind, result.ErrorMessage, defaultMessage);

        /// <summary>
        /// Process-wide and never reset in this class: once a v2 list or checkout call sees a
        /// route-level 404, both operations use the v1 routes for every later call. UploadLicense
        /// does not read it because it only uses the v1 route.
        /// </summary>
        private static bool _v2Unavailable;

        /// <summary>
        /// Lists pool entries through v2, or through v1 once v2 is known to be missing. Unlike the
        /// v1 helper it has no catch, so a malformed JSON body throws to the caller.
        /// </summary>
        public static async Task<ApiResult<List<LicenseCloudEntity>>> ListPoolLicenses(string partitionKey)
        {
            if (_v2Unavailable)
                return await ListPoolLicensesV1(partitionKey);

            var baseUrl = GetApiBaseUrl();
            if (string.IsNullOrEmpty(baseUrl))
                return ApiResult<List<LicenseCloudEntity>>.Fail(ApiErrorKind.Unknown, "API base URL not configured");

            // The key is escaped so characters such as '&' or spaces cannot break the query
            // string; a null partitionKey makes Uri.EscapeDataString throw.
            var url = $"{baseUrl}/api/v2/licenses?partitionKey={Uri.EscapeDataString(partitionKey)}";
            var response = await SendWithRetry(
                () => new HttpRequestMessage(HttpMethod.Get, url),
                "ListPoolLicenses");

            if (response == null) return ApiResult<List<LicenseCloudEntity>>.Fail(ApiErrorKind.Network, "License service is unreachable");

            // Any 404 on the list route is taken as the route being absent, since a list query has
            // no single resource that could be missing.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _v2Unavailable = true;
                AppLog.Info("ListPoolLicenses: server does not expose v2 API, falling back to v1 for this session");
                return await ListPoolLicensesV1(partitionKey);
            }

            if (!response.IsSuccessStatusCode)
                return ApiResult<List<LicenseCloudEntity>>.Fail(Classify(response.StatusCode), await ReadError(response), response.StatusCode);

            var json = await response.Content.ReadAsStringAsync();
            var licenses = JsonConvert.DeserializeObject<List<LicenseCloudEntity>>(json);
            // A JSON null body yields an empty list, so a successful result never carries a null
            // list.
            return ApiResult<List<LicenseCloudEntity>>.Ok(licenses ?? new List<LicenseCloudEntity>());
        }

        /// <summary>
        /// Same query through the v1 route, except that every exception is turned into an Unknown
        /// failure carrying the exception message.
        /// </summary>
        private static async Task<ApiResult<List<LicenseCloudEntity>>> ListPoolLicensesV1(string partitionKey)
        {
            try
            {
                var baseUrl = GetApiBaseUrl();
                var endpoint = baseUrl + "/api/licenses?partitionKey=" + Uri.EscapeDataString(partitionKey);
                var response = await SendWithRetry(
                    () => new HttpRequestMessage(HttpMethod.Get, endpoint),
                    "ListPoolLicensesV1");

                if (response == null) return ApiResult<List<LicenseCloudEntity>>.Fail(ApiErrorKind.Network, "License service is unreachable");

                if (!response.IsSuccessStatusCode)
                    return ApiResult<List<LicenseCloudEntity>>.Fail(Classify(response.StatusCode), await ReadError(response), response.StatusCode);

                var json = await response.Content.ReadAsStringAsync();
                var licenses = JsonConvert.DeserializeObject<List<LicenseCloudEntity>>(json);
                return ApiResult<List<LicenseCloudEntity>>.Ok(licenses ?? new List<LicenseCloudEntity>());
            }
            catch (Exception ex)
            {
                AppLog.Info("ListPoolLicensesV1 exception: " + ex.GetType().Name + ": " + ex.Message);
                return ApiResult<List<LicenseCloudEntity>>.Fail(ApiErrorKind.Unknown, ex.Message);
            }
        }

        /// <summary>
        /// Requests a leased checkout of one entry through v2 POST .../checkout, with the machine
        /// name in the body; a null machineName sends this computer's name. Falls back to v1 when
        /// v2 is marked missing or its route returns 404. A Conflict result carries who holds the
        /// license and until when, if the server says so.
        /// </summary>
        public static async Task<ApiResult<LicenseCheckout>> CheckoutLicense(string partitionKey, string rowKey, string machineName)
        {
            if (_v2Unavailable)
                return await CheckoutLicenseV1(partitionKey, rowKey);

            var baseUrl = GetApiBaseUrl();
            if (string.IsNullOrEmpty(baseUrl))
                return ApiResult<LicenseCheckout>.Fail(ApiErrorKind.Unknown, "API base URL not configured");

            var url = $"{baseUrl}/api/v2/licenses/{Uri.EscapeDataString(partitionKey)}/{Uri.EscapeDataString(rowKey)}/checkout";
            var response = await SendWithRetry(() =>
            {
                var msg = new HttpRequestMessage(HttpMethod.Post, url);
                var body = JsonConvert.SerializeObject(new { machineName = machineName ?? Environment.MachineName });
                msg.Content = new StringContent(body, Encoding.UTF8, "application/json");
                return msg;
            }, "CheckoutLicense");

            if (response == null) return ApiResult<LicenseCheckout>.Fail(ApiErrorKind.Network, "License service is unreachable");

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                var notFoundBody = await ReadError(response);
                // A 404 is ambiguous here. A body containing "License not found" means the v2
                // server exists and the entry is missing, so NotFound is returned; a blank or
                // different body is taken as a missing v2 route and switches the process to v1.
                if (string.IsNullOrWhiteSpace(notFoundBody) || !notFoundBody.Contains("License not found"))
                {
                    _v2Unavailable = true;
                    AppLog.Info("CheckoutLicense: server does not expose v2 API, falling back to v1 for this session");
                    return await CheckoutLicenseV1(partitionKey, rowKey);
                }
                return ApiResult<LicenseCheckout>.Fail(ApiErrorKind.NotFound, notFoundBody, response.StatusCode);
            }

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // The body is read twice, here and for parsing below; both reads see the same text
                // because SendAsync buffers the response content by default.
                var conflictMessage = await ReadError(response);
                var conflictResult = ApiResult<LicenseCheckout>.Fail(ApiErrorKind.Conflict, conflictMessage, response.StatusCode);
                // A parse failure only loses the holder details; the Conflict result with the raw
                // message is still returned.
                try
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var conflict = JsonConvert.DeserializeObject<CheckoutConflictDto>(json);
                    conflictResult.CheckedOutMachine = conflict?.CheckedOutMachine;
                    conflictResult.LeaseExpiry = conflict?.LeaseExpiry;
                }
                catch (Exception ex)
                {
                    AppLog.Info($"CheckoutLicense: failed to parse conflict details: {ex.Message}");
                }
                return conflictResult;
            }

            if (!response.IsSuccessStatusCode)
                return ApiResult<LicenseCheckout>.Fail(Classify(response.StatusCode), await ReadError(response), response.StatusCode);

            var responseJson = await response.Content.ReadAsStringAsync();
            var dto = JsonConvert.DeserializeObject<CheckoutResponseDto>(responseJson);
            // A success status without a payload is turned into a failure, so callers never
            // receive a checkout with empty LicenseData.
            if (dto == null || string.IsNullOrEmpty(dto.LicenseData))
                return ApiResult<LicenseCheckout>.Fail(ApiErrorKind.Unknown, "Checkout succeeded but license payload is empty");

            // LicenseData arrives as base64 and is decoded here; an invalid string throws
            // FormatException out of this method, which has no catch. LicenseId is narrowed from
            // long to uint.
            return ApiResult<LicenseCheckout>.Ok(new LicenseCheckout
            {
                PartitionKey = dto.PartitionKey,
                RowKey = dto.RowKey,
                LicenseData = Convert.FromBase64String(dto.LicenseData),
                LicenseId = (uint)dto.LicenseId,
                LeaseToken = dto.LeaseToken,
                LeaseExpiry = dto.LeaseExpiry
            });
        }

        /// <summary>
        /// Shape of the v2 checkout reply. LeaseExpiry is non-nullable, so a reply without it
        /// deserializes to DateTimeOffset's default value.
        /// </summary>
        private class CheckoutResponseDto
        {
            public string PartitionKey { get; set; }
            public string RowKey { get; set; }
            public string LicenseData { get; set; }
            public long LicenseId { get; set; }
            public string LeaseToken { get; set; }
            public DateTimeOffset LeaseExpiry { get; set; }
        }

        /// <summary>
        /// Optional details of a 409 reply; fields the server leaves out stay null.
        /// </summary>
        private class CheckoutConflictDto
        {
            public string CheckedOutMachine { get; set; }
            public DateTimeOffset? LeaseExpiry { get; set; }
        }

        /// <summary>
        /// v1 has no checkout action: it just GETs the entry, ignores the machine name and takes no
        /// lease on the server.
        /// </summary>
        private static async Task<ApiResult<LicenseCheckout>> CheckoutLicenseV1(string partitionKey, string rowKey)
        {
            try
            {
                var baseUrl = GetApiBaseUrl();
                var url = $"{baseUrl}/api/licenses/{Uri.EscapeDataString(partitionKey)}/{Uri.EscapeDataString(rowKey)}";
                var response = await SendWithRetry(
                    () => new HttpRequestMessage(HttpMethod.Get, url),
                    "CheckoutLicenseV1");

                if (response == null) return ApiResult<LicenseCheckout>.Fail(ApiErrorKind.Network, "License service is unreachable");

                if (!response.IsSuccessStatusCode)
                    return ApiResult<LicenseCheckout>.Fail(Classify(response.StatusCode), await ReadError(response), response.StatusCode);

                var json = await response.Content.ReadAsStringAsync();
                var entity = JsonConvert.DeserializeObject<LicenseCloudEntity>(json);
                if (entity == null || string.IsNullOrEmpty(entity.LicenseData))
                    return ApiResult<LicenseCheckout>.Fail(ApiErrorKind.Unknown, "License payload is empty");

                // A null LeaseToken is the marker CompleteCheckout and ReleaseCheckout use to
                // choose the v1 path; LeaseExpiry is set to MinValue because there is no lease.
                return ApiResult<LicenseCheckout>.Ok(new LicenseCheckout
                {
                    PartitionKey = entity.PartitionKey,
                    RowKey = entity.RowKey,
                    LicenseData = Convert.FromBase64String(entity.LicenseData),
                    LicenseId = entity.LicenseId,
                    LeaseToken = null,
                    LeaseExpiry = DateTimeOffset.MinValue
                });
            }
            catch (Exception ex)
            {
                AppLog.Info("CheckoutLicenseV1 exception: " + ex.GetType().Name + ": " + ex.Message);
                return ApiResult<LicenseCheckout>.Fail(ApiErrorKind.Unknown, ex.Message);
            }
        }

        /// <summary>
        /// Call after a successful CheckoutLicense, passing its LeaseToken unchanged; a non-null
        /// token is posted to .../complete.
        /// </summary>
        public static Task<ApiResult<bool>> CompleteCheckout(string partitionKey, string rowKey, string leaseToken)
        {
            if (leaseToken == null)
                return DeleteLicenseV1(partitionKey, rowKey);   // v1 checkout had no lease: checkout = delete
            return SendLeaseAction(partitionKey, rowKey, leaseToken, "complete");
        }

        /// <summary>
        /// Abandons a checkout: a v2 lease token is posted to .../release, and a null token
        /// completes at once without any request.
        /// </summary>
        public static Task<ApiResult<bool>> ReleaseCheckout(string partitionKey, string rowKey, string leaseToken)
        {
            if (leaseToken == null)
                return Task.FromResult(ApiResult<bool>.Ok(true));  // v1 checkout never locked anything server-side
            return SendLeaseAction(partitionKey, rowKey, leaseToken, "release");
        }

        /// <summary>
        /// Any 2xx counts as success; the response body is not read.
        /// </summary>
        private static async Task<ApiResult<bool>> DeleteLicenseV1(string partitionKey, string rowKey)
        {
            try
            {
                var baseUrl = GetApiBaseUrl();
                var url = $"{baseUrl}/api/licenses/{Uri.EscapeDataString(partitionKey)}/{Uri.EscapeDataString(rowKey)}";
                var response = await SendWithRetry(
                    () => new HttpRequestMessage(HttpMethod.Delete, url),
                    "DeleteLicenseV1");

                if (response == null) return ApiResult<bool>.Fail(ApiErrorKind.Network, "License service is unreachable");

                if (!response.IsSuccessStatusCode)
                    return ApiResult<bool>.Fail(Classify(response.StatusCode), await ReadError(response), response.StatusCode);

                return ApiResult<bool>.Ok(true);
            }
            catch (Exception ex)
            {
                AppLog.Info("DeleteLicenseV1 exception: " + ex.GetType().Name + ": " + ex.Message);
                return ApiResult<bool>.Fail(ApiErrorKind.Unknown, ex.Message);
            }
        }

        /// <summary>
        /// Shared by complete and release: action becomes the last URL segment, e.g. "release"
        /// gives .../{partitionKey}/{rowKey}/release and the operation name "Checkout-release" in
        /// the retry logs. The body is {"leaseToken": token}.
        /// </summary>
        private static async Task<ApiResult<bool>> SendLeaseAction(string partitionKey, string rowKey, string leaseToken, string action)
        {
            var baseUrl = GetApiBaseUrl();
            if (string.IsNullOrEmpty(baseUrl))
                return ApiResult<bool>.Fail(ApiErrorKind.Unknown, "API base URL not configured");

            var url = $"{baseUrl}/api/v2/licenses/{Uri.EscapeDataString(partitionKey)}/{Uri.EscapeDataString(rowKey)}/{action}";
            var response = await SendWithRetry(() =>
            {
                var msg = new HttpRequestMessage(HttpMethod.Post, url);
                var body = JsonConvert.SerializeObject(new { leaseToken });
                msg.Content = new StringContent(body, Encoding.UTF8, "application/json");
                return msg;
            }, "Checkout-" + action);

            if (response == null) return ApiResult<bool>.Fail(ApiErrorKind.Network, "License service is unreachable");

            if (!response.IsSuccessStatusCode)
                return ApiResult<bool>.Fail(Classify(response.StatusCode), await ReadError(response), response.StatusCode);

            return ApiResult<bool>.Ok(true);
        }

        public static async Task<ApiResult<bool>> UploadLicense(uint licenseId, byte[] licenseData, string partitionKey, string machineName)
        {
            var baseUrl = GetApiBaseUrl();
            if (string.IsNullOrEmpty(baseUrl))
                return ApiResult<bool>.Fail(ApiErrorKind.Unknown, "API base URL not configured");

            // A blank partition key is refused before the entity is built, so nothing is sent
            // without a pool.
            if (string.IsNullOrWhiteSpace(partitionKey))
            {
                AppLog.Info("UploadLicense: CRITICAL - PartitionKey is empty! This would cause security issues.");
                return ApiResult<bool>.Fail(ApiErrorKind.Unknown, "Partition key is empty");
            }

            // Built once, outside the request factory, so every retry sends the same
            // ExtractedDate. RowKey is the id in decimal, e.g. 255 gives "255", while
            // UnifiedLicenseItem shows the same id as "000000FF". A blank machineName falls back
            // to this computer's name, and a null licenseData throws in Convert.ToBase64String.
            var entity = new LicenseCloudEntity
            {
                PartitionKey = partitionKey,
                RowKey = licenseId.ToString(),
                LicenseData = Convert.ToBase64String(licenseData),
                MachineName = string.IsNullOrWhiteSpace(machineName) ? Environment.MachineName : machineName,
                ExtractedDate = DateTime.UtcNow,
                LicenseId = licenseId
            };

            // Uploads always use the v1 route, whatever _v2Unavailable holds.
            var url = $"{baseUrl}/api/licenses";
            var response = await SendWithRetry(() =>
            {
                var msg = new HttpRequestMessage(HttpMethod.Post, url);
                msg.Content = new StringContent(JsonConvert.SerializeObject(entity), Encoding.UTF8, "application/json");
                return msg;
            }, "UploadLicense");

            if (response == null) return ApiResult<bool>.Fail(ApiErrorKind.Network, "License service is unreachable");

            if (!response.IsSuccessStatusCode)
                return ApiResult<bool>.Fail(Classify(response.StatusCode), await ReadError(response), response.StatusCode);

            AppLog.Info($"UploadLicense: Successfully uploaded license {licenseId}");
            return ApiResult<bool>.Ok(true);
        }

        /// <summary>
        /// Probes the service's /health endpoint.
        /// A 404 whose body does not mention a status is taken to come from an older v1-only server
        /// and is treated as reachable; any other failure is reported with its classified error kind.
        /// Retried once on a timeout or transient error.
        /// </summary>
        public static async Task<ApiResult<bool>> CheckHealth(System.Threading.CancellationToken cancellationToken = default)
        {
            // Times the whole probe for the log lines.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            LogAction("CheckHealth: starting /health probe");

            // Read through the factory so the URL source can be replaced; the client is likewise
            // fetched once and reused for both attempts.
            var baseUrl = ApiBaseUrlFactory();
            if (string.IsNullOrEmpty(baseUrl))
            {
                LogAction("CheckHealth: aborting - License Management Service URL is not configured");
                return ApiResult<bool>.Fail(ApiErrorKind.Unknown, "License Management Service URL is not configured");
            }

            var url = $"{baseUrl}/health";
            var correlationId = Guid.NewGuid().ToString("N");
            // A single backoff entry means at most two attempts, 500 ms apart.
            var backoffMs = new[] { 500 };
            HttpResponseMessage lastResponse = null;
            var client = HttpClientFactory();

            for (int attempt = 0; attempt <= backoffMs.Length; attempt++)
            {
                if (attempt > 0)
                {
                    LogAction($"CheckHealth: retry {attempt} (correlation {correlationId})");
                    // If the caller's token is already cancelled, this delay throws, and the
                    // cancellation leaves CheckHealth as an exception rather than as a failed
                    // result.
                    await Task.Delay(backoffMs[attempt - 1], cancellationToken);
                }

                // Each attempt gets its own linked source, so the 10 s limit restarts per attempt
                // while the caller's token can still cancel it. The worst case is about 10 + 0.5 +
                // 10 = 20.5 s, unless the client's own timeout is shorter.
                using (var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(10));
                    try
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, url);
                        request.Headers.Add("X-Correlation-Id", correlationId);
                        var response = await client.SendAsync(request, cts.Token);

                        // As in SendWithRetry, the final attempt keeps even a transient status;
                        // earlier transient responses are disposed before the retry.
                        if (!IsTransient(response.StatusCode) || attempt == backoffMs.Length)
                        {
                            lastResponse = response;
                            break;
                        }
                        response.Dispose();
                    }
                    catch (TaskCanceledException)
                    {
                        // Catches both the 10 s limit and caller cancellation, and treats them
                        // alike.
                        LogAction($"CheckHealth: timeout on attempt {attempt + 1} (correlation {correlationId})");
                        if (attempt == backoffMs.Length)
                            return ApiResult<bool>.Fail(ApiErrorKind.Network, "License service is unreachable");
                    }
                    catch (HttpRequestException ex)
                    {
                        LogAction($"CheckHealth: network error on attempt {attempt + 1}: {ex.Message} (correlation {correlationId})");
                        if (attempt == backoffMs.Length)
                            return ApiResult<bool>.Fail(ApiErrorKind.Network, "License service is unreachable");
                    }
                }
            }

            if (lastResponse == null)
            {
                LogAction($"CheckHealth: failed - no response after retries ({stopwatch.ElapsedMilliseconds}ms, correlation {correlationId})");
                return ApiResult<bool>.Fail(ApiErrorKind.Network, "License service is unreachable");
            }

            if (lastResponse.StatusCode == HttpStatusCode.NotFound)
            {
                var body = await ReadError(lastResponse);
                // A 404 whose body mentions "status" is taken as a real answer from a health route
                // and falls through, to be reported as NotFound.
                if (string.IsNullOrWhiteSpace(body) || !body.Contains("status"))
                {
                    LogAction($"CheckHealth: /health not found - assuming v1-only server ({stopwatch.ElapsedMilliseconds}ms, correlation {correlationId})");
                    return ApiResult<bool>.Ok(true);
                }
            }

            if (!lastResponse.IsSuccessStatusCode)
            {
                // Logs the code, kind and body, e.g. "503 (ServerError)", before returning the
                // failure.
                var errorKind = Classify(lastResponse.StatusCode);
                var errorBody = await ReadError(lastResponse);
                LogAction($"CheckHealth: service returned {(int)lastResponse.StatusCode} ({errorKind}) - {errorBody} ({stopwatch.ElapsedMilliseconds}ms, correlation {correlationId})");
                return ApiResult<bool>.Fail(errorKind, errorBody, lastResponse.StatusCode);
            }

            LogAction($"CheckHealth: service is healthy ({stopwatch.ElapsedMilliseconds}ms, correlation {correlationId})");
            return ApiResult<bool>.Ok(true);
        }
    }
}
