/*
 * Collects payment totals split by vendor, batch source and payment type for one or more company
 * databases and writes them to a worksheet. An instance works as an accumulator. Each
 * AddVendorGranularInfo call appends the rows of one database to a private list, and
 * AddSheetToWorkbook later loads that whole list into a new sheet, so all additions must come
 * before the sheet is written. The class also serves as the row type: its public properties, in
 * declaration order, become the sheet's columns.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace Zalvario.Meep.Assessment
{
    /// <summary>
    /// Contains vendor payments granular information
    /// </summary>
    public class VendorGranularInfo
    {
        /// <summary>
        /// GP Company Database name
        /// </summary>
        public string DbName { get; set; }

        /// <summary>
        /// Company display name
        /// </summary>
        public string Company_Name { get; set; }

        /// <summary>
        /// Vendor Id
        /// </summary>
        public string Vendor_Id { get; set; }

        /// <summary>
        /// Vendor name
        /// </summary>
        public string Vendor_Name { get; set; }

        /// <summary>
        /// Process Type: Computer Check, Manual Payment or Other
        /// </summary>
        public string Process_Type { get; set; }

        /// <summary>
        /// Payment Method: Check, Cash, Credit Card, EFT or Other
        /// </summary>
        public string Payment_Method { get; set; }

        /// <summary>
        /// Total paid for the process and method
        /// </summary>
        public decimal Amount_Paid { get; set; }

        /// <summary>
        /// Count of payments processed on for process and method
        /// </summary>
        public int Payments_Count { get; set; }

        /// <summary>
        /// Average payment amount for the process and method. It's the result of dividing Amount by Payment Count.
        /// </summary>
        public decimal Average { get; set; }

        public VendorGranularInfo() { }

        /// <summary>
        /// Letters match where Amount_Paid and Average land when the public properties are loaded
        /// from column A: DbName A, Company_Name B, Vendor_Id C, Vendor_Name D, Process_Type E,
        /// Payment_Method F, Amount_Paid G, Payments_Count H, Average I. Adding or reordering
        /// properties moves them.
        /// </summary>
        private static string ColumnAmountPaid => "G";
        private static string ColumnAverage => "I";

        /// <summary>
        /// Rows gathered across AddVendorGranularInfo calls; as a private field it is not one of
        /// the columns LoadFromCollection writes.
        /// </summary>
        private List<VendorGranularInfo> _granularInfo = new List<VendorGranularInfo>();

        /// <summary>
        /// AddRange enumerates the lazy query to the end, so the command runs here while the
        /// connection is open; the result is always true.
        /// </summary>
        public bool AddVendorGranularInfo(SqlConnection sqlConnection, string dbName, DateTime dateFrom, DateTime dateTo)
        {
            _granularInfo.AddRange(GetVendorGranularData(sqlConnection, dbName, dateFrom, dateTo));
            return true;
        }

        public bool AddSheetToWorkbook(ExcelPackage excelPackage, SqlConnection sqlConnection)
        {
            // Add Vendor Granular Information
            var xlSheet = excelPackage.Workbook.Worksheets.Add("Vendor Granular Information");
            excelPackage.Workbook.Worksheets.MoveAfter(xlSheet.Index, 1);//Move it after the Main sheet
            //Sheet title
            xlSheet.Cells["A1"].Value = "Vendor Granular Information";
            // A merged region keeps its value and style in its top-left cell, which is why C1 is
            // set after the merge.
            xlSheet.Cells["C1:F1"].Merge = true;
            xlSheet.Cells["C1"].Value = "COMPANY CONFIDENTIAL";
            xlSheet.Cells["C1"].Style.Font.Bold = true;
            xlSheet.Cells["C1"].Style.Font.Size = 24;
            //Database table as excel.
            xlSheet.Cells[3, 1].LoadFromCollection<VendorGranularInfo>(_granularInfo, true);
            //Bold header row
            xlSheet.Row(3).Style.Font.Bold = true;
            //Amount paid format and width
            var col = AssessmentBuilder.ColNumber(VendorGranularInfo.ColumnAmountPaid);
            // The format covers the whole column, including the header cell in row 3 as well as
            // the data rows below it.
            xlSheet.Column(col).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(col).Width = 15;
            //Average format and width
            col = AssessmentBuilder.ColNumber(VendorGranularInfo.ColumnAverage);
            xlSheet.Column(col).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(col).Width = 15;
            //All columns
            xlSheet.Cells[xlSheet.Dimension.Address].AutoFitColumns();

            return true;
        }

        /// <summary>
        /// Unlike GetVendors, no batch source or payment type filter is applied, so every source
        /// and type appears in its own row. CompanyInfo.GetCompany runs on first enumeration,
        /// before the main query, and its name is stamped on each row.
        /// </summary>
        public static IEnumerable<VendorGranularInfo> GetVendorGranularData(SqlConnection sqlConnection, string dbName, DateTime dateFrom, DateTime dateTo)
        {
            using (SqlCommand command = sqlConnection.CreateCommand())
            {
                var cmpInf = CompanyInfo.GetCompany(sqlConnection, dbName);
                string companyName = cmpInf.CompanyName;
                string dbRef = string.IsNullOrEmpty(dbName) ? string.Empty : "[" + dbName.Replace("]", "]]") + "]";

                // Groups unvoided DOCTYPE 6 payments dated from @DateFrom to @DateTo inclusive by
                // vendor, batch source and payment type. Source suffixes Cchecks, Payment and
                // Trxent are tested in that order, and anything else becomes Other: plus the raw
                // value. The currency test sits in the outer query, where CURNCYID can only come
                // from the vendor row because spend exposes no such column.
                string sql = "declare @FuncCurr char(15)" + Environment.NewLine +
                            "set @FuncCurr = isnull((select top 1 FUNLCURR from " + dbRef + ".dbo.MC40000), '')" + Environment.NewLine +
                            @"select VendorId = vnd.VENDORID, " + Environment.NewLine +
                            @"    VendorName = vnd.VENDNAME, " + Environment.NewLine +
                            @"	ProcessType = case " + Environment.NewLine +
                            @"	              when spend.BCHSOURC like '%Cchecks' then 'Computer Check'" + Environment.NewLine +
                            @"	              when spend.BCHSOURC like '%Payment' then 'Manual Payment'" + Environment.NewLine +
                            @"	              when spend.BCHSOURC like '%Trxent' then 'PM Transaction'" + Environment.NewLine +
                            @"				  else 'Other: '+spend.BCHSOURC end," + Environment.NewLine +
                            @"	PaymentMethod = case spend.PYENTTYP" + Environment.NewLine +
                            @"	                when 0 then 'Check'" + Environment.NewLine +
                            @"                  when 1 then 'Cash'" + Environment.NewLine +
                            @"				    when 2 then 'Credit Card'" + Environment.NewLine +
                            @"				    when 3 then 'EFT'" + Environment.NewLine +
                            @"				    else 'Other: '+CONVERT(varchar, spend.PYENTTYP) end," + Environment.NewLine +
                            @"	spend.AmountPaid," + Environment.NewLine +
                            @"	spend.PaymentsCount" + Environment.NewLine +
                            @"from (select pmt.VENDORID, pmt.BCHSOURC, pmt.PYENTTYP, AmountPaid = sum(pmt.DOCAMNT), PaymentsCount = count(*)" + Environment.NewLine +
                            @"from " + dbRef + @".dbo.PM30200 pmt" + Environment.NewLine +
                            @"where VOIDED = 0 and pmt.DOCTYPE = 6" + Environment.NewLine +
                            @"  and DOCDATE between @DateFrom and @DateTo " + Environment.NewLine +
                            @"group by pmt.VENDORID, pmt.BCHSOURC, pmt.PYENTTYP" + Environment.NewLine +
                            @") spend" + Environment.NewLine +
                            @"join " + dbRef + @".dbo.PM00200 vnd on vnd.VENDORID = spend.VENDORID" + Environment.NewLine +
                            @"where vnd.VENDSTTS = 1" + Environment.NewLine +
                            @"and vnd.VENDORID not in (select VENDORID from " + dbRef + @".dbo.SY03100)" + Environment.NewLine +
                            @" and (CURNCYID = '' or CURNCYID = @FuncCurr)" + Environment.NewLine;

                command.CommandText = sql;

                command.Parameters.AddWithValue("@DateFrom", dateFrom);
                command.Parameters.AddWithValue("@DateTo", dateTo);

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // PaymentsCount is the count(*) of a non-empty group, so it is at least 1
                        // here; the zero guard would leave Average at 0. AmountPaid 900 over 3
                        // payments gives Average 300.
                        var cnt = (int)reader["PaymentsCount"];
                        VendorGranularInfo item = new VendorGranularInfo()
                        {
                            DbName = dbName,
                            Company_Name = companyName,
                            Vendor_Id = ((string)reader["VendorId"]).Trim(),
                            Vendor_Name = ((string)reader["VendorName"]).Trim(),
                            Process_Type = ((string)reader["ProcessType"]).Trim(),
                            Payment_Method = ((string)reader["PaymentMethod"]).Trim(),
                            Amount_Paid = (decimal)reader["AmountPaid"],
                            Payments_Count = (int)reader["PaymentsCount"],
                            Average = cnt == 0 ? 0 : (decimal)reader["AmountPaid"] / cnt,
                        };

                        // Rows stream lazily; AddVendorGranularInfo consumes them all at once.
                        yield return item;

                    }

                    reader.Close();
                }
            }
        }
    }
}
