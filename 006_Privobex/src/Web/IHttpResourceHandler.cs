namespace Privobex.Web;

/// <summary>
/// Marks a handler that serves static resources, which need no database.
/// </summary>
public interface IHttpResourceHandler : IHttpAsyncHandler
{
}
