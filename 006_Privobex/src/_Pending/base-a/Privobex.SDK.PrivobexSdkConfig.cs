// Placeholder until the owner's type lands on main.
#nullable enable
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;

namespace Privobex.SDK;

public abstract class PrivobexSdkConfig
{
    public static PrivobexSdkConfig? Current { get; private set; }

    public static void Initialize(PrivobexSdkConfig config) => Current = config;

    public abstract IUserDirectoryUser GetCurrentUser();
    public abstract ITaskChecker GetCurrentTaskChecker();
}
