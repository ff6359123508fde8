using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoEdxCalibTask: the stub and point and the magnification of the calibration.
   /// </summary>
   public partial class AutoEDXCalibTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public AutoEdxCalibTask Task { get; }

      public AutoEDXCalibTaskGUI(AutoEdxCalibTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
