using Microsoft.AspNetCore.StaticFiles;

namespace Privobex.Web;

public static class MimeMapping
{
    private static readonly FileExtensionContentTypeProvider Provider = new();

    /// <summary>
    /// Returns the content type for a file name or extension, or application/octet-stream.
    /// </summary>
    public static string GetMimeMapping(string fileName)
    {
        if (fileName != null && !fileName.Contains('.'))
            fileName = "." + fileName;

        return fileName != null && Provider.TryGetContentType(fileName, out var contentType) ? contentType : "application/octet-stream";
    }
}
