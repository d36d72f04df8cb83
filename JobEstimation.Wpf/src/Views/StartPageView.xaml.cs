using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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

        /// <summary>
        /// A double-click on a row of a list runs the command that the list holds in its Tag.
        /// </summary>
        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var list = (ListView)sender;
            if (ItemsControl.ContainerFromElement(list, (DependencyObject)e.OriginalSource) is ListViewItem
                && list.Tag is ICommand command && command.CanExecute(null))
                command.Execute(null);
        }
    }
}
