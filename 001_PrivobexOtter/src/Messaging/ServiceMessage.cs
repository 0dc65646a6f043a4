/*
 * Abstract serializable base for messages; its protected constructor allows creation only through
 * subclasses.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Messaging
{
    [SlimSerializable]
    public abstract class ServiceMessage
    {
        protected ServiceMessage() { }
    }
}
