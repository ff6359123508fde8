using System;
using System.Windows.Controls;
using Aspex.Internal;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an EdsModeTask: the EDS IA mode, its timeout and whether a failure stops the run.
   /// </summary>
   public partial class EdsModeTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public EdsModeTask Task { get; }

      public EdsModeTaskGUI(EdsModeTask task, ITaskGUIParent parent)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
         cmbDesiredEdsMode.ItemsSource = Enum.GetValues(typeof(XIAMode));
      }
   }
}
