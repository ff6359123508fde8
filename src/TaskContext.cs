using System;
using System.Linq;
using Aspex.Internal.EDS;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.AFA.Enums;

namespace RAFA
{
   /// <summary>
   /// Interface whose purpose is to get specific information from the data tree. We use it instead of directly accessing it from multiple points.
   /// </summary>
   public interface ITaskContextGetter
   {
      SEMModelType GetSemModel();
      EDSDetectorType GetEdsDetectorType();
      float GetEdsIaGain();
   }


   /// <summary>
   /// Default implement that gets context information directly from the data tree.
   /// Allows us to abstract away specific data from the rest of the plugin, which is useful for unit testing.
   /// </summary>
   public class VdTreeTaskContextGetter : ITaskContextGetter
   {
      public VdTreeTaskContextGetter(VirtualDeviceTree vdTree)
      {
         _vdTree = vdTree;
      }

      /// <summary>
      /// The raw engine quantity is cast straight to the enum, so an unknown model code gives an
      /// undefined enum value rather than an error.
      /// </summary>
      public SEMModelType GetSemModel() => (SEMModelType) _vdTree.SparkyConfiguration.Calibration.SEMModel.EngineValue.Quantity;

      public EDSDetectorType GetEdsDetectorType()
         => (EDSDetectorType) _vdTree.VirtualSEM.EDS.DetectorType.EngineValue.Quantity;

      public float GetEdsIaGain() => _vdTree.VirtualSEM.EDS.IAGain.EngineValue.Quantity;

      private readonly VirtualDeviceTree _vdTree; 
   }


   /// <summary>
   /// A singleton class that holds all necessary data from the RAFA context. This includes the SEM virtual device tree, available imaging modes, hardware configuration and so forth.
   /// </summary>
   public sealed class TaskContext
   {
      /// <summary>
      /// Settable after initialization, so tests can swap the getter without initializing the
      /// singleton again.
      /// </summary>
      public ITaskContextGetter Values { get; set; }

      private TaskContext(ITaskContextGetter getter)
      {
         Values = getter;
      }

      /// <summary>
      /// Must be called exactly once before Instance is read; a second call throws, so the first
      /// getter stays in place.
      /// </summary>
      public static void Initialize(ITaskContextGetter getter)
      {
         if (_instance != null)
            throw new InvalidOperationException("TaskContext can only be initialized once.");
         _instance = new TaskContext(getter);
      }

      public static TaskContext Instance
      {
         get
         {
            if (_instance == null)
               throw new InvalidOperationException("Context must be initialized first!");
            return _instance;
         }
      }

      private static TaskContext _instance;
   }
}
