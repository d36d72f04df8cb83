using System.Windows.Controls;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// Shows the job types: add one, delete one.
    /// </summary>
    public partial class JobTypeManagerView : UserControl
    {
        public JobTypeManagerView()
        {
            InitializeComponent();
        }
    }
}
