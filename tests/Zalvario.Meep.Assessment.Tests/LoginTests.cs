/*
 * Logs in through StandIn with its sample SQL logins and checks where the main window ends up. A
 * successful login replaces the LoginViewModel with a CompanyListViewModel listing the companies
 * that login may reach, TWO before THREE. A failed login leaves the login view in place and
 * records exactly one SqlException. The last test also drives the list's selection commands and
 * its Back command.
 */
using System.Data.SqlClient;
using System.Linq;
using Xunit;
using Zalvario.Meep.Assessment.ViewModels;

namespace Zalvario.Meep.Assessment.Tests
{
    public class LoginTests
    {
        [Fact]
        public void SaLogsInAndSeesBothCompanies()
        {
            var dialogs = new RecordingDialogs();
            var companies = Assert.IsType<CompanyListViewModel>(StandIn.LogIn(dialogs).CurrentViewModel);
            // An empty record means the login raised no error and no exception through the
            // dialogs.
            Assert.Empty(dialogs.Reported);
            Assert.Equal(new[] { "TWO", "THREE" }, companies.CompanyList.Select(c => c.DatabaseName));
            Assert.Equal("Fabrikam, Inc.", companies.CompanyList[0].CompanyName);
            Assert.Equal(2, companies.CompanyList[1].CompanyId);
        }

        [Fact]
        public void ALimitedLoginSeesOnlyItsCompany()
        {
            var companies = Assert.IsType<CompanyListViewModel>(StandIn.LogIn(new RecordingDialogs(), "lessonuser1", "Lesson#2024").CurrentViewModel);
            Assert.Equal(new[] { "TWO" }, companies.CompanyList.Select(c => c.DatabaseName));
        }

        [Fact]
        public void AWrongPasswordStaysOnTheLoginScreenAndIsReported()
        {
            var dialogs = new RecordingDialogs();
            var mainWindow = StandIn.LogIn(dialogs, "sa", "wrong");
            Assert.IsType<LoginViewModel>(mainWindow.CurrentViewModel);
            // Assert.Single also proves that the failure was reported only once.
            var error = Assert.IsType<SqlException>(Assert.Single(dialogs.Reported));
            Assert.Equal(18456, error.Number);
            Assert.Contains("Login failed for user 'sa'", error.Message);
        }

        [Fact]
        public void BackReturnsToTheLoginAndTheSelectionCommandsChangeEveryCompany()
        {
            var mainWindow = StandIn.LogIn(new RecordingDialogs());
            var companies = (CompanyListViewModel)mainWindow.CurrentViewModel;
            companies.SelectNoneCommand.Execute(null);
            Assert.All(companies.CompanyList, c => Assert.False(c.Selected));
            companies.CompanyList[0].Selected = true;
            // Toggle flips each flag, so [true, false] becomes [false, true].
            companies.ToggleSelectionCommand.Execute(null);
            Assert.Equal(new[] { false, true }, companies.CompanyList.Select(c => c.Selected));
            companies.SelectAllCommand.Execute(null);
            Assert.All(companies.CompanyList, c => Assert.True(c.Selected));
            // Back swaps the same main window's CurrentViewModel back to a login view.
            companies.BackButton.Execute(null);
            Assert.IsType<LoginViewModel>(mainWindow.CurrentViewModel);
        }
    }
}
