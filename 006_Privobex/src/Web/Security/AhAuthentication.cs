using System;
using System.Globalization;
using Microsoft.AspNetCore.DataProtection;

namespace Privobex.Web.Security;

/// <summary>
/// The forms-authentication cookie: it holds the user name and an expiry, protected so that the
/// client can neither read nor forge it.
/// </summary>
public static class AhAuthentication
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    private static readonly TimeSpan PersistentLifetime = TimeSpan.FromDays(14);
    private static readonly Lazy<IDataProtector> Protector = new(() => DataProtectionProvider.Create("Privobex.Web").CreateProtector("AhAuthentication"));

    public static string FormsCookieName => "PRIVOBEXAUTH";

    /// <summary>
    /// Signs the user in for the rest of the session, or for two weeks when persistent.
    /// </summary>
    public static void SetAuthCookie(string userName, bool persistCookie)
    {
        ArgumentException.ThrowIfNullOrEmpty(userName);

        var expires = DateTime.UtcNow + (persistCookie ? PersistentLifetime : SessionLifetime);
        var ticket = expires.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + userName;
        GetContext().Response.Cookies.Add(
            new AhHttpCookie(FormsCookieName, Protector.Value.Protect(ticket))
            {
                Expires = persistCookie ? expires : null
            }
        );
    }

    public static void SignOut()
    {
        GetContext().Response.Cookies.Add(new AhHttpCookie(FormsCookieName, null));
    }

    /// <summary>
    /// Returns the user name of a valid, unexpired cookie of the request, or null.
    /// </summary>
    internal static string GetUserName(AhHttpContext context)
    {
        var value = context.Request.Cookies[FormsCookieName]?.Value;
        if (string.IsNullOrEmpty(value))
            return null;

        string ticket;
        try
        {
            ticket = Protector.Value.Unprotect(value);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }

        int separator = ticket.IndexOf('|');
        if (separator <= 0 || !long.TryParse(ticket.AsSpan(0, separator), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks))
            return null;
        if (new DateTime(ticks, DateTimeKind.Utc) < DateTime.UtcNow)
            return null;

        return ticket[(separator + 1)..];
    }

    private static AhHttpContext GetContext() => AhHttpContext.Current ?? throw new InvalidOperationException("There is no current HTTP request.");
}
