// Stand-in for the host SDK's messaging (Aspex.Message, Aspex.Internal, Aspex.Version1_0): the messages and streams
// through which the host, the instrument and the plug-in talk. Serialisation hands on to Newtonsoft.Json.
using System;
using System.Text;
using Newtonsoft.Json;

namespace Aspex
{
    public enum SemMessage { MOTION_ABORT__MOTION_ABORT = 1 }
}

namespace Aspex.Message
{
    public enum SubscriptionType { MULTIPLE, SEMPANDA, SerializedMessage }

    public class SEMMessage
    {
        public enum SEMMessages { PLUGIN, AcquireOverview_009, ChemistryFileData, ProgressBar, LogMessage, SetMorphologyFile }
        public enum ProgressBarButonMode { NoButton, None = NoButton }
        public enum ProgressBarMode { MarqueeMode, Blocking, Percentage }

        public class Recipient { public uint VALUE; }
        public class Header
        {
            public readonly Recipient mRecipient = new Recipient();
            public uint mPacketType;
        }

        public SEMMessages mType;
        public readonly Header mHeader = new Header();
        public byte[] data;

        public static SEMMessage getDefaultMessage(SEMMessages type, uint recipient, uint packetType)
        {
            var msg = new SEMMessage { mType = type };
            msg.mHeader.mRecipient.VALUE = recipient;
            msg.mHeader.mPacketType = packetType;
            return msg;
        }
    }

    /// <summary>One row of an 8-bit image as the scan delivers it.</summary>
    public class _MSAImageRow8
    {
        public int mRowNum;
        public int mRowLen;
        public byte[] byteArray;
    }

    /// <summary>A whole encoded image, such as the stage overview.</summary>
    public class _MSAImage
    {
        public byte[] byteArray;
    }

    public static class SEMModel
    {
        public enum Enum : uint { swi_590191357 = 590191357 }
    }
}

namespace Aspex.Internal
{
    using Aspex.Message;

    public delegate void AllMessagesDelegate(object msg, Type type);

    /// <summary>A stream of the host's messages (images, spectra) that listeners receive as they arrive.</summary>
    public class MessageStream
    {
        public event AllMessagesDelegate AllMessagesEvent;
        public void Deliver(object msg) => AllMessagesEvent?.Invoke(msg, msg.GetType());
    }

    /// <summary>The plug-in's outgoing message stream; the host and its clients listen to what is published.</summary>
    public class PlugInMessageStream
    {
        public event Action<SubscriptionType, SEMMessage> Published;
        public void PublishMessage(SubscriptionType subscription, SEMMessage msg) => Published?.Invoke(subscription, msg);
    }

    public static class Serialize
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
        public static byte[] rawSerialize(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Settings));
        public static T rawDeserialize<T>(byte[] data) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data), Settings);
    }
}

namespace Aspex.Version1_0
{
    /// <summary>Who a message is for; the ADM (BECKHOFF) forwards what it receives to the client.</summary>
    public enum SubscriberType : uint { BECKHOFF }

    /// <summary>A text file sent as message data.</summary>
    public class GeneralTxtFile
    {
        public GeneralTxtFile(byte[] data) { Data = data; }
        public byte[] Data { get; }
    }
}
