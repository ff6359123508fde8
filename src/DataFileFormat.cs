namespace RAFA
{
   /// <summary>
   /// One file a recipe uses, with the run number of the task that uses it.
   /// </summary>
   public class DataFileFormat
   {
      public string FileName { get; set; }
      public short RunNumber { get; set; }
      public DataFileType Type { get; set; }
   }
}
