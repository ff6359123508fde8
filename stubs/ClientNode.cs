// Stand-in for the host SDK's client node (Aspex.Internal.SDK.Interfaces): a client registers for the plug-in's
// messages by id; the node receives what the plug-in publishes and hands each registered handler the message's
// deserialised content.
using System;
using System.Collections.Generic;
using Aspex.Internal;
using Aspex.Message;

namespace Aspex.Internal.SDK.Interfaces
{
    public interface ISEMClientNode
    {
        void RegisterPluginMessageHandler<T>(int messageId, Action<T> handler);
    }

    public class SEMClientNode : ISEMClientNode
    {
        private readonly Dictionary<uint, Action<byte[]>> _handlers = new Dictionary<uint, Action<byte[]>>();

        public SEMClientNode(PlugInMessageStream plugInMessages)
        {
            plugInMessages.Published += (subscription, msg) =>
            {
                if (msg.mType == SEMMessage.SEMMessages.PLUGIN && _handlers.TryGetValue(msg.mHeader.mRecipient.VALUE, out var handler))
                    handler(msg.data);
            };
        }

        public void RegisterPluginMessageHandler<T>(int messageId, Action<T> handler)
            => _handlers[(uint)messageId] = data => handler(Serialize.rawDeserialize<T>(data));
    }
}
