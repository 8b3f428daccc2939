using Microsoft.AspNetCore.StaticFiles;

namespace FileHub.Oblatec;

/// <summary>The content type an uploaded file is sent with.</summary>
public static class MimeTypes
{
    private static readonly FileExtensionContentTypeProvider s_provider = new();

    /// <summary>By the file's extension; an unknown one is sent as plain bytes.</summary>
    public static string FromFileName(string fileName) =>
        s_provider.TryGetContentType(fileName, out var contentType) ? contentType : "application/octet-stream";
}
