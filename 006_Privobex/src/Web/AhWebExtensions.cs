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
}
