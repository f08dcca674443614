using System.Net;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Outcome of a license cloud API call, distinguishing infrastructure errors
    /// (network / auth / server down) from business answers,
    /// so callers can fail-safe on infrastructure errors.
    /// </summary>
    public class ApiResult<T>
    {
        public bool Success { get; set; }
        public HttpStatusCode? StatusCode { get; set; }
        /// <summary>
        /// Defaults to None so that results built by Ok carry no error kind.
        /// </summary>
        public ApiErrorKind ErrorKind { get; set; } = ApiErrorKind.None;
        public T Value { get; set; }
        public string ErrorMessage { get; set; }

        // Set when the license is checked out by another machine
        public string CheckedOutMachine { get; set; }
        /// <summary>
        /// Like CheckedOutMachine, this is only filled when another machine holds the lease. Ok and
        /// Fail never set either field.
        /// </summary>
        public System.DateTimeOffset? LeaseExpiry { get; set; }

        public static ApiResult<T> Ok(T value) => new ApiResult<T> { Success = true, Value = value };

        /// <summary>
        /// Fail leaves Value at default(T), so callers must check Success before reading Value.
        /// </summary>
        public static ApiResult<T> Fail(ApiErrorKind kind, string message, HttpStatusCode? statusCode = null) =>
            new ApiResult<T> { Success = false, ErrorKind = kind, ErrorMessage = message, StatusCode = statusCode };
    }
}
