using System.Windows.Controls;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// The estimate editor: header, items, site visits, visit hours and totals of one estimate.
    /// </summary>
    public partial class EstimateEditorView : UserControl
    {
        public EstimateEditorView()
        {
            InitializeComponent();
        }
    }
}
