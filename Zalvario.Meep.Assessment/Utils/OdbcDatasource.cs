using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Zalvario.Meep.Assessment.Utils
{
    internal class OdbcDatasource
    {
        public string Name { get; set; }

        // The system ODBC data sources, from the registry that ConnectionFactory reads a DSN's Server from
        public static List<OdbcDatasource> GetList()
        {
            using (var sources = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ODBC\\ODBC.INI\\ODBC Data Sources"))
            {
                // A missing registry key gives an empty list. Each value name under the key is one
                // data source name.
                return sources == null
                    ? new List<OdbcDatasource>()
                    : sources.GetValueNames().Select(name => new OdbcDatasource { Name = name }).ToList();
            }
        }
    }
}
