/*
 * A serializable ServiceMessage carrying a name and an optional arguments object, both serialized;
 * arguments default to null when omitted.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Messaging
{
    [SlimSerializable]
    public sealed class RunExecuterMessage : ServiceMessage
    {
        public RunExecuterMessage() { }
        public RunExecuterMessage(string name, object arguments = null)
        {
            this.Name = name;
            this.Arguments = arguments;
        }

        [SlimSerializable]
        public string Name { get; set; }
        [SlimSerializable]
        public object Arguments { get; set; }
    }
}
