using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings view of a task that has nothing to set.
   /// </summary>
   public class BlankTaskGUI : UserControl
   {
   }
}
