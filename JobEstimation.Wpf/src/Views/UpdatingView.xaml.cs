using System.Windows;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// The notice shown while an update is installed.
    /// </summary>
    public partial class UpdatingView : Window
    {
        public UpdatingView()
        {
            InitializeComponent();
        }
    }
}
