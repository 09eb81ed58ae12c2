/*
 * Declares a disposable contract with setup, unsubscribe and greeting steps plus a method taking
 * each incoming client message.
 */
using System;
using CalreLor.LuxService.Messages.Client.Base;

namespace CalreLor.LuxService.MessageProcessors
{
    public interface IMessageProcessor : IDisposable
    {
        void Initialize();

        void Unsubscribe();

        void ProcessMessage(ClientMessage message);

        void GreetNewClient();
    }
}
