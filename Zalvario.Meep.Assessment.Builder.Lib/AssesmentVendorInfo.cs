/*
 * Reads payment totals per vendor from one company database and exposes them as
 * AssesmentVendorInfo rows for the assessment workbook. GetVendors first checks whether the
 * enrollment status table exists. It then builds one SQL query whose joins and filters depend on
 * that answer and on the three include flags, and streams one object per returned vendor. Because
 * it is an iterator, nothing runs until the sequence is enumerated, so the connection must still
 * be open then, and each enumeration repeats both queries. Check totals are not read from the
 * database; they are derived afterwards by subtracting the EFT, credit card and cash figures from
 * the overall totals.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Zalvario.Meep.Assessment
{
    /// <summary>
    /// Contains vendor information used to populate the assessment in excel
    /// </summary>
    public class AssesmentVendorInfo
    {
        public string VendorID { get; set; }

        /// <summary>
        /// Address code of the remit-to address when that join finds a row, otherwise of the
        /// primary address, otherwise empty; contact, city, state, postal code, country and address
        /// lines follow the same fallback.
        /// </summary>
        public string Vendor_Remit_Address_ID { get; set; }

        public string Vendor_Name { get; set; }

        public string Vendor_Check_Name { get; set; }

        public string Vendor_Street_Address { get; set; }

        public string Address_Line_2 { get; set; }

        public string Vendor_City { get; set; }

        public string Vendor_State { get; set; }

        public string Vendor_Postal_Code { get; set; }

        public string Country_Code { get; set; }

        public string Tax_Id { get; set; }

        public string Email { get; set; }

        public string Contact_Name { get; set; }

        /// <summary>
        /// Sum of payment amounts dated from dateFrom to dateTo inclusive after all filters in
        /// GetVendors; always above zero for returned rows, because the query drops vendors without
        /// such spend.
        /// </summary>
        public decimal Annual_Spend { get; set; }

        public int Payment_Count { get; set; }

        /// <summary>
        /// Payments with PYENTTYP 3, which the query labels EFT.
        /// </summary>
        public decimal Eft_Amount { get; set; }

        public int Eft_Count { get; set; }

        /// <summary>
        /// Payments with PYENTTYP 2, labelled Credit Card.
        /// </summary>
        public decimal Ccard_Amount { get; set; }

        public int Ccard_Count { get; set; }

        /// <summary>
        /// Payments with PYENTTYP 1; amount and count stay zero unless includeCashPayments adds
        /// that type to the filter.
        /// </summary>
        public decimal Cash_Amount { get; set; }

        public int Cash_Count { get; set; }

        // computed
        public decimal Check_Amount { get; set; }
        public int Check_Count { get; set; }
        /// <summary>
        /// Label of the latest payment in the range: Check, Cash, Credit Card, EFT or Other.
        /// </summary>
        public string Last_Payment_Type { get; set; }
        /// <summary>
        /// Date of that latest payment, or the fallback date written in the query when its date is
        /// null.
        /// </summary>
        public DateTime Last_Payment_Date { get; set; }
        public decimal Last_Payment_Amount { get; set; }
        /// <summary>
        /// Total for the current calendar year up to today, independent of dateFrom and dateTo, and
        /// 0 when the vendor has none.
        /// </summary>
        public decimal Payment_Amount_YTD { get; set; }

        // Others
        string Fax { get; set; }
        string Phone1 { get; set; }
        string AddressLine3 { get; set; }

        /// <summary>
        /// IdKey used to detect duplicated vendors across companies
        /// </summary>
        internal string IdKey
        { get { return VendorID + "\n" + Vendor_Name + "\n" + Vendor_Street_Address + "\n" + Vendor_City + "\n" + Vendor_State + "\n" + Vendor_Postal_Code + "\n" + Country_Code; } }

        /// <summary>
        /// Returns vendors with VENDSTTS 1 that have positive spend in the range. Manual payments
        /// and transaction entries add batch sources besides computer checks, and cash adds payment
        /// type 1. Both queries run on first enumeration, not at call time.
        /// </summary>
        public static IEnumerable<AssesmentVendorInfo> GetVendors(SqlConnection sqlConnection, string dbName, DateTime dateFrom, DateTime dateTo,
                bool includeTransactionPayments = false, bool includeManualPayments = false, bool includeCashPayments = false)
        {
            // One command serves both the schema check and the main query, so its text is replaced
            // before any parameters are added.
            using (SqlCommand command = sqlConnection.CreateCommand())
            {

                // Batch source condition shared by the three payment subqueries; computer-check
                // batches are always included, and each flag appends an OR branch inside the
                // parentheses.
                string bsrFilter = "and (BCHSOURC LIKE '%_Cchecks' " + (includeManualPayments ? " OR BCHSOURC LIKE '%PM_Payment' " : "") + " " + (includeTransactionPayments ? " OR BCHSOURC LIKE '%PM_Trxent' " : "") + ")";
                // Types 0, 2 and 3 (Check, Credit Card and EFT by the query's labels) are always
                // counted; type 1 (Cash) only with includeCashPayments.
                string payTypeFilter = " and PYENTTYP in (0, 2, 3 " + (includeCashPayments ? " , 1" : "") + ")";
                // Bracket-quotes the database name and doubles any closing bracket so it stays one
                // identifier, for example My]Db becomes [My]]Db]; an empty or null name leaves the
                // prefix empty.
                string dbRef = string.IsNullOrEmpty(dbName) ? string.Empty : "[" + dbName.Replace("]", "]]") + "]";

                // check whether the company enrollment status table exists
                string sql = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'MEEP_CompanyStatus_SETP'";
                command.CommandText = sql;
                // COUNT(*) returns an int, so the cast holds. A positive count adds the enrollment
                // join and excludes vendors whose status equals CompanyStatus.New; vendors with no
                // enrollment row count as 0 and remain.
                bool showEnrollmentStatus = (int)command.ExecuteScalar() > 0;

                // @FuncCurr holds the first FUNLCURR from MC40000, or blank when there is none.
                // Every payment subquery keeps only unvoided DOCTYPE 6 payments in blank currency
                // or @FuncCurr whose vendor is absent from SY03100. spend gives the range totals
                // and ytd_spend the year-to-date total. The cross apply takes the latest payment
                // in range by DOCDATE and drops vendors with none, matching the WHERE on
                // spend.Amount.
                sql =
                @"declare @FuncCurr char(15)" + Environment.NewLine +
                @"set @FuncCurr = isnull((select top 1 FUNLCURR from " + dbRef + ".dbo.MC40000), '')" + Environment.NewLine +
                @"SELECT VendorName = vnd.VENDNAME" + Environment.NewLine +
                @"   , VendorID = vnd.VENDORID" + Environment.NewLine +
                @"   , VendorCheckName = vnd.VNDCHKNM" + Environment.NewLine +
                @"   , AddressId = coalesce(rmt.ADRSCODE, prm.ADRSCODE, '')" + Environment.NewLine +
                @"   , TaxId = vnd.TXIDNMBR" + Environment.NewLine +
                @"	, Email1 = ISNULL(inet.INET1, ''), Email2 = ''" + Environment.NewLine +
                @"	, ContactName = coalesce(rmt.VNDCNTCT, prm.VNDCNTCT, '')" + Environment.NewLine +
                @"	, Phone1 = coalesce(rmt.PHNUMBR1, prm.PHNUMBR1, '')" + Environment.NewLine +
                @"	, Fax = coalesce(rmt.FAXNUMBR, prm.FAXNUMBR, '')" + Environment.NewLine +
                @"	, City = coalesce(rmt.CITY, prm.CITY, '')" + Environment.NewLine +
                @"	, [State] = coalesce(rmt.[STATE], prm.[STATE], '')" + Environment.NewLine +
                @"	, ZipCode = coalesce(rmt.ZIPCODE, prm.ZIPCODE, '')" + Environment.NewLine +
                @"	, CountryCode = coalesce(rmt.CCode, prm.CCode, '')" + Environment.NewLine +
                @"	, AddressLine1 = coalesce(rmt.ADDRESS1, prm.ADDRESS1, '')" + Environment.NewLine +
                @"	, AddressLine2 = coalesce(rmt.ADDRESS2, prm.ADDRESS2, '')" + Environment.NewLine +
                @"	, AddressLine3 = coalesce(rmt.ADDRESS3, prm.ADDRESS3, '')" + Environment.NewLine +
                @"  , ytd_Spend = coalesce(ytd_spend.Amount, ytd_spend.Amount, 0) " + Environment.NewLine +
                @"  , AnnualSpend = spend.Amount " + Environment.NewLine +
                @"  , PaymentCount = spend.PaymentCount " + Environment.NewLine +
                @"  , EftAmount = spend.EftAmount " + Environment.NewLine +
                @"  , EftCount = spend.EftCount " + Environment.NewLine +
                @"  , CcardAmount = spend.CcardAmount " + Environment.NewLine +
                @"  , CcardCount = spend.CcardCount " + Environment.NewLine +
                @"  , CashAmount = spend.CashAmount " + Environment.NewLine +
                @"  , CashCount = spend.CashCount " + Environment.NewLine +
                @"  , LastPaymentType = case lstp.PYENTTYP " + Environment.NewLine +
                @"                      when 0 then 'Check' " + Environment.NewLine +
                @"                      when 1 then 'Cash' " + Environment.NewLine +
                @"                      when 2 then 'Credit Card'" + Environment.NewLine +
                @"                      when 3 then 'EFT'" + Environment.NewLine +
                @"                      else 'Other' end" + Environment.NewLine +
                @"  , LastPaymentDate = isnull(lstp.DINVPDOF, '1900-01-01')" + Environment.NewLine +
                @"  , LastPaymentAmount = lstp.DOCAMNT" + Environment.NewLine +
                @"FROM " + dbRef + @".dbo.PM00200 vnd " + Environment.NewLine +
                @"left join " + dbRef + @".dbo.PM00300 rmt on rmt.VENDORID = vnd.VENDORID and rmt.ADRSCODE = vnd.VADCDTRO " + Environment.NewLine +
                @"left join " + dbRef + @".dbo.PM00300 prm on prm.VENDORID = vnd.VENDORID and prm.ADRSCODE = vnd.VADDCDPR " + Environment.NewLine +
                @"left join " + dbRef + @".dbo.SY01200 inet on inet.Master_Type = 'VEN' AND inet.Master_ID = vnd.VENDORID AND inet.ADRSCODE = isnull (rmt.ADRSCODE, prm.ADRSCODE) " +
                "left join (select VENDORID, Amount = sum(pmt.DOCAMNT), PaymentCount = count(*)" + Environment.NewLine +
                @"             , EftAmount = sum(case when pmt.PYENTTYP = 3 then pmt.DOCAMNT else 0 end)" + Environment.NewLine +
                @"             , EftCount = sum(case when pmt.PYENTTYP = 3 then 1 else 0 end)" + Environment.NewLine +
                @"             , CcardAmount = sum(case when pmt.PYENTTYP = 2 then pmt.DOCAMNT else 0 end)" + Environment.NewLine +
                @"             , CcardCount = sum(case when pmt.PYENTTYP = 2 then 1 else 0 end)" + Environment.NewLine +
                @"             , CashAmount = sum(case when pmt.PYENTTYP = 1 then pmt.DOCAMNT else 0 end)" + Environment.NewLine +
                @"             , CashCount = sum(case when pmt.PYENTTYP = 1 then 1 else 0 end)" + Environment.NewLine +
                @"             from " + dbRef + @".dbo.PM30200 pmt" + Environment.NewLine +
                @"            where pmt.DOCTYPE = 6 and pmt.DOCDATE >= @DateFrom and pmt.DOCDATE <= @DateTo " + Environment.NewLine +
                @"                " + bsrFilter + Environment.NewLine +
                @"                " + payTypeFilter + Environment.NewLine +
                @"              and pmt.VENDORID not in (select VENDORID from " + dbRef + @".dbo.SY03100)" + Environment.NewLine +
                @"              and (CURNCYID = '' or CURNCYID = @FuncCurr)" + Environment.NewLine +
                @"              and VOIDED = 0" + Environment.NewLine +
                @"			  group by VENDORID) spend on vnd.VENDORID = spend.VENDORID" + Environment.NewLine +
                @"left join (select VENDORID, Amount = sum(pmt.DOCAMNT)" + Environment.NewLine +
                @"             from " + dbRef + @".dbo.PM30200 pmt" + Environment.NewLine +
                @"            where pmt.DOCTYPE = 6 and pmt.DOCDATE >= @YTDDateFrom and pmt.DOCDATE <= @YTDDateTo " + Environment.NewLine +
                @"                " + bsrFilter + Environment.NewLine +
                @"                " + payTypeFilter + Environment.NewLine +
                @"              and pmt.VENDORID not in (select VENDORID from " + dbRef + @".dbo.SY03100)" + Environment.NewLine +
                @"              and (CURNCYID = '' or CURNCYID = @FuncCurr)" + Environment.NewLine +
                @"              and VOIDED = 0" + Environment.NewLine +
                @"			  group by VENDORID) ytd_spend on vnd.VENDORID = ytd_spend.VENDORID" + Environment.NewLine +
                                    (showEnrollmentStatus ? @"left join " + dbRef + @".dbo.MEEP_VendorEnrollment enrl on enrl.VENDORID = vnd.VENDORID " : string.Empty) +
                @"cross apply (select top 1 * from " + dbRef + @".dbo.PM30200 pmt" + Environment.NewLine +
                @"              where pmt.VENDORID = spend.VENDORID" + Environment.NewLine +
                @"                and pmt.DOCTYPE = 6 and pmt.DOCDATE >= @DateFrom and pmt.DOCDATE <= @DateTo " + Environment.NewLine +
                @"                " + bsrFilter + Environment.NewLine +
                @"                " + payTypeFilter + Environment.NewLine +
                @"                and pmt.VENDORID not in (select VENDORID from " + dbRef + @".dbo.SY03100)" + Environment.NewLine +
                @"                and (CURNCYID = '' or CURNCYID = @FuncCurr)" + Environment.NewLine +
                @"                and VOIDED = 0" + Environment.NewLine +
                @"             Order by pmt.DOCDATE desc) lstp" + Environment.NewLine +
                @"WHERE vnd.VENDSTTS = 1 and isnull(spend.Amount, 0) > 0" + Environment.NewLine +
                      (showEnrollmentStatus ? string.Format(" and isnull(enrl.MEEP_EnrollmentStatus, 0) <> {0}", (int)CompanyStatus.New) : string.Empty);

                command.CommandText = sql;

                command.Parameters.AddWithValue("@DbName", dbName);
                command.Parameters.AddWithValue("@DateFrom", dateFrom);
                command.Parameters.AddWithValue("@DateTo", dateTo);
                // The year-to-date window runs from the first of January of the current year to
                // today's midnight, read from the local clock when the sequence is enumerated.
                command.Parameters.AddWithValue("@YTDDateFrom", new DateTime(DateTime.Today.Year, 1, 1));
                command.Parameters.AddWithValue("@YTDDateTo", DateTime.Today);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The query coalesces address and contact fields to empty, so those string
                        // casts meet no DBNull, and the WHERE filter guarantees a spend row for
                        // every vendor returned.
                        AssesmentVendorInfo item = new AssesmentVendorInfo()
                        {
                            Vendor_Name = ((string)reader["VendorName"]).Trim(),
                            Vendor_Check_Name = ((string)reader["VendorCheckName"]).Trim(),
                            Vendor_City = ((string)reader["City"]).Trim(),
                            Vendor_State = ((string)reader["State"]).Trim(),
                            Vendor_Postal_Code = ((string)reader["ZipCode"]).Trim(),
                            Country_Code = ((string)reader["CountryCode"]).Trim(),
                            Vendor_Street_Address = ((string)reader["AddressLine1"]).Trim(),
                            Address_Line_2 = ((string)reader["AddressLine2"]).Trim(),
                            Tax_Id = ((string)reader["TaxId"]).Trim(),
                            Annual_Spend = (decimal)reader["AnnualSpend"],
                            Payment_Count = (int)reader["PaymentCount"],
                            Eft_Amount = (decimal)reader["EftAmount"],
                            Eft_Count = (int)reader["EftCount"],
                            Ccard_Amount = (decimal)reader["CcardAmount"],
                            Ccard_Count = (int)reader["CcardCount"],
                            VendorID = ((string)reader["VendorID"]).Trim(),
                            Vendor_Remit_Address_ID = ((string)reader["AddressId"]).Trim(),
                            Email = ((string)reader["Email1"]).Trim(),
                            Contact_Name = ((string)reader["ContactName"]).Trim(),
                            Cash_Amount = (decimal)reader["CashAmount"],
                            Cash_Count = (int)reader["CashCount"],
                            Payment_Amount_YTD = (decimal)reader["ytd_Spend"],
                            Last_Payment_Type = ((string)reader["LastPaymentType"]).Trim(),
                            Last_Payment_Date = (DateTime)reader["LastPaymentDate"],
                            Last_Payment_Amount = (decimal)reader["LastPaymentAmount"],
                        };

                        // Whatever is not EFT, credit card or cash counts as check: Annual_Spend
                        // 1000 with EFT 300, card 200 and cash 0 gives Check_Amount 500, and 10
                        // payments with 3 EFT, 2 card and 0 cash give Check_Count 5.
                        item.Check_Amount = item.Annual_Spend - (item.Eft_Amount + item.Ccard_Amount + item.Cash_Amount);
                        item.Check_Count = item.Payment_Count - (item.Eft_Count + item.Ccard_Count + item.Cash_Count);

                        // Each row goes to the caller as soon as it is read, so the reader and
                        // command stay open until enumeration ends or is disposed.
                        yield return item;

                    }

                    reader.Close();
                }
            }
        }
    }

    /// <summary>
    /// Stored enrollment status values; only New is referenced here, as the value GetVendors
    /// filters out when the enrollment table exists.
    /// </summary>
    public enum CompanyStatus : int
    {
        New = 1,
        UnderEvaluation = 2,
        Approved = 3,
        Declined = 4,
        Configured = 5,
    }
    public enum VendorStatus : int
    {
        Excluded = 1,
        EFT = 2,
        VCard = 3,
        Check = 4,
        Local = 5
    }
}
