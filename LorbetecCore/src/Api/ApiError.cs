namespace Lorbetec.Core.Api;

/// A failed API call. Status is 0 when no answer came back; Code is the error body's "error".
public sealed class ApiError : Exception
{
    public ApiError(int status, string? code, ApiErrorKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Status = status;
        Code = code;
        Kind = kind;
    }

    public int Status { get; }
    public string? Code { get; }
    public ApiErrorKind Kind { get; }
}
