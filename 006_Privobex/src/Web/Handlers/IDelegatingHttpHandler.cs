using System.Reflection;

namespace Privobex.Web.Handlers;

/// <summary>
/// A handler that answers by invoking a method; its attributes govern the request.
/// </summary>
public interface IDelegatingHttpHandler
{
    MethodInfo Method { get; }
}
