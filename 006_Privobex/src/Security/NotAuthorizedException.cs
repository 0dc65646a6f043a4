using System;

namespace Privobex.Security;

/// <summary>
/// The current user may not do what was asked.
/// </summary>
public class NotAuthorizedException(string message) : Exception(message)
{
}
