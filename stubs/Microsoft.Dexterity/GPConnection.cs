// STAND-IN for Microsoft Dynamics GP's connection library (GPConnNet.dll, Microsoft.Dexterity.GPConnection).
// The real library logs a GP user in with a licence key that Microsoft issues; it is not served by any
// registry. This stand-in holds only the members that ConnectionFactory calls and always refuses the login
// (ReturnCode without bit 1), so ConnectionFactory takes its own fallback to a plain SQL connection.
using System.Data.SqlClient;

namespace Microsoft.Dexterity
{
    public class GPConnection
    {
        public static int Startup()
        {
            return 0;
        }

        public int ReturnCode { get; private set; }

        public bool LoginCompatibilityMode { get; set; }

        public int Init(string companyName, string key)
        {
            return 0;
        }

        public void Connect(SqlConnection sqlConnection, string dataSource, string userId, string password)
        {
            ReturnCode = 0;
        }
    }
}
