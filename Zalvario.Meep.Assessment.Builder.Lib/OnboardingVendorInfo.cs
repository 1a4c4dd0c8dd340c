/*
 * Fetches, for one company database and date range, a summary of non-voided payments for each
 * vendor and remit-to address, along with vendor name, address, phone, email, tax id and last
 * payment date. A single SQL statement does the work through chained CTEs, and the method only
 * maps columns onto properties. Results are yielded lazily: the query runs when enumeration
 * starts, and the command and reader stay open until it ends or is abandoned, so the connection
 * must stay open that long. IdKey gives a text key that combines identity and address fields.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Zalvario.Meep.Assessment
{
    public class OnboardingVendorInfo
    {
        public string Vendor_ID { get; set; }
        public string Address_ID { get; set; }
        public string Vendor_Name { get; set; }
        public string Vendor_Check_Name { get; set; }
        public string Address_1 { get; set; }
        public string Address_2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }
        public int Payment_Count { get; set; }
        public string Email { get; set; }
        public string EIN { get; set; }
        public string Contact_Name { get; set; }
        public decimal Payments_Amount { get; set; }
        public string Last_Payment_Date { get; set; }
        public string Do_Not_Contact { get; set; }

        /// <summary>
        /// Fields are joined with newlines so adjacent values cannot run together. For example,
        /// V100, Acme, 1 Main St, Reno, NV, 89501 gives "V100\nAcme\n1 Main St\nReno\nNV\n89501".
        /// Address_ID, Address_2 and Phone are not part of the key.
        /// </summary>
        internal string IdKey
        {
            get { return $"{Vendor_ID}\n{Vendor_Name}\n{Address_1}\n{City}\n{State}\n{Zip}"; }
        }

        /// <summary>
        /// Bracket-quotes the name for use as an identifier, doubling any closing bracket: Co]A
        /// becomes [Co]]A]. Null or empty input is returned unchanged.
        /// </summary>
        private static string QuoteDbName(string dbName)
        {
            return string.IsNullOrEmpty(dbName) ? dbName : "[" + dbName.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// A payment counts only when DOCTYPE is 6, VOIDED is 0 and PYENTTYP is 0, 2 or 3. Its
        /// batch source must also match LIKE '%_Cchecks', or '%_Trxent' when
        /// includeTransactionPayments is true. In both patterns the _ is itself a one-character
        /// wildcard.
        /// </summary>
        public static IEnumerable<OnboardingVendorInfo> GetVendors(SqlConnection sqlConnection, string dbName, DateTime dateFrom, DateTime dateTo, bool includeTransactionPayments = false, bool includeManualPayments = false, bool includeCashPayments = false)
        {
            // Because the method is an iterator, these using blocks are disposed when the caller's
            // foreach completes or breaks out, not when the method is first called.
            using (var command = sqlConnection.CreateCommand())
            {
                // A database name cannot be a SQL parameter inside an object name, so the quoted
                // name is concatenated into each three-part table reference instead.
                var dbPrefix = QuoteDbName(dbName);
                // PmtAddressId picks one remit-to per payment: if the invoices it was applied to
                // share exactly one non-blank code, that code is used, otherwise the vendor's
                // default; two invoices both MAIN give MAIN, while MAIN and WEST give the default.
                // VendorAddressEmail takes the first non-null of that address's emails, the
                // default remit-to's emails, then any vendor email (highest text first), else
                // empty. SelectedPayments sums and counts per vendor and remit-to. The final
                // select trims text, blanks missing address fields and formats the date as
                // mm/dd/yyyy (style 101).
                command.CommandText = @"with PmtAddressId as" + Environment.NewLine +
                    @"(select Pmt.VCHRNMBR, RemitTo = case when isnull(count(distinct inv.VADCDTRO), 0) = 1 and nullif(max(inv.VADCDTRO), '') is not null " + Environment.NewLine +
                    @"then max(inv.VADCDTRO) else vnd.VADCDTRO end" + Environment.NewLine +
                    @"from " + dbPrefix + ".dbo.PM30200 Pmt" + Environment.NewLine +
                    @"join " + dbPrefix + ".dbo.PM00200 vnd on vnd.VENDORID = Pmt.VENDORID" + Environment.NewLine +
                    @"left join " + dbPrefix + ".dbo.PM30300 apply on apply.VCHRNMBR = Pmt.VCHRNMBR and apply.DOCTYPE = Pmt.DOCTYPE" + Environment.NewLine +
                    @"left join " + dbPrefix + ".dbo.PM30200 inv on inv.VCHRNMBR = apply.APTVCHNM and inv.DOCTYPE = apply.APTODCTY and inv.VADCDTRO != ''" + Environment.NewLine +
                    @"where Pmt.DOCTYPE = 6 and Pmt.VOIDED = 0" + Environment.NewLine +
                    @"group by Pmt.VCHRNMBR, vnd.VADCDTRO" + Environment.NewLine +
                    @")," + Environment.NewLine +
                    @"InetVendorEmails as" + Environment.NewLine +
                    @"( select inetd.Master_ID, inetd.ADRSCODE, email1 = Nullif (convert(varchar, inetd.EmailToAddress), ''), email2 = Nullif (inetd.INET1, '')" + Environment.NewLine +
                    @"from " + dbPrefix + ".dbo.SY01200 inetd where inetd.Master_Type = 'VEN'" + Environment.NewLine +
                    @")," + Environment.NewLine +
                    @"VendorAddressEmail as" + Environment.NewLine +
                    @"(select VendorId = vnd.VENDORID" + Environment.NewLine +
                    @"     , AddressId=adr.ADRSCODE" + Environment.NewLine +
                    @"	  , email = Coalesce(VndEml.email1, VndEml.email2, prmEml.email1, prmEml.email2, defEml.email1, defEml.email2, '')" + Environment.NewLine +
                    @"from " + dbPrefix + ".dbo.PM00200 Vnd" + Environment.NewLine +
                    @"join " + dbPrefix + ".dbo.PM00300 Adr on Vnd.VENDORID = adr.VENDORID" + Environment.NewLine +
                    @"left join InetVendorEmails VndEml on VndEml.Master_ID = Vnd.VENDORID and VndEml.ADRSCODE = Adr.ADRSCODE" + Environment.NewLine +
                    @"left join InetVendorEmails prmEml on prmEml.Master_ID = Vnd.VENDORID and prmEml.ADRSCODE = vnd.VADCDTRO" + Environment.NewLine +
                    @"outer apply (select top 1 inetd.Master_ID, inetd.email1, inetd.email2" + Environment.NewLine +
                    @"	  from InetVendorEmails inetd where inetd.Master_ID = vnd.VENDORID" + Environment.NewLine +
                    @"	                            and (inetd.email1 is not null or inetd.email2 is not null)" + Environment.NewLine +
                    @"	  order by isnull(inetd.email1, '') desc, isnull(inetd.email2, '') desc) defEml" + Environment.NewLine +
                    @")," + Environment.NewLine +
                    @"SelectedPayments as" + Environment.NewLine +
                    @"(select VendorId = pmt.VENDORID" + Environment.NewLine +
                    @"     , AddressId=PmtAddressId.RemitTo" + Environment.NewLine +
                    @"	  , spend=SUM(pmt.DOCAMNT)" + Environment.NewLine +
                    @"	  , [Count]=COUNT(*)" + Environment.NewLine +
                    @"	  , LastPaymentDate = MAX(pmt.DOCDATE)" + Environment.NewLine +
                    @"from " + dbPrefix + ".dbo.PM30200 pmt" + Environment.NewLine +
                    @"join PmtAddressId on pmtAddressId.VCHRNMBR = Pmt.VCHRNMBR" + Environment.NewLine +
                    @"where pmt.DOCDATE between @DateFrom and @DateTo" + Environment.NewLine +
                    @"  and pmt.VOIDED = 0 and pmt.DOCTYPE = 6" + Environment.NewLine +
                    @"  and (pmt.BCHSOURC LIKE '%_Cchecks' or (@IncludeTrxChecks = 1 and pmt.BCHSOURC LIKE '%_Trxent'))" + Environment.NewLine +
                    @"  and pmt.PYENTTYP in (0, 2, 3)" + Environment.NewLine +
                    @"  and (@IncludeCCVendors = 1 or pmt.VENDORID not in (select VENDORID from " + dbPrefix + ".dbo.SY03100))" + Environment.NewLine +
                    @"  and (CURNCYID = '' or null is null or CURNCYID = null)" + Environment.NewLine +
                    @"group by pmt.VENDORID, PmtAddressId.RemitTo" + Environment.NewLine +
                    @")" + Environment.NewLine +
                    @"select [Vendor ID] = rtrim(sp.VendorId)" + Environment.NewLine +
                    @"	 , [Address ID] = rtrim(sp.AddressId)" + Environment.NewLine +
                    @"   , [Vendor Name] = rtrim(vnd.VENDNAME)" + Environment.NewLine +
                    @"	 , [Vendor Check Name] = rtrim(vnd.VNDCHKNM)" + Environment.NewLine +
                    @"	 , [Address 1] = rtrim(isnull(adr.ADDRESS1, ''))" + Environment.NewLine +
                    @"	 , [Address 2] = rtrim(isnull(adr.ADDRESS2, ''))" + Environment.NewLine +
                    @"	 , [City] = rtrim(isnull(adr.CITY, ''))" + Environment.NewLine +
                    @"	 , [State] = rtrim(isnull(adr.STATE, ''))" + Environment.NewLine +
                    @"	 , [Zip] = rtrim(isnull(adr.ZIPCODE, ''))" + Environment.NewLine +
                    @"	 , [Phone] = rtrim(isnull(adr.PHNUMBR1, ''))" + Environment.NewLine +
                    @"	 , [Payment Count] = sp.Count" + Environment.NewLine +
                    @"	 , [Email] = rtrim(isnull(vae.email, ''))" + Environment.NewLine +
                    @"	 , [EIN] = rtrim(vnd.TXIDNMBR)" + Environment.NewLine +
                    @"	 , [Contact Name] = rtrim(isnull(adr.VNDCNTCT, ''))" + Environment.NewLine +
                    @"	 , [Payments Amount] = sp.spend" + Environment.NewLine +
                    @"	 , [Last Payment Date] = convert(varchar, sp.LastPaymentDate, 101)" + Environment.NewLine +
                    @"from SelectedPayments sp" + Environment.NewLine +
                    @"join " + dbPrefix + ".dbo.PM00200 vnd on vnd.VendorId = sp.VENDORID" + Environment.NewLine +
                    @"left join " + dbPrefix + ".dbo.PM00300 adr on adr.VENDORID = vnd.VENDORID and adr.ADRSCODE = sp.AddressId" + Environment.NewLine +
                    @"left join VendorAddressEmail vae on vae.VendorId = sp.VendorId and vae.AddressId = sp.AddressId" + Environment.NewLine +
                    @"order by sp.VENDORID, sp.AddressId" + Environment.NewLine;
                command.Parameters.AddWithValue("@DbName", dbName);
                command.Parameters.AddWithValue("@IncludeTrxChecks", includeTransactionPayments ? 1 : 0);
                // Fixed at 0, so payments to vendors whose ID appears in SY03100 are left out of
                // the totals.
                command.Parameters.AddWithValue("@IncludeCCVendors", 0);
                // BETWEEN includes both bounds, so payments dated exactly dateFrom or dateTo are
                // counted.
                command.Parameters.AddWithValue("@DateFrom", dateFrom);
                command.Parameters.AddWithValue("@DateTo", dateTo);

                using (var reader = command.ExecuteReader())
                {
                    // Each row becomes one object only when the caller asks for it, and rows
                    // arrive ordered by vendor ID, then address ID.
                    while (reader.Read())
                    {
                        var vendorInfo = new OnboardingVendorInfo();
                        vendorInfo.Vendor_ID = ((string)reader["Vendor ID"]).Trim();
                        vendorInfo.Address_ID = ((string)reader["Address ID"]).Trim();
                        vendorInfo.Vendor_Name = ((string)reader["Vendor Name"]).Trim();
                        vendorInfo.Vendor_Check_Name = ((string)reader["Vendor Check Name"]).Trim();
                        vendorInfo.Address_1 = ((string)reader["Address 1"]).Trim();
                        vendorInfo.Address_2 = ((string)reader["Address 2"]).Trim();
                        vendorInfo.City = ((string)reader["City"]).Trim();
                        vendorInfo.State = ((string)reader["State"]).Trim();
                        vendorInfo.Zip = ((string)reader["Zip"]).Trim();
                        vendorInfo.Phone = ((string)reader["Phone"]).Trim();
                        // COUNT(*) returns int, which matches this cast. The amount below is
                        // unboxed as decimal, so the summed DOCAMNT must come back as a
                        // decimal-mapped SQL type.
                        vendorInfo.Payment_Count = (int)reader["Payment Count"];
                        vendorInfo.Email = ((string)reader["Email"]).Trim();
                        vendorInfo.EIN = ((string)reader["EIN"]).Trim();
                        vendorInfo.Contact_Name = ((string)reader["Contact Name"]).Trim();
                        vendorInfo.Payments_Amount = (decimal)reader["Payments Amount"];
                        vendorInfo.Last_Payment_Date = (string)reader["Last Payment Date"];

                        yield return vendorInfo;
                    }
                    // Reached only when every row has been read. If the caller leaves its loop
                    // early, the using block closes the reader instead.
                    reader.Close();
                }
            }

        }


    }
}
