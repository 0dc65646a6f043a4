// Placeholder until the owner's type lands on main.
using System;

namespace Privobex.Web.Handlers;

public static class Ajax
{
    public static string GetUrl(Delegate method) => throw new NotImplementedException();
}
