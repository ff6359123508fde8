using System.Windows.Controls;

namespace RAFA.Tasks
{
   /// <summary>
   /// Settings of an ImageAutoFineFocusTask: the stub or the next stub, the search magnification, the focus range and the images.
   /// </summary>
   public partial class ImageAutoFineFocusTaskGUI : UserControl
   {
      /// <summary>The task whose settings the view binds.</summary>
      public ImageAutoFineFocusTask Task { get; }

      public ImageAutoFineFocusTaskGUI(ImageAutoFineFocusTask task)
      {
         Task = task;
         DataContext = this;
         InitializeComponent();
      }
   }
}
