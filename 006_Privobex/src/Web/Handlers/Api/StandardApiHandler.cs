using System;
using System.Linq;

namespace Privobex.Web.Handlers.Api;

public static class StandardApiHandler
{
    /// <summary>
    /// Fails the request with 405 unless its method is one of the given ones.
    /// </summary>
    public static void EnsureMethod(AhHttpContext context, params string[] methods)
    {
        if (!methods.Contains(context.Request.HttpMethod, StringComparer.OrdinalIgnoreCase))
            throw new HttpException(405, $"Only {string.Join(", ", methods)} is supported for this URL.");
    }
}
