using System.Windows.Controls;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// The start page: estimate lists in tabs, and the buttons that open the other screens.
    /// </summary>
    public partial class StartPageView : UserControl
    {
        public StartPageView()
        {
            InitializeComponent();
        }
    }
}
