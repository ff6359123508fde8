using System.Xml.Linq;

namespace RAFA
{
   /// <summary>
   /// A recipe file opened as XML, ready for RAFAFile to read.
   /// </summary>
   public class RafaXmlFile
   {
      private RafaXmlFile(string fileName, XDocument document)
      {
         FileName = fileName;
         Document = document;
      }

      public string FileName { get; }
      public XDocument Document { get; }

      public static RafaXmlFile Open(string fileName) => new RafaXmlFile(fileName, XDocument.Load(fileName));
   }
}
