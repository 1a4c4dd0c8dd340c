/*
 * Code-behind for the main window: it builds the main view-model and makes it the window's data
 * context.
 */
using System.Windows;
using Zalvario.Meep.Assessment.ViewModels;

namespace Zalvario.Meep.Assessment
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var viewModel = new MainWindowViewModel();
            // The view-model can't close the window itself, so its RequestClose event closes it
            // here.
            viewModel.RequestClose += (o, e) => Close();
            DataContext = viewModel;
        }
    }
}
