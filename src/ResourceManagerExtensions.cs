using System.Resources;
using ThermoScientific.Localization;

namespace RAFA
{
   public static class ResourceManagerExtensions
   {
      /// <summary>
      /// The resource text of the given name, as a localized string that its callers may format further.
      /// </summary>
      public static LocalizedString GetLocalizatedString(this ResourceManager resourceManager, string name)
         => new LocalizedString(resourceManager.GetString(name));
   }
}
