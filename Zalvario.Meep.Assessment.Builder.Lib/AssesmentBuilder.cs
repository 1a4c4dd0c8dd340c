/*
 * Builds an Excel workbook of vendor payment data read from SQL Server databases, in one of two
 * modes. In assessment mode, InitializeAssesmentSheet resets the workbook and adds the Summary and
 * Consolidated sheets. Each AddCompanyToAssesment call then adds one company sheet with a totals
 * row, a Summary line linked to those totals, entries in the consolidated and unique-vendor lists
 * and, optionally, granular vendor data. SaveAssesmentSheet adds the Summary totals, finalizes the
 * consolidated sheet and writes the file. Onboarding mode follows the same initialize, add-company
 * and save order with colour-flagged vendor sheets. The connection, date range and payment flags
 * are held on the instance between these calls.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zalvario.Meep.Assessment
{
    public class AssessmentBuilder
    {
        /// <summary>
        /// Set only by InitializeAssesmentSheet; the onboarding path reads these flags without
        /// setting them, so they stay false unless an assessment was initialized earlier on this
        /// instance.
        /// </summary>
        bool _includeTransactionPayments = false;
        bool _includeCashPayments = false;
        bool _includeManualPayments = false;
        bool _includeGranularSheet = false;

        /// <summary>
        /// Supplied by the caller at initialization; each add-company call opens it and closes it
        /// again in its finally block.
        /// </summary>
        SqlConnection _sqlConx;

        private DateTime _dateFrom;
        private DateTime _dateTo;

        public ExcelPackage ExcelPackage { get; private set; }

        /// <summary>
        /// Column letters on each company sheet where the totals row sums spend and payment counts;
        /// AddSummaryLine links Summary cells to these same letters, so they must match the column
        /// order that LoadFromCollection produces from the vendor list starting at column A.
        /// </summary>
        private static string ColYearlySpend { get { return "N"; } }
        private static string ColYearlyCount { get { return "O"; } }

        private static string ColEftSpend { get { return "P"; } }
        private static string ColEftCount { get { return "Q"; } }

        private static string ColCcSpend { get { return "R"; } }
        private static string ColCcCount { get { return "S"; } }

        private static string ColCashSpend { get { return "T"; } }
        private static string ColCashCount { get { return "U"; } }

        private static string ColCheckSpend { get { return "V"; } }
        private static string ColCheckCount { get { return "W"; } }

        private static string LastPaymentDate { get { return "Y"; } }
        private static string LastPaymentAmount { get { return "Z"; } }

        private static string ColYTDCount { get { return "AA"; } }

        /// <summary>
        /// Converts a spreadsheet column name to its 1-based number by reading it as base 26 with A
        /// = 1. For example, "AA" is 1 * 26 + 1 = 27 and "N" is 14. An empty string returns 0. Only
        /// letters give meaningful results.
        /// </summary>
        public static int ColNumber(string columnName)
        {
            string name = columnName.ToUpper();   
            int number = 0;
            int pow = 1;
            for (int i = name.Length - 1; i >= 0; i--)
            {
                number += (name[i] - 'A' + 1) * pow;
                pow *= 26;
            }
            return number;
        }

        public Consolidator Consolidator { get; set; }

        public VendorGranularInfo VendorGranularInfo { get; set; }

        /// <summary>
        /// Must be called before AddCompanyToAssesment, which uses the package, Consolidator and
        /// connection set up here. Any exception is turned into a false result and its message.
        /// </summary>
        public bool InitializeAssesmentSheet(SqlConnection conx, DateTime dateFrom, DateTime dateTo, string fileName, bool includeTransactionPayments, bool includeManualPayments, bool includeGranularSheet, bool includeCashPayments, out string errorMessage)
        {

            _dateFrom = dateFrom;
            _dateTo = dateTo;
            _includeTransactionPayments = includeTransactionPayments;
            _includeCashPayments = includeCashPayments;
            _includeManualPayments = includeManualPayments;
            _includeGranularSheet = includeGranularSheet;

            try
            {
                _sqlConx = conx;
                OpenTheWorkbook(fileName);
                // Opening an existing file keeps its sheets, so they are all removed before the
                // Summary and Consolidated sheets are added.
                DeleteAllSheets(this.ExcelPackage.Workbook);
                var xlSheet = this.ExcelPackage.Workbook.Worksheets.Add("Summary");
                AddSummaryHeaders(xlSheet);

                this.Consolidator = new Consolidator(this.ExcelPackage.Workbook.Worksheets.Add("Consolidated(Id, Name, Address)"));

                this.VendorGranularInfo = new VendorGranularInfo(); 
                // The unique-vendor list is static and outlives this instance, so it is emptied
                // here so that vendors from a previous run are not carried over.
                UniqueVendorInfo.Vendors.Clear();
                errorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Sets only the connection, dates and a cleared workbook; no Summary or Consolidated sheet
        /// is created in this mode.
        /// </summary>
        public bool InitializeOnboardingSheet(SqlConnection conx, DateTime dateFrom, DateTime dateTo, string fileName, out string errorMessage)
        {

            _dateFrom = dateFrom;
            _dateTo = dateTo;
     

            try
            {
                _sqlConx = conx;
                OpenTheWorkbook(fileName);
                DeleteAllSheets(this.ExcelPackage.Workbook);

                errorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }

        }
        
        public bool AddUniqueVendorSheet()
        {
            return UniqueVendorInfo.AddUniqueVendorSheet(ExcelPackage); 
        }

        /// <summary>
        /// Adds one worksheet named after the database, so a name already present in the workbook
        /// makes the call fail and return false. The connection is opened here for the queries and
        /// is always closed in the finally block, whether the fill succeeds or throws.
        /// </summary>
        public bool AddCompanyToAssesment(string dbName, out string errorMessage)
        {
            try
            {

                var xlSheet = this.ExcelPackage.Workbook.Worksheets.Add(dbName);
                _sqlConx.Open();

                var totalRow = FillQualificationCompanyPage_Assesment(xlSheet, dbName, _includeTransactionPayments, _includeManualPayments, _includeCashPayments);
                // Must run after the company sheet is filled: it needs the totals row returned by
                // the fill, and it places its line by counting worksheets, including the one just
                // added.
                AddSummaryLine(dbName, totalRow);
                xlSheet.Cells[xlSheet.Dimension.Address].AutoFitColumns();
                errorMessage = "";

                 // The granular data is gathered while the connection is still open, before the
                 // finally block closes it.
                 if (_includeGranularSheet)
                {
                   VendorGranularInfo.AddVendorGranularInfo(_sqlConx, dbName, _dateFrom, _dateTo ); 
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            finally { if (_sqlConx?.State != ConnectionState.Closed) _sqlConx?.Close(); }
        }

        /// <summary>
        /// Same open, fill and close pattern as the assessment path. The fill's return value is
        /// ignored, and no Summary line or consolidated entry is added.
        /// </summary>
        public bool AddCompanyToOnboarding(string dbName, out string errorMessage)
        {
            try
            {

                var xlSheet = this.ExcelPackage.Workbook.Worksheets.Add(dbName);
                _sqlConx.Open();

                FillQualificationCompanyPage_Onboarding(xlSheet, dbName, _includeTransactionPayments, _includeManualPayments, _includeCashPayments);
                // Evaluates the sheet's formulas before the columns are auto-fitted.
                xlSheet.Calculate();
                xlSheet.Cells[xlSheet.Dimension.Address].AutoFitColumns();
                errorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            finally { if (_sqlConx?.State != ConnectionState.Closed) _sqlConx?.Close(); }
        }


        /// <summary>
        /// Row 1 holds the date range, a title and the payment-type flags. Row 2 holds headers for
        /// columns A to L, which line up with the twelve cells written by AddSummaryLine.
        /// </summary>
        private void AddSummaryHeaders(ExcelWorksheet xlSheet)
        {
            xlSheet.Cells[1, 2].Value = string.Format("Spending summary from: {0:d} to {1:d}", _dateFrom, _dateTo);


            xlSheet.Cells["C1:F1"].Merge = true;
            xlSheet.Cells["C1"].Value = "COMPANY CONFIDENTIAL";
            xlSheet.Cells["C1"].Style.Font.Bold = true;
            xlSheet.Cells["C1"].Style.Font.Size = 24;

            xlSheet.Cells["K1"].Value = "Transaction Payments: " + (_includeTransactionPayments ? "Included" : "Excluded");
            xlSheet.Cells["L1"].Value = "Manual Payments: " + (_includeManualPayments ? "Included" : "Excluded");
            xlSheet.Cells["M1"].Value = "Cash Payments: " + (_includeCashPayments ? "Included" : "Excluded");

            xlSheet.Cells["K1"].Style.Font.Bold = true;
            xlSheet.Cells["L1"].Style.Font.Bold = true;
            xlSheet.Cells["M1"].Style.Font.Bold = true;


            xlSheet.Cells[2, 1].Value = "Database";
            xlSheet.Cells[2, 2].Value = "Company Name";

            xlSheet.Cells[2, 3].Value = "Annual Spend";
            xlSheet.Cells[2, 4].Value = "No of Payments";

            xlSheet.Cells[2, 5].Value = "EFT Amount";
            xlSheet.Cells[2, 6].Value = "EFT Count";
            xlSheet.Cells[2, 7].Value = "CC Amount";
            xlSheet.Cells[2, 8].Value = "CC Count";
            xlSheet.Cells[2, 9].Value = "Cash Amount";
            xlSheet.Cells[2, 10].Value = "Cash Count";
            xlSheet.Cells[2, 11].Value = "Check Amount";
            xlSheet.Cells[2, 12].Value = "Check Count";

            xlSheet.Row(2).Style.Font.Bold = true;

        }

        /// <summary>
        /// Writes one Summary row of formulas that point at the company sheet's totals row. The row
        /// number comes from the worksheet count. For example, with Summary, Consolidated and the
        /// first company sheet the count is 3, so the line goes on row 4; the second company goes
        /// on row 5. Any other worksheet added before this call moves the row down.
        /// </summary>
        private void AddSummaryLine(string dbName, int totalRow)
        {
            var xlSheet = this.ExcelPackage.Workbook.Worksheets["Summary"];
            var row = this.ExcelPackage.Workbook.Worksheets.Count + 1;


            xlSheet.Cells[row, 1].Value = dbName;
            // Excel sheet references need the name in single quotes, with any embedded quote
            // doubled. For example, O'Brien becomes 'O''Brien'. The raw name was already written
            // to column A above.
            dbName = "'" + dbName.Replace("'", "''") + "'";
            // Cell B1 of each company sheet holds the company name set by
            // FillQualificationCompanyPage_Assesment.
            xlSheet.Cells[row, 2].Formula = "=" + dbName + "!B1";

            xlSheet.Cells[row, 3].Formula = string.Format("={0}!{1}{2}", dbName, ColYearlySpend, totalRow);
            xlSheet.Cells[row, 4].Formula = string.Format("={0}!{1}{2}", dbName, ColYearlyCount, totalRow);

            xlSheet.Cells[row, 5].Formula = string.Format("={0}!{1}{2}", dbName, ColEftSpend, totalRow);
            xlSheet.Cells[row, 6].Formula = string.Format("={0}!{1}{2}", dbName, ColEftCount, totalRow);

            xlSheet.Cells[row, 7].Formula = string.Format("={0}!{1}{2}", dbName, ColCcSpend, totalRow);
            xlSheet.Cells[row, 8].Formula = string.Format("={0}!{1}{2}", dbName, ColCcCount, totalRow);

            xlSheet.Cells[row, 9].Formula = string.Format("={0}!{1}{2}", dbName, ColCashSpend, totalRow);
            xlSheet.Cells[row, 10].Formula = string.Format("={0}!{1}{2}", dbName, ColCashCount, totalRow);

            xlSheet.Cells[row, 11].Formula = string.Format("={0}!{1}{2}", dbName, ColCheckSpend, totalRow);
            xlSheet.Cells[row, 12].Formula = string.Format("={0}!{1}{2}", dbName, ColCheckCount, totalRow);
        }

        /// <summary>
        /// Places the totals one row below the last company line by using the same worksheet count
        /// as AddSummaryLine. For example, with three companies the count is 5, so the company
        /// lines fill rows 4 to 6 and the totals go on row 7, summing rows 3 to 6. It must run only
        /// after every company has been added.
        /// </summary>
        private void AddSummaryTotalLine()
        {
            var xlSheet = this.ExcelPackage.Workbook.Worksheets["Summary"];
            var row = this.ExcelPackage.Workbook.Worksheets.Count + 2;

            xlSheet.Cells[row, 1].Value = "Total";

            xlSheet.Cells[row, 3].Formula = string.Format("=Sum(C3:C{0})", row - 1);
            xlSheet.Column(3).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(3).Width = 15;

            xlSheet.Cells[row, 4].Formula = string.Format("=Sum(D3:D{0})", row - 1);
            xlSheet.Column(4).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[row, 5].Formula = string.Format("=Sum(E3:E{0})", row - 1);
            xlSheet.Column(5).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(5).Width = 15;

            xlSheet.Cells[row, 6].Formula = string.Format("=Sum(F3:F{0})", row - 1);
            xlSheet.Column(6).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[row, 7].Formula = string.Format("=Sum(G3:G{0})", row - 1);
            xlSheet.Column(7).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(7).Width = 15;

            xlSheet.Cells[row, 8].Formula = string.Format("=Sum(H3:H{0})", row - 1);
            xlSheet.Column(8).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[row, 9].Formula = string.Format("=Sum(I3:I{0})", row - 1);
            xlSheet.Column(9).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(9).Width = 15;

            xlSheet.Cells[row, 10].Formula = string.Format("=Sum(J3:J{0})", row - 1);
            xlSheet.Column(10).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[row, 11].Formula = string.Format("=Sum(K3:K{0})", row - 1);
            xlSheet.Column(11).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(11).Width = 15;

            xlSheet.Cells[row, 12].Formula = string.Format("=Sum(L3:L{0})", row - 1);
            xlSheet.Column(12).Style.Numberformat.Format = "#,##0";

            xlSheet.Row(row).Style.Font.Bold = true;


            // Auto-fit recomputes all column widths and replaces the widths of 15 set above, so
            // only column C is set back to 15 afterwards.
            xlSheet.Cells[xlSheet.Dimension.Address].AutoFitColumns();

            xlSheet.Column(3).Width = 15;

        }
      
        /// <summary>
        /// Adds the Summary totals and completes the consolidated sheet before saving, so no
        /// company can be added after this without those totals going out of date.
        /// </summary>
        public bool SaveAssesmentSheet(out string errorMessage)
        {
            try
            {
                AddSummaryTotalLine();
                 this.Consolidator.FinalizeWorksheet();
                this.ExcelPackage.Save();
                errorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }

        }


        public bool SaveOnBoardingSheet(out string errorMessage)
        {
            try
            {
                this.ExcelPackage.Save();
                errorMessage = "";
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }

        }


        #region Generate Summary sheet
        /// <summary>
        /// The extension is forced to .xlsx whatever the caller passed. The package is bound to
        /// that path, and Save writes back to it.
        /// </summary>
        private void OpenTheWorkbook(string fileName)
        {
            var newFile = new FileInfo(Path.ChangeExtension(fileName, "xlsx"));
            this.ExcelPackage = new ExcelPackage(newFile);
        }

        private void DeleteAllSheets(ExcelWorkbook xlBook)
        {
            // Counts down from the last sheet so that deleting one sheet does not shift the
            // positions of the sheets still to be deleted.
            for (int i = xlBook.Worksheets.Count; i > 0; i--)
            {
                xlBook.Worksheets.Delete(i);
            }
        }
        #endregion

        #region vendor granular Information sheet
        /// <summary>
        /// Unlike the other public methods, this one throws on failure instead of returning false,
        /// adding a prefix to the original message.
        /// </summary>
        public bool BuildVendorGranularInfoSheet()
        {
            try
            {
                return VendorGranularInfo.AddSheetToWorkbook(this.ExcelPackage, _sqlConx);
            }
            catch (Exception e)
            {
                throw new System.Exception("Could not create vendor granular Information Sheet. Message: " + e.Message);
            }

        }


        #endregion 

        /// <summary>
        /// Writes the company name and banner into row 1, then loads the vendor rows with a header
        /// on row 3, so the data starts on row 4. The same vendor list also feeds the consolidated
        /// sheet and the static unique-vendor list. Returns the totals row that AddSummaryLine
        /// links to.
        /// </summary>
        private int FillQualificationCompanyPage_Assesment(ExcelWorksheet xlSheet, string dbName, bool includeTransactionPayments, bool includeManualPayments, bool includeCashPayments)
        {
            var company = CompanyInfo.GetCompany(_sqlConx, dbName);

            xlSheet.Cells["A1"].Value = "Company Name";
            xlSheet.Cells["B1"].Value = company.CompanyName;

            xlSheet.Cells["C1:F1"].Merge = true;
            xlSheet.Cells["C1"].Value = "COMPANY CONFIDENTIAL - Assesment";
            xlSheet.Cells["C1"].Style.Font.Bold = true;
            xlSheet.Cells["C1"].Style.Font.Size = 24;

            xlSheet.Cells["G1"].Value = "Transaction Payments: " + (includeTransactionPayments ? "Included" : "Excluded");
            xlSheet.Cells["H1"].Value = "Manual Payments: " + (includeManualPayments ? "Included" : "Excluded");
            xlSheet.Cells["I1"].Value = "Cash Payments: " + (includeCashPayments ? "Included" : "Excluded");

            xlSheet.Cells["G1"].Style.Font.Bold = true;
            xlSheet.Cells["H1"].Style.Font.Bold = true;
            xlSheet.Cells["I1"].Style.Font.Bold = true;


            var vendorList = AssesmentVendorInfo.GetVendors(_sqlConx, dbName, _dateFrom, _dateTo, includeTransactionPayments, includeManualPayments, includeCashPayments).ToList();

            var xlRange = xlSheet.Cells[3, 1].LoadFromCollection(vendorList, PrintHeaders: true);
            xlSheet.Row(3).Style.Font.Bold = true;

            var firstDataRow = 4;
            // The loaded range includes the header row, so one row is subtracted for that and one
            // more to make the last row inclusive. For example, 5 vendors give a 6-row range (rows
            // 3 to 8), and 4 + 6 - 2 = 8.
            var lastDataRow = firstDataRow + xlRange.Rows - 1- 1;

            // The consolidated sheet is given the starting data row along with the vendors, so the
            // row layout here and in the consolidator must stay in step.
            this.Consolidator.AddVendors(dbName, firstDataRow, vendorList);
            UniqueVendorInfo.AddVendorToUniqueList(vendorList);
             return InsertTotalRowAssesmentSheet(xlSheet, firstDataRow, lastDataRow);
 

        }

        /// <summary>
        /// Follows the same layout as the assessment sheet (banner on row 1, headers on row 3, data
        /// from row 4), but adds no totals row. It highlights missing values instead and always
        /// returns 0.
        /// </summary>
        private int FillQualificationCompanyPage_Onboarding(ExcelWorksheet xlSheet, string dbName, bool includeTransactionPayments, bool includeManualPayments, bool includeCashPayments)
        {
            var company = CompanyInfo.GetCompany(_sqlConx, dbName);

            xlSheet.Cells["A1"].Value = "Company Name";
            xlSheet.Cells["B1"].Value = company.CompanyName;

            xlSheet.Cells["C1:F1"].Merge = true;
            xlSheet.Cells["C1"].Value = "COMPANY CONFIDENTIAL - Onboarding";
            xlSheet.Cells["C1"].Style.Font.Bold = true;
            xlSheet.Cells["C1"].Style.Font.Size = 24;


            var vendorList = OnboardingVendorInfo.GetVendors(_sqlConx, dbName, _dateFrom, _dateTo, includeTransactionPayments, includeManualPayments, includeCashPayments).ToList();


            var xlRange = xlSheet.Cells[3, 1].LoadFromCollection(vendorList, PrintHeaders: true);
            xlSheet.Row(3).Style.Font.Bold = true;

            var firstDataRow = 4;
            var lastDataRow = firstDataRow + xlRange.Rows - 1 - 1;

            ManageColorFormattingForVendorSheet(ref xlSheet, firstDataRow, lastDataRow);

            FromatRowsOnBoardingSheet(xlSheet);

            return 0;

        }
        
        public static void ManageColorFormattingForVendorSheet(ref ExcelWorksheet xlSheet, int firstDataRow, int lastDataRow)
        {
            for (int rowIndex = firstDataRow; rowIndex <= lastDataRow; rowIndex++)
            {
                int redColorCount = 0; 

                if (string.IsNullOrEmpty(xlSheet.Cells["E" + rowIndex.ToString()].Value?.ToString()))
                {
                    xlSheet.Cells["E" + rowIndex.ToString()].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    xlSheet.Cells["E" + rowIndex.ToString()].Style.Fill.BackgroundColor.SetColor(Color.Red);
                    redColorCount++;
                }

                if (string.IsNullOrEmpty(xlSheet.Cells["G" + rowIndex.ToString()].Value?.ToString()))
                {
                    xlSheet.Cells["G" + rowIndex.ToString()].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    xlSheet.Cells["G" + rowIndex.ToString()].Style.Fill.BackgroundColor.SetColor(Color.Red);
                    redColorCount++;
                }

                if (string.IsNullOrEmpty(xlSheet.Cells["H" + rowIndex.ToString()].Value?.ToString()))
                {
                    xlSheet.Cells["H" + rowIndex.ToString()].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    xlSheet.Cells["H" + rowIndex.ToString()].Style.Fill.BackgroundColor.SetColor(Color.Red);
                    redColorCount++;
                }

                if (string.IsNullOrEmpty(xlSheet.Cells["I" + rowIndex.ToString()].Value?.ToString()))
                {
                    xlSheet.Cells["I" + rowIndex.ToString()].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    xlSheet.Cells["I" + rowIndex.ToString()].Style.Fill.BackgroundColor.SetColor(Color.Red);
                    redColorCount++; 
                }

                if (string.IsNullOrEmpty(xlSheet.Cells["J" + rowIndex.ToString()].Value?.ToString()))
                {
                    xlSheet.Cells["J" + rowIndex.ToString()].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    xlSheet.Cells["J" + rowIndex.ToString()].Style.Fill.BackgroundColor.SetColor( Color.FromArgb(0, 244, 176, 132));
                }

                if (string.IsNullOrEmpty(xlSheet.Cells["L" + rowIndex.ToString()].Value?.ToString()))
                {
                    xlSheet.Cells["L" + rowIndex.ToString()].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    xlSheet.Cells["L" + rowIndex.ToString()].Style.Fill.BackgroundColor.SetColor( Color.FromArgb(0, 244, 176, 132));
                }

                if (redColorCount >= 3)
                {
                    xlSheet.Cells[string.Format("A{0}:Q{1}", rowIndex, rowIndex)].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    xlSheet.Cells[string.Format("A{0}:Q{1}", rowIndex, rowIndex)].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }
            }
        }

        /// <summary>
        /// Column O is formatted as currency and column P as a date, using the short date pattern
        /// of the culture the process runs under.
        /// </summary>
        public static void FromatRowsOnBoardingSheet(ExcelWorksheet xlSheet)
        {
            var column = ColNumber("O");
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;

            column = ColNumber("P");
            xlSheet.Column(column).Style.Numberformat.Format = DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            xlSheet.Column(column).Width = 15;

            

        }


        /// <summary>
        /// Writes a totals row just below the last data row, with a SUM over firstDataRow to
        /// lastDataRow for each spend and count column and for the AA column. For example, data on
        /// rows 4 to 8 puts the totals on row 9, with N9 = SUM(N4:N8). The last-payment columns Y
        /// and Z are formatted but not summed. Returns the totals row for the Summary links.
        /// </summary>
        public static int InsertTotalRowAssesmentSheet(ExcelWorksheet xlSheet, int firstDataRow, int lastDataRow)
        {
            var totalRow = lastDataRow + 1;
            xlSheet.Cells[totalRow, 1].Value = "Totals";

            var column = ColNumber(ColYearlySpend);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColYearlySpend, firstDataRow, ColYearlySpend, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;

            column = ColNumber(ColYearlyCount);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColYearlyCount, firstDataRow, ColYearlyCount, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "#,##0";


            column = ColNumber(ColEftSpend);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColEftSpend, firstDataRow, ColEftSpend, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;

            column = ColNumber(ColEftCount);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColEftCount, firstDataRow, ColEftCount, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "#,##0";


            column = ColNumber(ColCcSpend);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColCcSpend, firstDataRow, ColCcSpend, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;

            column = ColNumber(ColCcCount);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColCcCount, firstDataRow, ColCcCount, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "#,##0";


            column = ColNumber(ColCashSpend);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColCashSpend, firstDataRow, ColCashSpend, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;

            column = ColNumber(ColCashCount);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColCashCount, firstDataRow, ColCashCount, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "#,##0";


            column = ColNumber(ColCheckSpend);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColCheckSpend, firstDataRow, ColCheckSpend, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;

            column = ColNumber(ColCheckCount);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColCheckCount, firstDataRow, ColCheckCount, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "#,##0";

            column = ColNumber(ColYTDCount);
            xlSheet.Cells[totalRow, column].Formula = string.Format("=SUM({0}{1}:{2}{3})", ColYTDCount, firstDataRow, ColYTDCount, lastDataRow);
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;


            column = ColNumber(LastPaymentAmount);
            xlSheet.Column(column).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(column).Width = 15;

            // The date format follows the culture the process runs under, so the same data can
            // show a different date layout on another machine.
            column = ColNumber(LastPaymentDate);
            xlSheet.Column(column).Style.Numberformat.Format = DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            xlSheet.Column(column).Width = 15;



            xlSheet.Row(totalRow).Style.Font.Bold = true;
            return totalRow;
        }
    }
}
