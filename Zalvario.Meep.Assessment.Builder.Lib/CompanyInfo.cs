/*
 * Reads one company's profile and site registration from the database into a CompanyInfo, matching
 * INTERID against the given name through a query parameter. Only the first row returned is used.
 * String columns are trimmed of padding, and an instance with default property values comes back
 * when no row matches.
 */
using System;
using System.Data.SqlClient;

namespace Zalvario.Meep.Assessment
{
    public class CompanyInfo
    {
        public Int16 CompanyID { get; set; }
        public string CompanyName { get; set; }
        public string ContactName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Phone1 { get; set; }
        public string Fax { get; set; }
        public string DunsNumber { get; set; }
        public string TaxId { get; set; }

        public string SiteName { get; set; }
        public int SiteAccountNumber { get; set; }

        /// <summary>
        /// Each column is cast to its exact type, so a NULL (DBNull) in any selected column throws
        /// InvalidCastException rather than giving null. The caller owns the connection, and it
        /// must already be open for ExecuteReader to run.
        /// </summary>
        public static CompanyInfo GetCompany(SqlConnection sqlConnection, string dbName)
        {
            using (var sqlCmd = sqlConnection.CreateCommand())
            {
                sqlCmd.CommandText =
                    @"SELECT CompanyId = co.CMPANYID, CompanyName = co.CMPNYNAM, ContactName=ADRCNTCT, AddressLine1 = co.ADDRESS1, AddressLine2 = co.ADDRESS2, AddressLine3 = co.ADDRESS3" + Environment.NewLine +
                    @"	, City = co.CITY, [State] = co.[STATE], ZipCode = co.ZIPCODE, Phone1 = co.PHONE1, Fax = co.FAXNUMBR, DunsNumber = co.DUNS_Number, TaxId = co.TAXREGTN " + Environment.NewLine +
                    @"	, SiteName = reg.SITENAME, SiteAccountNumber = reg.SiteAccountNumber " + Environment.NewLine +
                    @"FROM dbo.SY03500 reg, dbo.SY01500 co " + Environment.NewLine +
                    @"WHERE INTERID = @DbName";
                // The name goes in as a parameter value rather than being spliced into the SQL
                // text, so quotes in it need no escaping.
                sqlCmd.Parameters.AddWithValue("@DbName", dbName);

                using (var reader = sqlCmd.ExecuteReader())
                {
                    // Only one row is read, and any further rows the query returns are ignored.
                    if (reader.Read())
                    {
                        var companyInfo = new CompanyInfo();
                        // Unboxing needs the exact stored type. The column must come back as
                        // smallint for this Int16 cast, and SiteAccountNumber below must come back
                        // as int, or the cast throws.
                        companyInfo.CompanyID = (Int16)reader["CompanyId"];
                        companyInfo.CompanyName = ((string)reader["CompanyName"]).Trim();
                        companyInfo.ContactName = ((string)reader["ContactName"]).Trim();
                        companyInfo.AddressLine1 = ((string)reader["AddressLine1"]).Trim();
                        companyInfo.AddressLine2 = ((string)reader["AddressLine2"]).Trim();
                        companyInfo.AddressLine3 = ((string)reader["AddressLine3"]).Trim();
                        companyInfo.City = ((string)reader["City"]).Trim();
                        companyInfo.State = ((string)reader["State"]).Trim();
                        companyInfo.ZipCode = ((string)reader["ZipCode"]).Trim();
                        companyInfo.Phone1 = ((string)reader["Phone1"]).Trim();
                        companyInfo.Fax = ((string)reader["Fax"]).Trim();
                        companyInfo.DunsNumber = ((string)reader["DunsNumber"]).Trim();
                        companyInfo.TaxId = ((string)reader["TaxId"]).Trim();
                        companyInfo.SiteName = ((string)reader["SiteName"]).Trim();
                        companyInfo.SiteAccountNumber = (int)reader["SiteAccountNumber"];
                        reader.Close();
                        return companyInfo;
                    }
                    reader.Close();
                    // When nothing matches, the caller gets a blank object with null strings and
                    // zero numbers, not null, so a null check cannot tell that the company is
                    // missing.
                    return new CompanyInfo();
                }
            }
        }

    }
}
