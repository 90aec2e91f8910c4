namespace Lorbetec.Core.Api;

/// A file sent in a multipart request. The request owns the stream and disposes it once sent.
public sealed class UploadPart
{
    public Stream Content { get; init; } = Stream.Null;
    public string FileName { get; init; } = "";
    public string ContentType { get; init; } = "application/octet-stream";
}
