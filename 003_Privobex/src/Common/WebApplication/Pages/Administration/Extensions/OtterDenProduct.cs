/*
 * Enumerates three product kinds, numbered from zero in declared order.
 */
namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    internal enum OtterDenProduct
    {
        BuildMaster,
        ProGet,
        Otter
    }
}
