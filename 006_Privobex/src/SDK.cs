#nullable enable
using System;
using System.Collections.Generic;
using System.Net.Http;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Providers;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex;

/// <summary>
/// What extensions ask of the application they run in, answered by the installed <see cref="PrivobexSdkConfig"/>.
/// </summary>
public static class SDK
{
    /// <summary>
    /// Each member reads PrivobexSdkConfig.Current at call time; nothing is cached here, so results
    /// follow whichever configuration is installed.
    /// </summary>
    public static string BaseUrl => PrivobexSdkConfig.Current.BaseUrl;
    public static string ProductName => PrivobexSdkConfig.Current.ProductName;
    public static Version ProductVersion => PrivobexSdkConfig.Current.ProductVersion;

    public static HttpClient CreateHttpClient() => PrivobexSdkConfig.Current.CreateHttpClient();
    public static IEnumerable<CredentialsInfo> GetCredentials() => PrivobexSdkConfig.Current.GetCredentials();
    public static IEnumerable<CredentialsInfo> GetCredentials(ICredentialResolutionContext context) => PrivobexSdkConfig.Current.GetCredentials(context);
    public static IEnumerable<SecureResourceInfo> GetSecureResources() => PrivobexSdkConfig.Current.GetSecureResources();
    /// <summary>
    /// context is passed through unchanged; the configuration decides what it means.
    /// </summary>
    public static RaftItemInfo? GetRaftItem(RaftItemType type, string itemId, object? context) => PrivobexSdkConfig.Current.GetRaftItem(type, itemId, context);
}
