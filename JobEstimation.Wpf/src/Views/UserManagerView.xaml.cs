using System.Windows.Controls;

namespace JobEstimation.Wpf.Views
{
    /// <summary>
    /// Shows the users and the roles of the selected one.
    /// </summary>
    public partial class UserManagerView : UserControl
    {
        public UserManagerView()
        {
            InitializeComponent();
        }
    }
}
