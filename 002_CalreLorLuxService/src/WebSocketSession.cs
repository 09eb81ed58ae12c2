/*
 * Links one WebSocket connection to the shared ConcurrentQueueService. On construction it
 * subscribes to the server message broadcast, which it forwards through the two sender callbacks,
 * then enqueues a SessionMessage announcing the start. On dispose it unsubscribes and enqueues the
 * matching end message. Incoming text is deserialized and queued as a client message. Invalid text
 * and any binary input are answered with an error broadcast on the server side.
 */
using System;
using CalreLor.LuxService.Messages;
using CalreLor.LuxService.Messages.Server.Helper;
using CalreLor.LuxService.Services;
using System.Reactive.Linq;

namespace CalreLor.LuxService
{
    using CalreLor.LuxService.Messages.Client;
    using CalreLor.LuxService.Messages.Server;
    using CalreLor.LuxService.Messages.Server.Base;

    internal class WebSocketSession : IDisposable
    {
        private readonly MessageSerializer _messageSerializer;
        private readonly IDisposable _serverMessagesAvailableSubscription;
        private Boolean _isDisposed;
        /// <summary>
        /// Stays false until a ConnectedMessage has passed the gate; until then every other server
        /// message is dropped for this session, not kept for later.
        /// </summary>
        private Boolean _hasSentConnected = false;

        public WebSocketSession(MessageSerializer messageSerializer,
                                Action<String> textSender, Action<ReadOnlyMemory<Byte>> binarySender)
        {
            this._messageSerializer = messageSerializer ?? throw new ArgumentNullException(nameof(messageSerializer));
            this.SessionId = Guid.NewGuid();

            // Subscribing before the start message is enqueued means messages published in reply
            // to it reach this session.
            this._serverMessagesAvailableSubscription = ConcurrentQueueService.ServerMessageAvailable
                                                        .Where(msg =>
                                                            msg != ServerMessage
                                                               .Empty) // The first of the queue is always Empty because we use BehaviorSubject.
                                                        .Subscribe(msg =>
                                                        {
                                                            // Always make sure ConnectedMessage is sent first
                                                            if (this._hasSentConnected || msg is ConnectedMessage)
                                                            {
                                                                // Binary messages bypass the serializer and go out
                                                                // as their raw bytes.
                                                                if (msg is BinaryServerMessage binServerMsg)
                                                                {
                                                                    binarySender?.Invoke(binServerMsg.Data);
                                                                }
                                                                else
                                                                {
                                                                    var jsonMessage =
                                                                        messageSerializer.SerializeServerMessage(msg);
                                                                    // A null or empty serialization sends nothing, but
                                                                    // it still opens the gate below if this was the
                                                                    // ConnectedMessage.
                                                                    if (!
                                                                        String.IsNullOrEmpty(jsonMessage))
                                                                    {
                                                                        textSender?.Invoke(jsonMessage);
                                                                    }
                                                                }
                                                                
                                                                this._hasSentConnected = true;
                                                            }
                                                        });

            // Enqueued last, once the session id is set and the subscription is live; the consumer
            // of the client queue learns of the session from this message.
            ConcurrentQueueService.EnqueueClientMessage(new SessionMessage() {Id = this.SessionId, Started = true});
        }

        public Guid SessionId { get; }

        #region Message handling

        public void ReceiveText(String data)
        {
            var clientMessage = this._messageSerializer.DeserializeClientMessage(data);
            // The serializer signals failure by returning ClientMessage.Empty. The error is
            // broadcast, so every session past its gate receives it, not only this one.
            if (clientMessage != Messages.Client.Base.ClientMessage.Empty)
            {
                ConcurrentQueueService.EnqueueClientMessage(clientMessage);
            }
            else
            {
                ConcurrentQueueService.EnqueueServerMessage(
                    MessageBuilder.BuildErrorMessage($"Received invalid Client Message", data));
            }
        }

        /// <summary>
        /// Binary input is always refused with an error that carries only its length.
        /// </summary>
        public void ReceiveBinary(ReadOnlyMemory<Byte> data)
        {
            // We dont expect any binary traffic from the UI
            ConcurrentQueueService.EnqueueServerMessage(
                MessageBuilder.BuildErrorMessage("Received binary Client message, which is not supported",
                    $"byte[{data.Length}]"));
        }

        #endregion
        /// <summary>
        /// Disposes without suppressing finalization; HttpServer calls this on a Close frame, and
        /// the later Dispose from its using block then does nothing.
        /// </summary>
        public void Close()
        {
            this.Dispose(true);
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The end message is enqueued only on the first dispose, so a session announces its end
        /// once.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects).
                    // Dispose RxExt Subscription
                    this._serverMessagesAvailableSubscription.Dispose();

                    ConcurrentQueueService.EnqueueClientMessage(new SessionMessage()
                        {Id = this.SessionId, Started = false});
                }

                this._isDisposed = true;
            }
        }

        #endregion
    }
}
