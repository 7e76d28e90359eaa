/*
 * Forwards the main window's events to the MainViewModel held in DataContext, which is set by App
 * before the window is shown. Loading and the help button run view-model commands. The help window
 * opens modally with the same view model as its data context. Closing is refused while the view
 * model's EnableClosing is false, and the closed window calls Exit.
 */
using System.ComponentModel;
using System.Windows;
using TivaCUpdater.ViewModel;

namespace TivaCUpdater.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast throws if DataContext is null or some other type.
        /// </summary>
        private MainViewModel viewModel
        {
            get { return (MainViewModel)DataContext; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            viewModel.WindowLoadedCommand.Execute(null);
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CheckHelpFilesCommand.Execute(null);
            HelpWindow helpWindow = new HelpWindow();
            helpWindow.DataContext = viewModel;
            helpWindow.Owner = this;
            helpWindow.ShowDialog();
        }

        // No closing during an update
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = !viewModel.EnableClosing;
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            viewModel.Exit();
        }
    }
}
