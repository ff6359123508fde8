using System;
using System.Windows.Controls;

namespace RAFA.Tasks.GUI
{
   /// <summary>
   /// Settings of a QCAnalysisTask: the stub point, the standard and its lines, the acquisition time, the image and
   /// whether a failure stops the run.
   /// </summary>
   public partial class QCAnalysisTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public QCAnalysisTask Task { get; }

      public QCAnalysisTaskGUI(QCAnalysisTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
         cmbQcElement.ItemsSource = Enum.GetValues(typeof(QCAnalysisTaskElement));
      }
   }
}
