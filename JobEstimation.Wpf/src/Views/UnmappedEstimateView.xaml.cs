using System.Windows.Controls;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// Shows the estimates with no company: map one to a company.
    /// </summary>
    public partial class UnmappedEstimateView : UserControl
    {
        public UnmappedEstimateView()
        {
            InitializeComponent();
        }
    }
}
