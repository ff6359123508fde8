using System;
using System.Collections.Generic;

namespace RAFA
{
   public static class AQCStubEnum
   {
      /// <summary>
      /// Every stub letter, A to J.
      /// </summary>
      public static IEnumerable<AQCStub> Items => (AQCStub[])Enum.GetValues(typeof(AQCStub));
   }
}
