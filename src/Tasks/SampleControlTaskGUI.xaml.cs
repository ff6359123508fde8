using System;
using System.Windows.Controls;
using Aspex.Internal.SDK;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a SampleControlTask: the state the sample holder is moved to.
   /// </summary>
   public partial class SampleControlTaskGUI : UserControl
   {
      public SampleControlTaskGUI(SampleControlTask task, ITaskGUIParent parent)
      {
         DataContext = task;
         InitializeComponent();
         cmbTargetState.ItemsSource = Enum.GetValues(typeof(PhenomState));
      }
   }
}
