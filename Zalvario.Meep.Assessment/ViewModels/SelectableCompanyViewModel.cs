/*
 * Represents one company row with a Selected flag; GetList loads every row from the login's
 * connection. It opens the connection, reads each company into a new row that starts selected, and
 * closes the connection in finally. The connection therefore ends closed whether the query
 * succeeds or throws.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using Zalvario.Common.WPF.ViewModelBase.Classes;

namespace Zalvario.Meep.Assessment.ViewModels
{
    internal class SelectableCompanyViewModel : ViewModelBase
    {
        private bool _selected;
        private string _companyName;
        private int _companyId;
        private string _databaseName;

        public SelectableCompanyViewModel() : base(null)
        {
        }

        public bool Selected
        {
            get => _selected; 
            set => SetProperty(ref _selected, value);
        }

        public string CompanyName
        {
            get => _companyName; 
            set => SetProperty(ref _companyName, value);
        }

        public int CompanyId
        {
            get => _companyId; 
            set => SetProperty(ref _companyId, value);
        }

        public string DatabaseName
        {
            get => _databaseName; 
            set => SetProperty(ref _databaseName, value);
        }

        /// <summary>
        /// Keeps companies whose database exists, that the login can access and whose ID is above
        /// 0. A company is dropped only when SY10500 holds rows for SYSTEM_USER and SY60100 has no
        /// row pairing that user with the company. The connection must be closed on entry, since
        /// Open throws on one that is already open.
        /// </summary>
        public static ObservableCollection<SelectableCompanyViewModel> GetList(SqlConnection sqlConnection)
        {
            try
            {
                sqlConnection.Open();

                var sqlSelect = "select CompanyName=CMPNYNAM, CompanyId = CMPANYID, DatabaseName = INTERID " + Environment.NewLine +
                                   "from dbo.SY01500 co" + Environment.NewLine +
                                   " where DB_ID(INTERID) is not null" + Environment.NewLine +
                                   "   AND HAS_DBACCESS(INTERID) > 0" + Environment.NewLine +
                                   "   AND (not exists (select * from dbo.SY10500 where USERID = SYSTEM_USER)" + Environment.NewLine +
                                   "        or exists (select * from dbo.SY60100 where USERID = SYSTEM_USER and CMPANYID = co.CMPANYID))" + Environment.NewLine +
                                   "   AND CMPANYID > 0";

                var companyList = new ObservableCollection<SelectableCompanyViewModel>();

                using (var command = sqlConnection.CreateCommand())
                {
                    command.CommandText = sqlSelect;
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Trim strips surrounding spaces from the names. CompanyId is unboxed
                            // as short first because the column comes back as a 16-bit value, and
                            // a direct int unbox would throw InvalidCastException.
                            var company = new SelectableCompanyViewModel
                            {
                                CompanyName = ((string)reader["CompanyName"]).Trim(),
                                CompanyId = (short)reader["CompanyId"],
                                DatabaseName = ((string)reader["DatabaseName"]).Trim(),
                                Selected = true
                            };
                            companyList.Add(company);

                        }
                    }

                }
                return companyList;

            }
            finally
            {
                sqlConnection?.Close();
            }


        }


    }
}
