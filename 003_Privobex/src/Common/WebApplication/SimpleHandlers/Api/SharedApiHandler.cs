/*
 * Declares an empty internal class with no members or behavior.
 */
using System.Web;

#nullable disable
namespace Privobex.Common.WebApplication.SimpleHandlers.Api;

internal class SharedApiHandler
{
}
