/*
 * Forwards URL building to SystemVariablesPage, so both give one address.
 */
namespace Privobex.Otter.WebApplication.Pages.Variables
{
    internal sealed class SystemVariablesOverviewPage
    {
        public static string BuildUrl() => SystemVariablesPage.BuildUrl();
    }
}
