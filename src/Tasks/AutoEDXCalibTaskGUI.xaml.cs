using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an AutoEdxCalibTask: the stub and point and the magnification of the calibration.
   /// </summary>
   public partial class AutoEDXCalibTaskGUI : UserControl
   {
      public AutoEDXCalibTaskGUI(AutoEdxCalibTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
