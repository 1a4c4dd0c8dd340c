/*
 * Collects the server, authentication mode, credentials and system database, and turns them into a
 * SQL Server connection string. Login passes the resulting connection to a new
 * CompanyListViewModel and makes it the main window's current view; if that fails, the screen
 * stays here. Saved choices are read from Settings at construction and written back after a
 * successful login. The Conditional attribute keeps that write only in DEBUG builds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Zalvario.Common;
using Zalvario.Common.WPF.ViewModelBase.Classes;
using Zalvario.Meep.Assessment.Utils;
using Zalvario.Meep.Assessment.Properties;

namespace Zalvario.Meep.Assessment.ViewModels
{
    internal class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Sql is 0 and Windows is 1, matching the order of the Authentications list. The combo
        /// index in SelectedAuthentication therefore casts straight to this enum, and reordering
        /// either one breaks the mapping.
        /// </summary>
        public enum AuthenticationTypes { Sql, Windows }
        private MainWindowViewModel _mainWindow;
        private RelayCommand _exitButtonCommand;
        private RelayCommand _loginButtonCommand;
        private ObservableCollection<string> _datasources;
        private string _selectedDatasource;
        private List<string> _authentications;
        private int _selectedAuthentication;
        private string _userId;
        private bool _userIdEnabled;
        private string _password;
        private bool _passwordEnabled;
        private string _systemDatabase;

        
        /// <summary>
        /// The handler is attached before preferences load, so restoring the saved authentication
        /// also sets the enabled flags of the credential fields.
        /// </summary>
        public LoginViewModel(MainWindowViewModel mainWindow) : base(null)
        {
            _mainWindow = mainWindow;
            // Get the list of datasources
            Datasources = new ObservableCollection<string>(OdbcDatasource.GetList().Select(o=>o.Name));
            // The two types of authentication
            Authentications = new List<string> { "SQL Server Login", "Windows User" };
            // Implementation of OnPropertyChanged method
            PropertyChanged += WhenPropertyChanged;

            // Remmebmer the user selection between executions
            LoadUserPreferences();
        }

        public ICommand ExitButton => _exitButtonCommand ?? (_exitButtonCommand = new RelayCommand(CanDoExitButton, DoExitButton));

        private bool CanDoExitButton(object param)
        {
            return true;
        }

        private void DoExitButton(object param)
        {
            Application.Current.Shutdown();
        }

        public ICommand LoginButton => _loginButtonCommand ?? (_loginButtonCommand = new RelayCommand(CanDoLoginButton, DoLoginButton));

        /// <summary>
        /// Windows login is always allowed. SQL login needs a user ID and a password that are not
        /// blank or whitespace.
        /// </summary>
        private bool CanDoLoginButton(object param)
        {
            return ((SelectedAuthentication == (int) AuthenticationTypes.Windows) || (!string.IsNullOrWhiteSpace(UserId) && !string.IsNullOrWhiteSpace(Password)));
        }

        /// <summary>
        /// If the company list cannot be built, for example when the login reaches no company, the
        /// exception is reported, this view stays current and preferences are not saved.
        /// </summary>
        private void DoLoginButton(object param)
        {
            try
            {
                var sqlConnection = ConnectionFactory.GetConnection(BuildConnectionString());

                _mainWindow.CurrentViewModel = new CompanyListViewModel(this, _mainWindow, sqlConnection);
                SaveUserPreferences();

            }
            catch (Exception exception)
            {
                Alerter.ReportException(exception);
            }
        }
        public string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public ObservableCollection<string> Datasources
        {
            get => _datasources; 
            set => SetProperty(ref _datasources, value);
        }
        public string SelectedDatasource
        {
            get => _selectedDatasource; 
            set => SetProperty(ref _selectedDatasource, value);
        }
        public List<string> Authentications
        {
            get => _authentications; 
            set => SetProperty(ref _authentications, value);
        }
        public int SelectedAuthentication
        {
            get => _selectedAuthentication; 
            set => SetProperty(ref _selectedAuthentication, value);
        }
        public string UserId
        {
            get => _userId ; 
            set => SetProperty(ref _userId, value);
        }
        public bool UserIdEnabled
        {
            get => _userIdEnabled; 
            set => SetProperty(ref _userIdEnabled, value);
        }
        public string Password
        {
            get => _password; 
            set => SetProperty(ref _password, value);
        }

        public bool PasswordEnabled
        {
            get => _passwordEnabled; 
            set => SetProperty(ref _passwordEnabled, value);
        }

        public string SystemDatabase
        {
            get => _systemDatabase; 
            set => SetProperty(ref _systemDatabase, value);
        }

        public string ServerTooltip =>
            "Select either the datasource you use to log in to Dynamics GP" + Environment.NewLine +
            "or type-in the Server Name\\Instance hosting your GP databases.";

        public string AuthenticationTooltip =>
            "If the current Windows user is not a SQL user or doesn't" + Environment.NewLine +
            "have access to all the databases you want to export " + Environment.NewLine +
            "then select SQL Authentication and enter the User ID" + Environment.NewLine +
            "and password of a user that does.";

        public string SystemDatabaseTooltip =>
            "If your Dynamics GP system database is not named DYNAMICS, enter it's name.";

        /// <summary>
        /// Runs on every property change and recomputes both flags, so the user ID and password
        /// boxes are enabled only while SQL authentication is selected.
        /// </summary>
        private void WhenPropertyChanged(object source, PropertyChangedEventArgs args)
        {
            UserIdEnabled = SelectedAuthentication == (int) AuthenticationTypes.Sql;
            PasswordEnabled = SelectedAuthentication == (int) AuthenticationTypes.Sql;
        }

        /// <summary>
        /// For SQL the result carries Data Source, User ID and Password; for Windows it carries
        /// Integrated Security=True instead. Any other index, such as -1 with nothing selected,
        /// throws ArgumentOutOfRangeException. The system database becomes the initial catalog,
        /// where the company query reads its dbo tables.
        /// </summary>
        private string BuildConnectionString()
        {
            var connectionBuilder = new SqlConnectionStringBuilder {DataSource = SelectedDatasource};
            switch ((AuthenticationTypes) SelectedAuthentication)
            {
                case AuthenticationTypes.Sql:
                {
                    connectionBuilder.UserID = UserId;
                    connectionBuilder.Password = Password;
                    break;
                }
                case AuthenticationTypes.Windows:
                {
                    connectionBuilder.IntegratedSecurity = true;
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }

            connectionBuilder.InitialCatalog = SystemDatabase;
            return connectionBuilder.ToString();
        }

        /// <summary>
        /// Makes this view current again. The company list's Back command calls it, and the values
        /// the user typed are still in place.
        /// </summary>
        public void Show()
        {
            _mainWindow.CurrentViewModel = this;
        }


        /// <summary>
        /// Values come from Settings only where present, so a blank saved datasource or system
        /// database keeps the current value. Any exception while reading falls back to the first
        /// listed datasource with SQL login, or to an empty one with Windows login when none are
        /// listed, and to the DYNAMICS system database.
        /// </summary>
        private void LoadUserPreferences()
        {
            try
            {
                if (!string.IsNullOrEmpty(Settings.Default.Datasource))
                {
                    SelectedDatasource = Settings.Default.Datasource;
                }

                SelectedAuthentication = Settings.Default.Authentication;
                UserId = Settings.Default.UserId;

                if (!string.IsNullOrWhiteSpace(Settings.Default.SystemDatabase))
                {
                    SystemDatabase = Settings.Default.SystemDatabase;
                } 

            }
            catch (Exception)
            {
                if (Datasources.Count > 0)
                {
                    SelectedDatasource = Datasources[0];
                    SelectedAuthentication = (int)AuthenticationTypes.Sql;
                }
                else
                {
                    SelectedDatasource = "";
                    SelectedAuthentication = (int)AuthenticationTypes.Windows;
                    
                }
                SystemDatabase = "DYNAMICS";

            }
        }
        /// <summary>
        /// With Conditional("DEBUG"), calls to this method are removed from builds without the
        /// DEBUG symbol, so those builds never save preferences. The password is not stored.
        /// </summary>
        [Conditional("DEBUG")]
        private void SaveUserPreferences()
        {
            // Remeber user choices between sessions
            Settings.Default.Datasource = SelectedDatasource;
            Settings.Default.Authentication = SelectedAuthentication;
            Settings.Default.UserId = UserId;
            Settings.Default.SystemDatabase = SystemDatabase;
            Settings.Default.Save();
        }
    }
}
