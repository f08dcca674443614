// Stand-in for the licence pool service: keeps the pool in memory and serves only the routes
// that WELBETOR.Activation.LicenseCloudService calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LicensePool
{
    /// <summary>
    /// Routes:
    ///   GET    /health
    ///   GET    /api/v2/licenses?partitionKey=PK
    ///   POST   /api/v2/licenses/PK/RK/checkout   {machineName}
    ///   POST   /api/v2/licenses/PK/RK/complete   {leaseToken}
    ///   POST   /api/v2/licenses/PK/RK/release    {leaseToken}
    ///   GET    /api/licenses?partitionKey=PK
    ///   GET    /api/licenses/PK/RK
    ///   DELETE /api/licenses/PK/RK
    ///   POST   /api/licenses                      LicenseCloudEntity
    /// Any other request gets 404 "Not found", which the client reads as a missing route.
    /// </summary>
    public sealed class PoolServer
    {
        public static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(15);

        private const string LicenseNotFound = "License not found";

        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private readonly object _sync = new object();
        // Keyed by partition key and row key, both compared ordinally as the client sends them.
        private readonly Dictionary<string, PoolLicense> _pool = new Dictionary<string, PoolLicense>();
        private Thread _acceptThread;

        /// <summary>
        /// prefix is an HttpListener prefix ending in "/"; a null or empty apiKey accepts any
        /// request.
        /// </summary>
        public PoolServer(string prefix, string apiKey = null)
        {
            _listener.Prefixes.Add(prefix);
            _apiKey = apiKey;
        }

        public void Start()
        {
            _listener.Start();
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "LicensePool" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            _listener.Close();
            _acceptThread?.Join(TimeSpan.FromSeconds(5));
        }

        private void AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                if (!string.IsNullOrEmpty(_apiKey) && request.Headers["Ocp-Apim-Subscription-Key"] != _apiKey)
                {
                    Send(context, 401, new { error = "Missing or invalid subscription key" });
                    return;
                }

                // Segments are split from the raw path before unescaping, so keys may hold any
                // character, "/" and "@" included.
                var path = request.RawUrl.Split('?')[0];
                var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(Uri.UnescapeDataString).ToArray();
                var method = request.HttpMethod;
                var partitionKey = request.QueryString["partitionKey"];

                if (method == "GET" && Matches(segments, "health"))
                    Send(context, 200, new { status = "Healthy" });
                else if (method == "GET" && (Matches(segments, "api", "v2", "licenses") || Matches(segments, "api", "licenses")))
                    List(context, partitionKey);
                else if (method == "POST" && segments.Length == 6 && Matches(segments.Take(3).ToArray(), "api", "v2", "licenses"))
                    LeaseAction(context, segments[3], segments[4], segments[5]);
                else if (method == "POST" && Matches(segments, "api", "licenses"))
                    Upload(context);
                else if (segments.Length == 4 && Matches(segments.Take(2).ToArray(), "api", "licenses") && (method == "GET" || method == "DELETE"))
                    GetOrDelete(context, segments[2], segments[3], method == "DELETE");
                else
                    Send(context, 404, new { error = "Not found" });
            }
            catch (Exception ex)
            {
                try { Send(context, 500, new { error = ex.Message }); }
                catch { }
            }
        }

        private static bool Matches(string[] segments, params string[] expected)
        {
            return segments.Length == expected.Length
                && segments.Zip(expected, (a, b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase)).All(x => x);
        }

        private void List(HttpListenerContext context, string partitionKey)
        {
            if (string.IsNullOrWhiteSpace(partitionKey))
            {
                Send(context, 400, new { error = "partitionKey is required" });
                return;
            }

            lock (_sync)
            {
                var licenses = _pool.Values.Where(l => l.PartitionKey == partitionKey).OrderBy(l => l.RowKey).ToList();
                Send(context, 200, licenses);
            }
        }

        private void Upload(HttpListenerContext context)
        {
            var entity = ReadBody<PoolLicense>(context);
            if (entity == null || string.IsNullOrWhiteSpace(entity.PartitionKey) || string.IsNullOrWhiteSpace(entity.RowKey)
                || string.IsNullOrEmpty(entity.LicenseData))
            {
                Send(context, 400, new { error = "PartitionKey, RowKey and LicenseData are required" });
                return;
            }

            // An upload of a licence id already in the pool replaces it and ends any lease on it.
            entity.State = "Available";
            entity.CheckedOutMachine = null;
            entity.LeaseExpiry = null;
            entity.LeaseToken = null;
            lock (_sync)
            {
                _pool[Key(entity.PartitionKey, entity.RowKey)] = entity;
            }
            Send(context, 201, entity);
        }

        private void GetOrDelete(HttpListenerContext context, string partitionKey, string rowKey, bool delete)
        {
            lock (_sync)
            {
                if (!_pool.TryGetValue(Key(partitionKey, rowKey), out var license))
                {
                    Send(context, 404, new { error = LicenseNotFound });
                    return;
                }

                if (!delete)
                {
                    Send(context, 200, license);
                    return;
                }

                _pool.Remove(Key(partitionKey, rowKey));
            }
            Send(context, 204, null);
        }

        private void LeaseAction(HttpListenerContext context, string partitionKey, string rowKey, string action)
        {
            if (action != "checkout" && action != "complete" && action != "release")
            {
                Send(context, 404, new { error = "Not found" });
                return;
            }

            var body = ReadBody<LeaseRequest>(context) ?? new LeaseRequest();
            var now = DateTimeOffset.UtcNow;
            lock (_sync)
            {
                if (!_pool.TryGetValue(Key(partitionKey, rowKey), out var license))
                {
                    Send(context, 404, new { error = LicenseNotFound });
                    return;
                }

                var leased = license.LeaseToken != null && license.LeaseExpiry > now;

                if (action == "checkout")
                {
                    if (string.IsNullOrWhiteSpace(body.MachineName))
                    {
                        Send(context, 400, new { error = "machineName is required" });
                        return;
                    }
                    // The machine holding the lease may check out again and gets a new lease.
                    if (leased && !string.Equals(license.CheckedOutMachine, body.MachineName, StringComparison.OrdinalIgnoreCase))
                    {
                        Send(context, 409, new
                        {
                            error = "License is checked out by another machine",
                            checkedOutMachine = license.CheckedOutMachine,
                            leaseExpiry = license.LeaseExpiry
                        });
                        return;
                    }

                    license.State = "CheckedOut";
                    license.CheckedOutMachine = body.MachineName;
                    license.LeaseExpiry = now + LeaseDuration;
                    license.LeaseToken = Guid.NewGuid().ToString("N");
                    Send(context, 200, new
                    {
                        partitionKey = license.PartitionKey,
                        rowKey = license.RowKey,
                        licenseData = license.LicenseData,
                        licenseId = license.LicenseId,
                        leaseToken = license.LeaseToken,
                        leaseExpiry = license.LeaseExpiry
                    });
                    return;
                }

                // complete and release need the token of the current, unexpired lease.
                if (!leased || body.LeaseToken != license.LeaseToken)
                {
                    Send(context, 409, new { error = "Lease token does not match an active lease" });
                    return;
                }

                if (action == "complete")
                {
                    _pool.Remove(Key(partitionKey, rowKey));
                }
                else
                {
                    license.State = "Available";
                    license.CheckedOutMachine = null;
                    license.LeaseExpiry = null;
                    license.LeaseToken = null;
                }
                Send(context, 200, new { status = action == "complete" ? "Completed" : "Released" });
            }
        }

        private static string Key(string partitionKey, string rowKey) => partitionKey + "\n" + rowKey;

        private static T ReadBody<T>(HttpListenerContext context) where T : class
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                try
                {
                    return string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<T>(text, Json);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }

        private static void Send(HttpListenerContext context, int status, object body)
        {
            var response = context.Response;
            response.StatusCode = status;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Json));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        /// <summary>
        /// The pool record, with the fields of the client's LicenseCloudEntity. The lease token is
        /// never listed; only checkout hands it out.
        /// </summary>
        private sealed class PoolLicense
        {
            public string PartitionKey { get; set; }
            public string RowKey { get; set; }
            public string LicenseData { get; set; }
            public string MachineName { get; set; }
            public DateTime ExtractedDate { get; set; }
            public long LicenseId { get; set; }
            public string State { get; set; }
            public string CheckedOutMachine { get; set; }
            public DateTimeOffset? LeaseExpiry { get; set; }

            [JsonIgnore]
            public string LeaseToken { get; set; }
        }

        private sealed class LeaseRequest
        {
            public string MachineName { get; set; }
            public string LeaseToken { get; set; }
        }
    }
}
