/*
 * Tests LicenseCloudService in two groups: a live round trip through the pool server that
 * TestEnvironment starts, and rules that need no server, covering error classification, user texts
 * and lease state. The round trip follows one licence through upload, listing, checkout, a
 * conflicting checkout, release, a second checkout and completion, after which the pool is empty.
 * HttpClientFactory is a static hook, so the test that replaces it to count requests restores it
 * in finally.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using WELBETOR.Activation.Properties;
using WELBETOR.Activation.Services;
using Xunit;

namespace WELBETOR.Activation.Tests
{
    /// <summary>
    /// LicenseCloudService against the pool stand-in started by TestEnvironment.
    /// </summary>
    [Collection(TestEnvironment.Name)]
    public class LicenseCloudServiceTests
    {
        [Fact]
        public async Task PoolRoundTrip_UploadListCheckoutConflictReleaseComplete()
        {
            // The listing must hold exactly the licence this test uploads, so the pool name is not
            // used by any other test.
            const string pool = "roundtrip.example";
            // The data includes a byte above 127, and checkout must return the same four bytes.
            var data = new byte[] { 1, 2, 3, 250 };

            Assert.True((await LicenseCloudService.UploadLicense(4711u, data, pool, "PC-A")).Success);

            var listed = await LicenseCloudService.ListPoolLicenses(pool);
            Assert.True(listed.Success, listed.ErrorMessage);
            var entity = Assert.Single(listed.Value);
            // The row key is the licence id as decimal text, and a freshly uploaded licence is not
            // checked out.
            Assert.Equal(("4711", 4711u, "PC-A", false), (entity.RowKey, entity.LicenseId, entity.MachineName, entity.IsCheckedOut));

            var first = await LicenseCloudService.CheckoutLicense(pool, entity.RowKey, "PC-B");
            Assert.True(first.Success, first.ErrorMessage);
            Assert.Equal(data, first.Value.LicenseData);
            // The lease token from this checkout is what release uses below.
            Assert.False(string.IsNullOrEmpty(first.Value.LeaseToken));

            var conflict = await LicenseCloudService.CheckoutLicense(pool, entity.RowKey, "PC-C");
            Assert.Equal(ApiErrorKind.Conflict, conflict.ErrorKind);
            // The conflict names the machine holding the lease and reports the same expiry the
            // first checkout received.
            Assert.Equal("PC-B", conflict.CheckedOutMachine);
            Assert.Equal(first.Value.LeaseExpiry, conflict.LeaseExpiry);

            // Releasing with the first lease token frees the licence, so PC-C can then check it
            // out.
            Assert.True((await LicenseCloudService.ReleaseCheckout(pool, entity.RowKey, first.Value.LeaseToken)).Success);

            var second = await LicenseCloudService.CheckoutLicense(pool, entity.RowKey, "PC-C");
            Assert.True(second.Success, second.ErrorMessage);
            // Completing a checkout removes the licence from the pool, as the empty listing below
            // confirms.
            var complete = await LicenseCloudService.CompleteCheckout(pool, entity.RowKey, second.Value.LeaseToken);
            Assert.True(complete.Success, complete.ErrorMessage);

            Assert.Empty((await LicenseCloudService.ListPoolLicenses(pool)).Value);
        }

        [Fact]
        public async Task CheckHealth_IsOkAgainstTheStandIn()
        {
            var result = await LicenseCloudService.CheckHealth();

            Assert.True(result.Success, result.ErrorKind + ": " + result.ErrorMessage);
        }

        [Fact]
        public async Task UploadLicense_BlankPartitionKey_FailsWithoutRequest()
        {
            const string partitionKey = "  ";
            var handler = new CountingHandler();
            var previous = LicenseCloudService.HttpClientFactory;
            // Every request goes through the counting handler, so a count of zero shows the blank
            // key was rejected before any request was sent.
            LicenseCloudService.HttpClientFactory = () => new HttpClient(handler);
            try
            {
                var result = await LicenseCloudService.UploadLicense(1u, new byte[] { 1 }, partitionKey, "PC-A");

                Assert.False(result.Success);
                Assert.Equal(0, handler.Requests);
            }
            finally
            {
                LicenseCloudService.HttpClientFactory = previous;
            }
        }

        /// <summary>
        /// Answers every request with 200 OK and counts the calls; Interlocked keeps the count
        /// right if requests overlap.
        /// </summary>
        private sealed class CountingHandler : HttpMessageHandler
        {
            public int Requests;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref Requests);
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
            }
        }
    }

    /// <summary>
    /// Rules that need no server: status classification, user texts and lease state.
    /// </summary>
    public class LicenseCloudRulesTests
    {
        /// <summary>
        /// 401, 404 and 409 map to their own kinds, 503 falls under ServerError, 400 under
        /// ClientError, and 302 is Unknown.
        /// </summary>
        [Theory]
        [InlineData(401, ApiErrorKind.Unauthorized)]
        [InlineData(404, ApiErrorKind.NotFound)]
        [InlineData(409, ApiErrorKind.Conflict)]
        [InlineData(503, ApiErrorKind.ServerError)]
        [InlineData(400, ApiErrorKind.ClientError)]
        [InlineData(302, ApiErrorKind.Unknown)]
        public void Classify_MapsStatusToErrorKind(int status, ApiErrorKind expected)
        {
            Assert.Equal(expected, LicenseCloudService.Classify((HttpStatusCode)status));
        }

        [Fact]
        public void DescribeError_FixedTextForInfrastructureKinds_DetailAppendedOtherwise()
        {
            const string fallback = "Upload failed.";

            // Network, Unauthorized, ServerError and NotFound return fixed texts and ignore the
            // detail. Other kinds give the fallback, followed by a blank line and the detail when
            // the detail is not blank.
            Assert.Equal(Loc.ApiErrorNetwork, LicenseCloudService.DescribeError(ApiErrorKind.Network, "socket closed", fallback));
            Assert.Equal(Loc.ApiErrorUnauthorized, LicenseCloudService.DescribeError(ApiErrorKind.Unauthorized, "denied", fallback));
            Assert.Equal(Loc.ApiErrorServerError, LicenseCloudService.DescribeError(ApiErrorKind.ServerError, "boom", fallback));
            Assert.Equal(Loc.ApiErrorLicenseNotFound, LicenseCloudService.DescribeError(ApiErrorKind.NotFound, "License not found", fallback));
            Assert.Equal(fallback + "\n\nLease held", LicenseCloudService.DescribeError(ApiErrorKind.Conflict, "Lease held", fallback));
            Assert.Equal(fallback, LicenseCloudService.DescribeError(ApiErrorKind.ClientError, "  ", fallback));
        }

        [Fact]
        public void ForHealthCheck_HealthTextsForInfrastructureKinds_UploadFailureOtherwise()
        {
            // Health checks use their own texts for the three infrastructure kinds, while other
            // kinds reuse the upload-failure text with the detail appended.
            Assert.Equal(Loc.HealthCheckErrorNetwork, ErrorMessageMapper.ForHealthCheck(ApiResult<bool>.Fail(ApiErrorKind.Network, "x")));
            Assert.Equal(Loc.HealthCheckErrorUnauthorized, ErrorMessageMapper.ForHealthCheck(ApiResult<bool>.Fail(ApiErrorKind.Unauthorized, "x")));
            Assert.Equal(Loc.HealthCheckErrorServerError, ErrorMessageMapper.ForHealthCheck(ApiResult<bool>.Fail(ApiErrorKind.ServerError, "x")));
            Assert.Equal(Resources.ErrorUploadLicenseFailed + "\n\nbad request",
                ErrorMessageMapper.ForHealthCheck(ApiResult<bool>.Fail(ApiErrorKind.ClientError, "bad request")));
        }

        /// <summary>
        /// The state is compared ignoring case, and the licence counts as checked out only while an
        /// expiry exists and lies in the future.
        /// </summary>
        [Theory]
        [InlineData("CheckedOut", -1, false)]
        [InlineData("checkedout", 10, true)]
        [InlineData("CheckedOut", null, false)]
        [InlineData("Available", 10, false)]
        public void IsCheckedOut_OnlyWhileStateSaysSoAndLeaseIsUnexpired(string state, int? minutesLeft, bool expected)
        {
            var entity = new LicenseCloudEntity
            {
                State = state,
                LeaseExpiry = minutesLeft.HasValue ? DateTimeOffset.UtcNow.AddMinutes(minutesLeft.Value) : (DateTimeOffset?)null
            };

            Assert.Equal(expected, entity.IsCheckedOut);
        }
    }
}
