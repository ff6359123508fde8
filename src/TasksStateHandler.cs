/*
 * Publishes each status summary as a raw-serialized plugin message addressed with the stub status
 * update type that TaskClientStateHandler listens for.
 */
using Aspex.Internal;
using ThermoScientific.RAFA;

namespace RAFA
{
   public class TasksStateHandler : TasksStateEnginePolicy
   {
      PlugInMessageStream PlugInMessageStream { get; set; }

      public TasksStateHandler(PlugInMessageStream PlugInMessageStream)
      {
         this.PlugInMessageStream = PlugInMessageStream;
      }

      protected override void AnnounceChange(TaskStatesSummary summary)
      {
         var msg = Aspex.Message.SEMMessage.getDefaultMessage(Aspex.Message.SEMMessage.SEMMessages.PLUGIN, 0, 0);
         msg.mHeader.mRecipient.VALUE = (uint)RAFAMessageTypes.rafaStubStatusUpdate;
         msg.mHeader.mPacketType = 888;
         msg.data = Serialize.rawSerialize(summary);

         // Nothing is sent without a stream or when serialization yields no data.
         if (PlugInMessageStream != null && msg.data != null)
            PlugInMessageStream.PublishMessage(Aspex.Message.SubscriptionType.MULTIPLE, msg);

      }
   }

}
