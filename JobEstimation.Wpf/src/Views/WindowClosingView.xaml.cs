using System.Windows.Controls;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// Asks what to do with unsaved changes when the window closes.
    /// </summary>
    public partial class WindowClosingView : UserControl
    {
        public WindowClosingView()
        {
            InitializeComponent();
        }
    }
}
