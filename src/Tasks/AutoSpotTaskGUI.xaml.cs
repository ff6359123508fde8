using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoSpotTask: the stub and point, the sample current to reach and its allowed variance.
   /// </summary>
   public partial class AutoSpotTaskGUI : UserControl
   {
      public AutoSpotTaskGUI(AutoSpotTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
