/*
 * Lists the categories an API call's error is sorted into.
 */
namespace WELBETOR.Activation {
    public enum ApiErrorKind {
        None,
        Network,
        Unauthorized,
        NotFound,
        Conflict,
        ServerError,
        ClientError,
        Unknown
    }
}
