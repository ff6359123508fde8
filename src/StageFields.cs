using System;
using System.Collections.Generic;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.File.Stage;

namespace RAFA
{
   public static class StageFields
   {
      /// <summary>
      /// Lays the fields of a stub out on the stage: with saveImage one image wide at pMag (the current magnification
      /// when none is given), else pFieldSize wide; pSearchDim images across make up one field.
      /// </summary>
      public static IEnumerable<StageField> CreateRAFAStageFields(this VirtualDeviceTree vdTree, Stub source, bool saveImage, double pMag = 0, double pFieldSize = 0, double pSearchDim = 1)
      {
         double displayWidth = vdTree.LocalDevices.DisplayWidth.EngineValue.Quantity;
         if (pMag <= 0)
            pMag = vdTree.LocalDevices.Magnification.EngineValue.Quantity;
         var afaFieldSize = saveImage ? displayWidth / (pMag * pSearchDim) : pFieldSize / pSearchDim;
         var fieldWidth = (float)(displayWidth / pMag);
         return StageController.CreateStageFields(source, fieldWidth, fieldWidth, (float)Math.Abs(pSearchDim * afaFieldSize));
      }
   }
}
