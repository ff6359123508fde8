using System;
using System.Windows.Controls;
using RAFA.Tasks.VariablePressure;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a PhenomVariablePressureTask: the vacuum level, whether variable pressure is on and whether a failure stops the run.
   /// </summary>
   public partial class PhenomVariablePressureTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public PhenomVariablePressureTask Task { get; }

      public PhenomVariablePressureTaskGUI(PhenomVariablePressureTask task, ITaskGUIParent parent)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
         cmbDesiredPressure.ItemsSource = Enum.GetValues(typeof(PhenomVacuumLevel));
      }
   }
}
