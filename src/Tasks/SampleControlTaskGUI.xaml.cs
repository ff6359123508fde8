using System;
using System.Windows.Controls;
using Aspex.Internal.SDK;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a SampleControlTask: the state the sample holder is moved to and whether a failure stops the run.
   /// </summary>
   public partial class SampleControlTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public SampleControlTask Task { get; }

      public SampleControlTaskGUI(SampleControlTask task, ITaskGUIParent parent)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
         cmbTargetState.ItemsSource = Enum.GetValues(typeof(PhenomState));
      }
   }
}
