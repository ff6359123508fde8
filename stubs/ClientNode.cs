// Stand-in for the host SDK's client node contract (Aspex.Internal.SDK.Interfaces): how a client registers
// for the plug-in's messages.
using System;

namespace Aspex.Internal.SDK.Interfaces
{
    public interface ISEMClientNode
    {
        void RegisterPluginMessageHandler<T>(int messageId, Action<T> handler);
    }
}
