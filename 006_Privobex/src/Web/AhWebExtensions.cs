using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Privobex.Web;

public static class AhWebExtensions
{
    /// <summary>
    /// Answers every request through the registered IAhWebModule.
    /// </summary>
    public static IApplicationBuilder UseAhWeb(this IApplicationBuilder app)
    {
        return app.Use((HttpContext context, RequestDelegate next) => context.RequestServices.GetRequiredService<IAhWebModule>().ProcessRequestAsync(context));
    }

    public static IServiceCollection AddBackgroundTaskQueue(this IServiceCollection services)
    {
        return services.AddHostedService<BackgroundTaskQueueService>();
    }

    /// <summary>
    /// The path of the files kept beside a page's or control's source file: the type's name from
    /// its Pages or Controls namespace on, in lower case ("/controls/plans/planviewer.cs").
    /// </summary>
    public static string GetResourcePath(this Type type)
    {
        var typeName = type.FullName;
        int pages = typeName.IndexOf(".Pages.", StringComparison.Ordinal);
        int controls = typeName.IndexOf(".Controls.", StringComparison.Ordinal);
        int index = pages < 0 || (controls >= 0 && controls < pages) ? controls : pages;
        var path = index >= 0 ? typeName[(index + 1)..] : typeName;
        return "/" + path.Replace('.', '/').Replace('+', '/').ToLowerInvariant() + ".cs";
    }
}
