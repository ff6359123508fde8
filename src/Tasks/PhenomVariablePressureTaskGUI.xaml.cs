using System;
using System.Windows.Controls;
using RAFA.Tasks.VariablePressure;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of a PhenomVariablePressureTask: the vacuum level and whether variable pressure is on.
   /// </summary>
   public partial class PhenomVariablePressureTaskGUI : UserControl
   {
      public PhenomVariablePressureTaskGUI(PhenomVariablePressureTask task, ITaskGUIParent parent)
      {
         DataContext = task;
         InitializeComponent();
         cmbDesiredPressure.ItemsSource = Enum.GetValues(typeof(PhenomVacuumLevel));
      }
   }
}
