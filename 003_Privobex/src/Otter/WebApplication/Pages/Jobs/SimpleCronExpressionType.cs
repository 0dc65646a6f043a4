/*
 * Schedule choices for a job: three fixed periods or a custom cron expression.
 */
namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    internal enum SimpleCronExpressionType
    {
        Daily,
        Weekly,
        Monthly,
        Custom
    }
}
