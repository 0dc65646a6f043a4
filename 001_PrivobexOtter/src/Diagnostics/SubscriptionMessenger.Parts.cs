using Privobex.Diagnostics;

namespace Privobex.Otter.Diagnostics;

public sealed partial class SubscriptionMessenger
{
    void IMessenger.Initialize()
    {
    }
    void IMessenger.Terminate()
    {
    }

    private sealed partial class Subscription
    {
        private readonly List<IMessage> messages = [];

        /// <summary>
        /// Starts at creation, so a new subscription has a full TimeoutPeriod before its first
        /// read.
        /// </summary>
        public DateTime LastUsed { get; private set; } = DateTime.UtcNow;
    }
}
