using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a task that has nothing to set.
   /// </summary>
   public partial class BlankTaskGUI : UserControl
   {
      public BlankTaskGUI()
      {
         InitializeComponent();
      }
   }
}
