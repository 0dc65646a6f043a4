/*
 * Node-to-node messaging through database records. Each message is serialized with
 * SlimBinaryFormatter and stored, either addressed to one node or broadcast. StartListening starts
 * a background loop that fetches this node's messages every 5 seconds. A fetched message that
 * answers an earlier one completes the matching waiter in pendingResponses. Any other message goes
 * to the handleMessage delegate, whose result is written back to the sender when a reply is
 * expected. The request/response methods register a waiter under the id of the message they
 * created and wait at most 10 seconds; Dispose stops the loop and cancels waiters that are still
 * open.
 */
using System.Collections.Concurrent;
using Privobex.Data;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Serialization;

namespace Privobex.Otter.Messaging;

public sealed class DatabaseMessageQueue(int listenNodeId, Func<object, Task<object?>> handleMessage) : IDisposable
{
    /// <summary>
    /// Stays null until StartListening runs, and Dispose acts only when it is non-null.
    /// </summary>
    private Task? pollTask;
    /// <summary>
    /// Keyed by the id of an outgoing message. The poll loop removes the entry and sets its result
    /// when a message whose ResponseTo id equals that key arrives.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<object>> pendingResponses = new();
    private readonly CancellationTokenSource stopToken = new();

    public int ListenNodeId { get; } = listenNodeId;

    public void StartListening()
    {
        this.pollTask = Task.Run(() => this.PollMessagesAsync(this.stopToken.Token));
    }
    public async IAsyncEnumerable<object?> BroadcastMessageWithResponsesAsync(object message, string? nodeType = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The returned list holds one record per node expected to answer. If it is empty, the
        // enumeration ends at once without yielding.
        var responseNodeIds = await DB.NodeMessages_BroadcastMessageAsync(this.ListenNodeId, SlimBinaryFormatter.SerializeToByteArray(message), true, nodeType).ConfigureAwait(false);
        if (responseNodeIds.Count == 0)
            yield break;

        // A single 10-second deadline, linked with the caller's token, covers the entire
        // enumeration rather than each reply.
        using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var combinedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        var tcsList = new List<TaskCompletionSource<object>>(responseNodeIds.Count);
        // When the deadline passes or the caller cancels, every waiter not yet completed is
        // cancelled, so the loop below throws instead of hanging.
        using var registration = combinedSource.Token.Register(() =>
        {
            foreach (var tcs in tcsList.ToArray())
                tcs.TrySetCanceled(combinedSource.Token);
        });

        foreach (var nodeMessage in responseNodeIds)
        {
            var tcs = new TaskCompletionSource<object>();
            tcsList.Add(tcs);
            this.pendingResponses[nodeMessage.NodeMessage_Id] = tcs;
        }

        var tasks = tcsList.Select(t => t.Task).ToList();
        // Replies are yielded in the order they arrive, not in node order. A cancelled waiter
        // makes the await throw OperationCanceledException, which ends the enumeration.
        while (tasks.Count > 0)
        {
            var completedTask = await Task.WhenAny(tasks).ConfigureAwait(false);
            tasks.Remove(completedTask);
            yield return await completedTask;
        }
    }
    public async Task<object?> SendMessageWithResponseAsync(object message, int? targetNodeId = null, CancellationToken cancellationToken = default)
    {
        using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var combinedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        var tcs = new TaskCompletionSource<object>();

        // The id of the created message becomes the key under which the reply is awaited.
        int messageId = (await DB.NodeMessages_CreateMessageAsync(this.ListenNodeId, targetNodeId, SlimBinaryFormatter.SerializeToByteArray(message), null, true, null).ConfigureAwait(false)).Value;

        this.pendingResponses[messageId] = tcs;

        try
        {
            // The registration is disposed once the await finishes, so the timer no longer reaches
            // a waiter that has already completed.
            using var registration = combinedSource.Token.Register(() => tcs.TrySetCanceled(combinedSource.Token));
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, timeout and cancellation alike. A reply that arrives later finds no
            // entry and is dropped by the poll loop.
            this.pendingResponses.TryRemove(messageId, out _);
        }
    }
    /// <summary>
    /// Fire-and-forget: no waiter is registered, so any replies are ignored.
    /// </summary>
    public void BroadcastMessage(object message, string? nodeType = null)
    {
        DB.NodeMessages_BroadcastMessage(this.ListenNodeId, SlimBinaryFormatter.SerializeToByteArray(message), true, nodeType);
    }
    public Task SendMessageAsync(object message, int? targetNodeId = null)
    {
        return DB.NodeMessages_CreateMessageAsync(this.ListenNodeId, targetNodeId, SlimBinaryFormatter.SerializeToByteArray(message), null, null, null);
    }
    public void SendMessage(object message, int? targetNodeId = null)
    {
        DB.NodeMessages_CreateMessage(this.ListenNodeId, targetNodeId, SlimBinaryFormatter.SerializeToByteArray(message), null, null, null);
    }

    public void Dispose()
    {
        if (this.pollTask != null)
        {
            // Signals the poll loop, whose pending delay then throws and ends the loop. The loop
            // itself is not awaited.
            this.stopToken.Cancel();
            this.pollTask = null;

            foreach (var pendingTask in this.pendingResponses.Values)
                pendingTask.TrySetCanceled();
        }
    }

    private async Task PollMessagesAsync(CancellationToken stopToken)
    {
        try
        {
            while (!stopToken.IsCancellationRequested)
            {
                var messages = await DB.NodeMessages_GetMessagesForNodeAsync(this.ListenNodeId).ConfigureAwait(false);
                // Ascending id order, so older messages are handled first.
                foreach (var message in messages.OrderBy(m => m.NodeMessage_Id))
                {
                    // Requests older than one minute are skipped, while replies are handled at any
                    // age. For example, a request created 70 seconds ago is not passed to the
                    // handler.
                    if (message.ResponseTo_NodeMessage_Id == null && (DateTime.UtcNow - message.Created_Date) >= TimeSpan.FromMinutes(1))
                        continue;

                    try
                    {
                        var content = SlimBinaryFormatter.DeserializeFromByteArray(message.Message_Bytes);

                        if (message.ResponseTo_NodeMessage_Id != null)
                        {
                            // A reply with no waiter, for instance because the sender timed out,
                            // is discarded.
                            if (this.pendingResponses.TryRemove(message.ResponseTo_NodeMessage_Id.Value, out var pendingTask))
                                pendingTask.TrySetResult(content);
                        }
                        else
                        {
                            // The handler is awaited inline, so later messages in the batch wait
                            // until it finishes.
                            var response = await handleMessage(content).ConfigureAwait(false);
                            if ((bool)message.ResponseExpected_Indicator)
                            {
                                // The reply is addressed to the source node and carries the
                                // original message id, which is how the sender's poll loop matches
                                // it.
                                await DB.NodeMessages_CreateMessageAsync(this.ListenNodeId, message.Source_ClusterNode_Id, SlimBinaryFormatter.SerializeToByteArray(response), message.NodeMessage_Id, null, null).ConfigureAwait(false);
                            }
                        }
                    }
                    catch (Exception) when (!stopToken.IsCancellationRequested)
                    {
                        // A message that cannot be read or handled is skipped; polling continues.
                    }
                }

                // Passing stopToken makes Dispose interrupt the wait. The resulting
                // OperationCanceledException is caught below and ends the loop quietly.
                await Task.Delay(TimeSpan.FromSeconds(5), stopToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
