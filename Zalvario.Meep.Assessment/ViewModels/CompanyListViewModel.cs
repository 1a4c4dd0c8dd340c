/*
 * Drives the company-selection screen that follows login: it loads the companies the connection
 * can reach, lets the user tick them and set payment options and a date range, and turns the
 * choice into an Excel workbook. Both generate commands ask DialogService for a file name and hand
 * it to a Create method. That method runs an AssessmentBuilder in a fixed order: initialize, add
 * each ticked company by database name, add sheets, then save. A builder step that fails returns
 * false with error text, which becomes an exception that Alerter reports and that is then
 * rethrown.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using Zalvario.Common.WPF.ViewModelBase.Classes;

namespace Zalvario.Meep.Assessment.ViewModels
{
    internal class CompanyListViewModel : ViewModelBase
    {
        private LoginViewModel _loginViewModel;
        private MainWindowViewModel _mainWindow;
        private SqlConnection _sqlConnection;
        private ObservableCollection<SelectableCompanyViewModel> _companyList;
        private bool? _selectAll;
        private RelayCommand _backButtonCommand;
        private RelayCommand _generateButtonCommand;
        private RelayCommand _generateTakeOnButtonCommand;
        /// <summary>
        /// All four Include flags start true but are nullable, and the Create methods cast them to
        /// bool, so a null flag makes the cast throw InvalidOperationException, which is reported
        /// like any other failure.
        /// </summary>
        private bool? _includeTransactionPayments = true;
        private bool? _includeManualPayments = true;
        private bool? _includeCashPayments = true;
        private bool? _includeGranularSheet = true;
        /// <summary>
        /// The Create methods cast these to DateTime, so a cleared date throws at the cast before
        /// any workbook step runs.
        /// </summary>
        private DateTime? _dateFrom;
        private DateTime? _dateTo;
        private bool? _devBuild;
        /// <summary>
        /// A login that reaches no company fails here, and LoginViewModel catches the exception and
        /// stays on its own screen. The default range runs from the first of this month a year ago
        /// to the first of this month, exactly one year, which passes ValidOneYearDateRange.
        /// </summary>
        public CompanyListViewModel(LoginViewModel loginViewModel, MainWindowViewModel mainWindow, SqlConnection sqlConnection) : base (null)
        {
            DevBuild = false;
            DateFrom = new DateTime(DateTime.Today.Year -1, DateTime.Today.Month, 1);
            DateTo = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // GetList opens and closes the connection itself, so it is closed again when it is
            // stored below for the builder.
            CompanyList = SelectableCompanyViewModel.GetList(sqlConnection);
            if (CompanyList.Count > 0)
            {
                SelectAll = true;
                _sqlConnection = sqlConnection;
                _loginViewModel = loginViewModel;
                _mainWindow = mainWindow;
                PropertyChanged += WhenPropertyChanged;
            }
            else
            {
                throw new Exception("This login does not have access to any production GP company. Please make sure you are using the correct system database and the correct user login.");
            }
        }

        public ObservableCollection<SelectableCompanyViewModel> CompanyList
        {
            get => _companyList; 
            set => SetProperty(ref _companyList, value);
        }

        public bool? SelectAll
        {
            get => _selectAll; 
            set => SetProperty(ref _selectAll, value);
        }

        public ICommand BackButton => _backButtonCommand ?? (_backButtonCommand = new RelayCommand(CanDoBackButton, DoBackButton));

        /// <summary>
        /// Every CanDo method in this class returns true, so these commands are always enabled,
        /// even with no company ticked.
        /// </summary>
        private bool CanDoBackButton(object param)
        {
            return true;
        }

        private void DoBackButton(object param)
        {
            _loginViewModel?.Show();
        }

        public ICommand GenerateAssesmentButton => _generateButtonCommand ?? (_generateButtonCommand = new RelayCommand(CanDoGenerateButton, DoAssesmentGenerateButton));

        private bool CanDoGenerateButton(object param)
        {
            return true;
        }

        /// <summary>
        /// The default name stamps the time to the minute and the app version.
        /// CreateAssesmentWorkbook is passed as the action that takes the chosen name, and the
        /// empty lambda does nothing.
        /// </summary>
        private void DoAssesmentGenerateButton(object param)
        {
            var defaultFileName = $"Assessment_{DateTime.Now:yyyyMMddHHmm}_v{_mainWindow.CurrentVersion}.xlsx";
            DialogService.GetFileName("Select workbook file name", CreateAssesmentWorkbook, () => { }, defaultFileName, "Excel Files|*.xls;*.xlsx;*.xlsm");
        }

        public ICommand GenerateVendorOnboardingButton => _generateTakeOnButtonCommand ?? (_generateTakeOnButtonCommand = new RelayCommand(CanDoTakeOnGenerateButton, DoTakeOnGenerateButton));

        private bool CanDoTakeOnGenerateButton(object param)
        {
            return true;
        }

        /// <summary>
        /// Same pattern as the assessment command, with an Onboarding_ prefix and
        /// CreateOnboardingWorkbook as the action.
        /// </summary>
        private void DoTakeOnGenerateButton(object param)
        {
            var defaultFileName = $"Onboarding_{DateTime.Now:yyyyMMddHHmm}_v{_mainWindow.CurrentVersion}.xlsx";
            DialogService.GetFileName("Select workbook file name", CreateOnboardingWorkbook, () => { }, defaultFileName, "Excel Files|*.xls;*.xlsx;*.xlsm");
        }

        public bool? IncludeTransactionPayments
        {
            get => _includeTransactionPayments; 
            set => SetProperty(ref _includeTransactionPayments, value);
        }

        public bool? IncludeManualPayments
        {
            get => _includeManualPayments; 
            set => SetProperty(ref _includeManualPayments, value);
        }

        public bool? IncludeCashPayments
        {
            get => _includeCashPayments; 
            set => SetProperty(ref _includeCashPayments, value);
        }

        public bool? IncludeGranularSheet
        {
            get => _includeGranularSheet; 
            set => SetProperty(ref _includeGranularSheet, value);
        }

        public DateTime? DateFrom
        {
            get => _dateFrom; 
            set => SetProperty(ref _dateFrom, value);
        }

        public DateTime? DateTo
        {
            get => _dateTo; 
            set => SetProperty(ref _dateTo, value);
        }

        public bool? DevBuild
        {
            get => _devBuild;
            set => SetProperty(ref _devBuild, value);
        }

        /// <summary>
        /// Restores the constructor's one-year default. CreateAssesmentWorkbook calls it after
        /// rejecting a range, so the next attempt starts from valid dates.
        /// </summary>
        private void BuildToDate()
        {
            DateFrom = new DateTime(DateTime.Today.Year - 1, DateTime.Today.Month, 1);
            DateTo = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        }

        /// <summary>
        /// The three selection commands set each company's Selected flag, which the Create methods
        /// filter on. Toggle inverts each item separately, so a mixed selection stays mixed but
        /// reversed.
        /// </summary>
        public ICommand SelectAllCommand => _selectAllCommandCommand ?? (_selectAllCommandCommand = new RelayCommand(CanDoSelectAllCommand, DoSelectAllCommand));
        private bool CanDoSelectAllCommand(object param)
        {
            return true;
        }
        private void DoSelectAllCommand(object param)
        {
            foreach (var viewModel in CompanyList)
            {
                viewModel.Selected = true;

            }
        }


        public ICommand SelectNoneCommand => _selectNoneCommandCommand ?? (_selectNoneCommandCommand = new RelayCommand(CanDoSelectNoneCommand, DoSelectNoneCommand));
        private bool CanDoSelectNoneCommand(object param)
        {
            return true;
        }
        private void DoSelectNoneCommand(object param)
        {
            foreach (var viewModel in CompanyList)
            {
                viewModel.Selected = false;

            }
        }

        public ICommand ToggleSelectionCommand => _toggleSelectionCommandCommand ?? (_toggleSelectionCommandCommand = new RelayCommand(CanDoToggleSelectionCommand, DoToggleSelectionCommand));
        private bool CanDoToggleSelectionCommand(object param)
        {
            return true;
        }
        private void DoToggleSelectionCommand(object param)
        {
            foreach (var viewModel in CompanyList)
            {
                viewModel.Selected = !viewModel.Selected;
            }
        }


        private void CreateAssesmentWorkbook(string fileName)
        {

            try
            {
                // A rejected range resets the dates and returns without throwing, so no file is
                // written.
                if (!ValidOneYearDateRange((DateTime)DateFrom, (DateTime)DateTo))
                {
                    MessageBox.Show("The date range must be 1 year from the From date to the To date", "Zalvario MEEP Assessment");
                    BuildToDate();
                    return;
                }
                // Forces .xlsx whatever filter was picked: "Report.xls" becomes "Report.xlsx", and
                // a name with no extension gains one.
                fileName = Path.ChangeExtension(fileName, ".xlsx");
                var builder = new AssessmentBuilder();

                // Initialization receives the connection, dates, target file and option flags. The
                // company, sheet and save calls below run only after it succeeds.
                if (!builder.InitializeAssesmentSheet(_sqlConnection, (DateTime)DateFrom, (DateTime)DateTo, fileName, (bool)_includeTransactionPayments, (bool)_includeManualPayments, (bool)_includeGranularSheet, (bool)_includeCashPayments, out var error))
                {
                    throw new Exception(error);
                }

                // Only ticked companies are added, in list order. With none ticked the loop adds
                // nothing, and the workbook is still built and saved.
                foreach (var viewModel in CompanyList.Where(c => c.Selected))
                {
                    if (!builder.AddCompanyToAssesment(viewModel.DatabaseName, out error))
                    {
                        throw new Exception(error);
                    }
                }

                // The granular sheet is built after all companies are added and before the
                // unique-vendor sheet, which is always added.
                if (_includeGranularSheet != null && (bool)_includeGranularSheet)
                {
                    builder.BuildVendorGranularInfoSheet();
                }

                builder.AddUniqueVendorSheet();

                if (!builder.SaveAssesmentSheet(out error))
                {
                    throw new Exception(error);
                }

                // Whatever the answer, the callback asks the main window to close. A Yes answer
                // first opens the saved workbook.
                DialogService.Show(
                    "Zalvario MEEP Assessment",
                    "The workbook has been created, do you want to open it?",
                    reply =>
                    {
                        if (reply == DialogResult.Yes)
                        {
                            OpenWorkbook(fileName);
                        }

                        _mainWindow.RaiseCloseRequest();
                    });

            }
            catch (Exception ex)
            {
                // Reports the failure to the user and then rethrows it to whatever invoked this
                // callback.
                Alerter.ReportException(ex);
                throw;
            }

        }

        /// <summary>
        /// Accepts a range where From is not after To, the span is at most one year and To is not
        /// after today. For example, the default range passes, a one-month range also passes, and
        /// moving To one day past the default fails the one-year test.
        /// </summary>
        private bool ValidOneYearDateRange(DateTime fromDate, DateTime toDate)
        {
            if (fromDate > toDate)
            {
                return false;
            }
            // The two year checks differ only when AddYears clamps 29 February to 28 February, so
            // together they reject a span that is a day too long in either direction.
            if (fromDate < toDate.AddYears(-1))
            {
                return false;
            }
            if (toDate > fromDate.AddYears(1))
            {
                return false;
            }
            if (toDate > DateTime.Today)
            {
                return false;
            }
            return true;
        }

        private void CreateOnboardingWorkbook(string fileName)
        {

            try
            {
                // Same .xlsx forcing as the assessment. This path takes no option flags and passes
                // the current dates as they are, without the range check.
                fileName = Path.ChangeExtension(fileName, ".xlsx");
                var builder = new AssessmentBuilder();

                if (!builder.InitializeOnboardingSheet(_sqlConnection, (DateTime)DateFrom, (DateTime)DateTo, fileName, out var error))
                {
                    throw new Exception(error);
                }

                foreach (var viewModel in CompanyList.Where(c => c.Selected))
                {
                    if (!builder.AddCompanyToOnboarding(viewModel.DatabaseName, out error))
                    {
                        throw new Exception(error);
                    }
                }

                if (!builder.SaveOnBoardingSheet(out error))
                {
                    throw new Exception(error);
                }

                DialogService.Show(
                    "Zalvario MEEP Onboarding",
                    "The workbook has been created, do you want to open it?",
                    reply =>
                    {
                        if (reply == DialogResult.Yes)
                        {
                            OpenWorkbook(fileName);
                        }

                        _mainWindow.RaiseCloseRequest();
                    });

            }
            catch (Exception ex)
            {
                Alerter.ReportException(ex);
                throw;
            }

        }
        private void GetDateRange(out DateTime dateFrom, out DateTime dateTo)
        {
            try
            {
                dateFrom = new DateTime(DateTime.Today.Year - 1, DateTime.Today.Month, 1);
                dateTo = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);

            }
            catch (Exception)
            {
                dateFrom = new DateTime(DateTime.Today.Year - 1, DateTime.Today.Month, 1);
                dateTo = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
            }
        }
        private RelayCommand _selectAllCommandCommand;
        private RelayCommand _selectNoneCommandCommand;
        private RelayCommand _toggleSelectionCommandCommand;

        private void WhenPropertyChanged(object source, PropertyChangedEventArgs args)
        {

            switch (args.PropertyName)
            {
            }
        }
        /// <summary>
        /// Hands the saved workbook path straight to Process.Start to open it.
        /// </summary>
        private void OpenWorkbook(string fileName)
        {
            Process.Start(fileName);
        }

    }
}
