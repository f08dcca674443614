/*
 * Turns failed API results and rehost statuses into text for users, mostly by passing them to
 * LicenseCloudService.DescribeError or RehostWindow.
 */
namespace WELBETOR.Activation.Services {
    internal static class ErrorMessageMapper {
        public static string ForHealthCheck(ApiResult<bool> result) {
            if (!result.Success) {
                // Only the Network, Unauthorized and ServerError kinds get health-check wording.
                // Other kinds, and successful results, fall through to DescribeError with the
                // upload-failed default.
                switch (result.ErrorKind) {
                    case ApiErrorKind.Network:
                        return Loc.HealthCheckErrorNetwork;
                    case ApiErrorKind.Unauthorized:
                        return Loc.HealthCheckErrorUnauthorized;
                    case ApiErrorKind.ServerError:
                        return Loc.HealthCheckErrorServerError;
                }
            }

            return LicenseCloudService.DescribeError(result, Properties.Resources.ErrorUploadLicenseFailed);
        }

        /// <summary>
        /// Passes straight to DescribeError with the caller's fallback text.
        /// </summary>
        public static string ForUpload<T>(ApiResult<T> result, string defaultMessage) {
            return LicenseCloudService.DescribeError(result, defaultMessage);
        }

        public static string ForRehostStatus(grdlic.Status status, uint? licenseId = null) {
            return RehostWindow.GetUserFriendlyRehostErrorMessage(status, licenseId);
        }
    }
}
