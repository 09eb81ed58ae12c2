/*
 * Static hub shared by the WebSocket sessions and message processing. Client messages are queued
 * in arrival order for a consumer to dequeue. Server messages are broadcast to every current
 * subscriber through a BehaviorSubject. A client count raises OnNoClientsAvailable when it drops
 * to zero. All state is static, so every session in the process shares the same queue, broadcast
 * and count.
 */
using System.Collections.Concurrent;
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using CalreLor.LuxService.Messages.Client.Base;
using CalreLor.LuxService.Messages.Server.Base;
using System.Reactive.Linq;

namespace CalreLor.LuxService.Services
{
    using System.Collections.Generic;

    /// <summary>
    /// Service to keep Client and Server Messages
    /// </summary>
    public static class ConcurrentQueueService
    {
        /// <summary>
        /// A BehaviorSubject hands each new subscriber the latest message at once. It starts with
        /// ServerMessage.Empty, so subscribers that filter Empty see only real messages until
        /// something is published.
        /// </summary>
        private static readonly BehaviorSubject<ServerMessage> _serverMessageSubject =
            new BehaviorSubject<ServerMessage>(ServerMessage.Empty);

        /// <summary>
        /// Changed only through Interlocked, so concurrent connects and disconnects are not lost.
        /// </summary>
        private static Int32 _clientCount = 0;

        /// <summary>
        /// Queue for incoming messages from Client.
        /// </summary>
        public static ConcurrentQueue<ClientMessage> ClientMessageQueue { get; } =
            new ConcurrentQueue<ClientMessage>();

        /// <summary>
        /// Returns the number of clients immediatly after the operation.
        /// </summary>
        public static Int32 ClientCount => ConcurrentQueueService._clientCount;

        /// <summary>
        /// Subscribe to this observable to be informed when new server messages are available.
        /// </summary>
        public static IObservable<ServerMessage> ServerMessageAvailable =>
            _serverMessageSubject.AsObservable();

        /// <summary>
        /// Event informing subscribers when all clients disconnected from the device.
        /// </summary>
        public static event HandleNoClients OnNoClientsAvailable;

        /// <summary>
        /// Delegate to handle OnNoClients event.
        /// </summary>
        public delegate void HandleNoClients();

        /// <summary>
        /// Enqueues a message sent from a client.
        /// 
        /// Message will be enqueued in a FIFO queue.
        /// </summary>
        /// <param name="clientMessage">Client Message</param>
        public static void EnqueueClientMessage(ClientMessage clientMessage)
        {
            ConcurrentQueueService.ClientMessageQueue.Enqueue(clientMessage);
        }

        /// <summary>
        /// Enqueues a single message to be send back to a client.
        /// 
        /// Message will be send to each Client. Queue ist not FIFO, so FIFO ordering
        /// on client side is not guaranteed.
        /// </summary>
        /// <param name="serverMessage">Server Message</param>
        public static void EnqueueServerMessage(ServerMessage serverMessage)
        {
            // Delivered synchronously to each subscriber on the calling thread, so each session
            // has queued its send before this returns.
            _serverMessageSubject.OnNext(serverMessage);
        }

        /// <summary>
        /// Enqueues a collection of messages to be send back to a client.
        /// 
        /// Messages will be send to each Client. Queue ist not FIFO, so FIFO ordering
        /// on client side is not guaranteed.
        /// </summary>
        /// <param name="serverMessages">Collection of Server Messages</param>
        public static void EnqueueServerMessages(params ServerMessage[] serverMessages)
        {
            // Publishes in array order, one OnNext each; a null array makes ToList throw.
            serverMessages.ToList().ForEach(sm => _serverMessageSubject.OnNext(sm));
        }

        /// <summary>
        /// Empties the MessageQueue
        /// </summary>
        public static void EmptyMessageQueue()
        {
            // Clean the queues
            while (ConcurrentQueueService.ClientMessageQueue.TryDequeue(out _))
            {
            }
        }

        /// <summary>
        /// Must be called after a client connected.
        /// </summary>
        public static void ClientConnected()
        {
            Interlocked.Increment(ref ConcurrentQueueService._clientCount);
        }

        /// <summary>
        /// Must be called after a client disconnected.
        /// </summary>
        public static void ClientDisconnected()
        {
            // Example: with two clients, two disconnects bring the count to 1 and then 0, raising
            // the event once; a further disconnect goes to -1 and raises it again.
            if (Interlocked.Decrement(ref ConcurrentQueueService._clientCount) <= 0)
            {
                // Handlers run on the disconnecting caller's thread; with no handlers nothing
                // happens.
                OnNoClientsAvailable?.Invoke();
            }
        }
    }
}
