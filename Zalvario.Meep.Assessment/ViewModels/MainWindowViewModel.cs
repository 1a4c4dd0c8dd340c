/*
 * Holds the view model the main window shows, starting with the login screen, and assigns
 * DialogService and Alerter instances. Its version string also goes into default workbook names.
 */
using System.Reflection;
using Zalvario.Common.WPF.ViewModelBase.Classes;
using Zalvario.Common.WPF.DialogService;

namespace Zalvario.Meep.Assessment.ViewModels
{
    internal class MainWindowViewModel : ViewModelBase
    {
        private ViewModelBase _currentViewModel;

        public string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public MainWindowViewModel () : base(null)
        {
            CurrentViewModel = new LoginViewModel(this);
            DialogService = new Common.WPF.DialogService.DialogService();
            Alerter = new Alerter();
        }

        public ViewModelBase CurrentViewModel
        {
            get => _currentViewModel;
            set
            {
                SetProperty(ref _currentViewModel, value);
            }
        }
    }
}
