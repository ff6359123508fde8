using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Aspex.Internal.SDK;

namespace RAFA
{
   /// <summary>
   /// Reads and writes recipe files. The elements are named after the recipe's properties; each task is an element
   /// named after its type, holding its persisted ([PropertyData]) settings; each report is stored as its
   /// ReportDescription text, which is empty, and so not stored, for a report without passes.
   /// </summary>
   public static class RAFAFile
   {
      private static readonly string[] TaskGroups = { "StartupTasks", "EveryTimeTasks", "RunTasks", "ShutdownTasks" };

      public static RafaRecipe LoadFromFile(RafaXmlFile file)
      {
         var root = file.Document.Root;
         var groups = TaskGroups.Select(group => (root.Element(group)?.Elements() ?? Enumerable.Empty<XElement>()).Select(ReadTask).ToList()).ToList();
         var reports = (root.Element("ReportsToCreate")?.Elements() ?? Enumerable.Empty<XElement>()).Select(r => ReportDescription.Parse(r.Value));
         return new RafaRecipe(file.FileName, (string)root.Element("StageFileName"), (string)root.Element("AnalysisName"),
            groups[0], groups[1], groups[2], groups[3], reports.ToList());
      }

      public static void SaveToFile(RafaRecipe recipe, string fileName)
      {
         recipe.PrepareForSave();
         var groups = new[] { recipe.StartupTasks, recipe.EveryTimeTasks, recipe.RunTasks, recipe.ShutdownTasks };
         new XDocument(new XElement("RafaRecipe",
            new XElement("StageFileName", recipe.StageFileName),
            new XElement("AnalysisName", recipe.AnalysisName),
            TaskGroups.Select((group, i) => new XElement(group, groups[i].Select(WriteTask))),
            new XElement("ReportsToCreate", recipe.ReportsToCreate.Select(r => r.ToString()).Where(r => r != string.Empty).Select(r => new XElement("ReportDescription", r)))))
            .Save(fileName);
      }

      /// <summary>An unset (null) setting is not written, so it reads back unset.</summary>
      private static XElement WriteTask(Task task) => new XElement(task.GetType().Name,
         ObjectSummary.Summarize(task, new[] { typeof(PropertyData) }).Properties.Where(p => task.GetType().GetProperty(p[0]).GetValue(task) != null).Select(p => new XElement(p[0], p[1])));

      /// <summary>
      /// Sets each setting the way TaskClonner copies it: primitives, strings and enums directly, other types
      /// through their Parse method.
      /// </summary>
      private static Task ReadTask(XElement element)
      {
         var type = typeof(RAFAFile).Assembly.GetType("RAFA.Tasks." + element.Name.LocalName, true);
         var task = (Task)Activator.CreateInstance(type);
         foreach (var setting in element.Elements())
         {
            var property = type.GetProperty(setting.Name.LocalName);
            var propertyType = property.PropertyType;
            object value;
            if (propertyType == typeof(string))
               value = setting.Value;
            else if (propertyType.IsEnum)
               value = Enum.Parse(propertyType, setting.Value);
            else if (propertyType.IsPrimitive)
               value = Convert.ChangeType(setting.Value, propertyType, CultureInfo.InvariantCulture);
            else
               value = propertyType.GetMethod("Parse", new[] { typeof(string) })?.Invoke(null, new object[] { setting.Value }) ?? setting.Value;
            property.SetValue(task, value, null);
         }
         return task;
      }
   }
}
