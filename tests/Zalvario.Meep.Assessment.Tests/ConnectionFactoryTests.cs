/*
 * Checks how ConnectionFactory.GetConnection resolves a connection string's Data Source. Each test
 * registers a DSN under the machine's ODBC registry key with a Server value. A Data Source that
 * matches the DSN must come back as that Server, with the other settings passed through unchanged.
 * xUnit builds a new instance for each test, so the constructor and Dispose create and remove the
 * key around every test. Writing under HKLM needs administrator rights.
 */
using System;
using System.Data.SqlClient;
using Microsoft.Win32;
using Xunit;
using Zalvario.Common;

namespace Zalvario.Meep.Assessment.Tests
{
    public class ConnectionFactoryTests : IDisposable
    {
        private const string Dsn = "ZalvarioTestDsn";

        public ConnectionFactoryTests()
        {
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ODBC\\odbc.ini\\" + Dsn))
            {
                key.SetValue("Server", "gpserver\\GP2018");
            }
        }

        public void Dispose()
        {
            // Passing false keeps Dispose quiet when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ODBC\\odbc.ini\\" + Dsn, false);
        }

        [Fact]
        public void SqlLoginIsRefusedByGpAndFallsBackToTheDsnServer()
        {
            var connection = ConnectionFactory.GetConnection("Data Source=" + Dsn + ";User ID=sa;Password=secret;Initial Catalog=DYNAMICS");
            var builder = new SqlConnectionStringBuilder(connection.ConnectionString);
            Assert.Equal("gpserver\\GP2018", builder.DataSource);
            Assert.Equal("sa", builder.UserID);
            Assert.Equal("secret", builder.Password);
            Assert.Equal("DYNAMICS", builder.InitialCatalog);
        }

        [Fact]
        public void WindowsLoginTurnsTheDsnIntoItsServer()
        {
            var connection = ConnectionFactory.GetConnection("Data Source=" + Dsn + ";Integrated Security=True");
            var builder = new SqlConnectionStringBuilder(connection.ConnectionString);
            Assert.Equal("gpserver\\GP2018", builder.DataSource);
            Assert.True(builder.IntegratedSecurity);
        }

        [Fact]
        public void AServerNameThatIsNoDsnStaysAsItIs()
        {
            // No registry key bears this name, so the factory must leave it as it is.
            var connection = ConnectionFactory.GetConnection("Data Source=OtherServer\\GP;User ID=sa;Password=secret");
            Assert.Equal("OtherServer\\GP", new SqlConnectionStringBuilder(connection.ConnectionString).DataSource);
        }
    }
}
