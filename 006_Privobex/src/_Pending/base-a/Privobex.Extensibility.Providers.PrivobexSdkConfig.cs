// Placeholder until the owner's type lands on main.
#nullable enable
using System;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;

namespace Privobex.Extensibility.Providers;

public abstract class PrivobexSdkConfig
{
    private static PrivobexSdkConfig? current;

    public static PrivobexSdkConfig Current => current ?? throw new InvalidOperationException("The SDK has not been initialized.");
    public static bool IsInitialized => current != null;

    public static void Initialize(PrivobexSdkConfig config) => current = config ?? throw new ArgumentNullException(nameof(config));

    public abstract ITaskChecker GetCurrentTaskChecker();
    public abstract IUserDirectoryUser GetCurrentUser();
}
