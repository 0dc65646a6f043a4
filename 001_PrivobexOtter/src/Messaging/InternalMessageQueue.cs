/*
 * A process-wide singleton that forwards each message to whatever handler is assigned to
 * HandleServiceMessage. With no handler assigned, sending completes at once with a null result.
 */
namespace Privobex.Otter.Messaging
{
    /// <summary>
    /// Manages communication between OtterCore and OtterService.
    /// </summary>
    public sealed class InternalMessageQueue
    {
        public static readonly InternalMessageQueue Instance = new InternalMessageQueue();

        public Func<object, Task<object>> HandleServiceMessage { get; set; }

        public Task<object> SendMessageToServiceAsync(object message)
        {
            return this.HandleServiceMessage?.Invoke(message) ?? Task.FromResult<object>(null);
        }
    }
}
