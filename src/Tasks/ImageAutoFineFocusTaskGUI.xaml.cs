using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an ImageAutoFineFocusTask: the stub or the next stub, the search magnification, the focus range and the images.
   /// </summary>
   public partial class ImageAutoFineFocusTaskGUI : UserControl
   {
      public ImageAutoFineFocusTaskGUI(ImageAutoFineFocusTask task)
      {
         DataContext = task;
         InitializeComponent();
      }
   }
}
