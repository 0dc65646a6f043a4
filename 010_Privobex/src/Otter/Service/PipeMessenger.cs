/*
 * Singleton log sink that forwards each non-null diagnostic message as a ServiceLogMessage through
 * OtterWeb, but only while a keep-alive has been received within the last minute.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Otter.Messaging;

namespace Privobex.Otter.Service
{
    internal sealed class PipeMessenger : IMessenger
    {
        public static readonly PipeMessenger Instance = new PipeMessenger();

        private static readonly TimeSpan KeepAlivePeriod = new TimeSpan(0, 1, 0);

        private DateTime lastKeepAliveTime;

        private PipeMessenger()
        {
        }

        public void KeepAlive()
        {
            this.lastKeepAliveTime = DateTime.UtcNow;
        }

        void IMessenger.Initialize()
        {
        }
        void IMessenger.Message(IMessage message)
        {
            // lastKeepAliveTime starts at its default value, so nothing is forwarded until
            // KeepAlive is called. For example, after a keep-alive at 10:00:00, messages are
            // forwarded until just before 10:01:00.
            if (message == null || (DateTime.UtcNow - this.lastKeepAliveTime) >= KeepAlivePeriod)
                return;

            OtterWeb.SendMessage(new ServiceLogMessage(message.Level, message.Message));
        }
        void IMessenger.Terminate()
        {
        }
    }
}
