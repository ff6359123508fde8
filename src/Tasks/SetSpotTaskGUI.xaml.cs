using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a SetSpotTask: the spot size it sets.
   /// </summary>
   public partial class SetSpotTaskGUI : UserControl
   {
      public SetSpotTaskGUI(SetSpotTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
