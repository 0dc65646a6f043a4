/*
 * Declares exceptions and a marker attribute for the web security code: a validation failure
 * carrying a redirect URL, a user directory load failure keeping the directory's name and ID with
 * its cause, and a not-found error naming the user.
 */
using System;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.Security;

internal sealed class SecuredTaskValidationException : Exception
{
    public SecuredTaskValidationException(string redirectUrl)
    {
        this.RedirectUrl = redirectUrl;
    }
    public string RedirectUrl { get; }
}
/// <summary>
/// Applies to classes only and is not inherited, so subclasses of a marked class do not carry it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class SkipIntegratedAuthenticationAttribute : Attribute
{
}
public sealed class UserDirectoryLoadException : Exception
{
    public UserDirectoryLoadException(Otter.Data.Tables.UserDirectories d, Exception inner) : base("User directory failed to load", inner)
    {
        this.Name = d.UserDirectory_Name;
        this.Id = d.UserDirectory_Id;
    }
    public string Name { get; }
    public int Id { get; }
}
public sealed class UserNotFoundException : Exception
{
    public UserNotFoundException(string userName)
    {
        this.UserName = userName;
    }
    public string UserName { get; }
}
