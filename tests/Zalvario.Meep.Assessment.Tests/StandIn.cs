/*
 * Provides the tests' shared login helper and a recording replacement for the dialog service and
 * the alerter. LogIn builds a MainWindowViewModel with RecordingDialogs as both services. It fills
 * the window's starting LoginViewModel for SQL authentication against Server and runs the login
 * command. It returns the window's view-model, so a test can read CurrentViewModel and the
 * recorded reports.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;
using Zalvario.Common.WPF.ViewModelBase.Interfaces;
using Zalvario.Meep.Assessment.ViewModels;

// The view-models share one DialogService and one Alerter: the tests replace them, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvario.Meep.Assessment.Tests
{
    // The SQL Server stand-in that stubs/SqlServer/start runs, and its sample logins (stubs/SqlServer/setup.sql)
    internal static class StandIn
    {
        /// <summary>
        /// ZALVARIO_SQLSERVER wins. Otherwise the local address is used with TDS_PORT, or 1433 by
        /// default, in the host,port form that SQL Server clients accept.
        /// </summary>
        public static string Server => Environment.GetEnvironmentVariable("ZALVARIO_SQLSERVER") ?? "127.0.0.1," + (Environment.GetEnvironmentVariable("TDS_PORT") ?? "1433");

        public static MainWindowViewModel LogIn(RecordingDialogs dialogs, string user = "sa", string password = "GpSample#2024")
        {
            // The initializer sets both services before the login command runs, so anything the
            // login reports reaches the recorder.
            var mainWindow = new MainWindowViewModel { DialogService = dialogs, Alerter = dialogs };
            var login = (LoginViewModel)mainWindow.CurrentViewModel;
            login.SelectedDatasource = Server;
            login.SelectedAuthentication = (int)LoginViewModel.AuthenticationTypes.Sql;
            login.UserId = user;
            login.Password = password;
            login.SystemDatabase = "DYNAMICS";
            login.LoginButton.Execute(null);
            return mainWindow;
        }
    }

    // A test's own dialog service and alerter: the real ones open windows
    internal class RecordingDialogs : IDialogService, IAlerter
    {
        /// <summary>
        /// Every report, alert or logged exception ends up here; ReportError wraps its message in a
        /// plain Exception.
        /// </summary>
        public readonly List<Exception> Reported = new List<Exception>();
        public string FileName;
        public DialogResult Reply = DialogResult.No;

        public void ReportException(Exception ex) => Reported.Add(ex);
        public void ReportError(string msg) => Reported.Add(new Exception(msg));
        public void LogException(Exception ex) => Reported.Add(ex);

        /// <summary>
        /// Answers at once with Reply, which is No unless a test sets it, and opens no window.
        /// </summary>
        public void Show(string title, string message, Action<DialogResult> onClosedCallback) => onClosedCallback(Reply);
        /// <summary>
        /// Always takes the OK path with FileName, even when it is null; the cancel callback never
        /// runs.
        /// </summary>
        public void GetFileName(string title, Action<string> onOkCallback, Action onCancelCallback, string initialPath = null, string filter = "") => onOkCallback(FileName);
        /// <summary>
        /// The members the tests don't expect to be used throw, so a test fails if the code under
        /// test reaches them.
        /// </summary>
        public void OpenDialog(IDialogViewModel viewModel, int width = -1, int height = -1) => throw new NotSupportedException();
        public AskDialogResult Ask(string question, string button1, string button2 = null, string button3 = null) => throw new NotSupportedException();
        public void OpenForm(IDialogViewModel viewModel, int width = 800, int height = 570) => throw new NotSupportedException();
        public void GetFolderName(string title, Action<string> onOkCallback, Action onCancelCallback, string initialPath = null) => throw new NotSupportedException();
    }
}
