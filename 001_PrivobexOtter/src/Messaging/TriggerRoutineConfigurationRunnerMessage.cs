/*
 * A serializable ServiceMessage carrying three optional ids: a server, a server role and an
 * environment. Each id is serialized and is null when not given. The parameterless constructor
 * leaves all three null.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Messaging
{
    [SlimSerializable]
    public sealed class TriggerRoutineConfigurationRunnerMessage : ServiceMessage
    {
        public TriggerRoutineConfigurationRunnerMessage() { }
        public TriggerRoutineConfigurationRunnerMessage(int? serverId, int? serverRoleId, int? environmentId)
        {
            this.ServerId = serverId;
            this.ServerRoleId = serverRoleId;
            this.EnvironmentId = environmentId;
        }

        [SlimSerializable]
        public int? ServerId { get; set; }
        [SlimSerializable]
        public int? ServerRoleId { get; set; }
        [SlimSerializable]
        public int? EnvironmentId { get; set; }
    }

}
