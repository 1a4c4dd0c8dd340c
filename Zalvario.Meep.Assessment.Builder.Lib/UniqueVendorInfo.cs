/*
 * Gathers vendor rows from assessment lists into a shared static list, then writes a
 * "Consolidated(Name, Address)" worksheet. The sheet groups the rows by check name and formatted
 * address and sums spend, payment counts and the per-method amounts and counts, with a bold total
 * row. AddVendorToUniqueList must run for each source list before AddUniqueVendorSheet, which
 * reads whatever the list holds at that moment. Nothing in this class clears the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OfficeOpenXml;

namespace Zalvario.Meep.Assessment
{
    public class UniqueVendorInfo
    {
        /// <summary>
        /// Static, so every caller in the process adds to and reads from this one accumulating
        /// list.
        /// </summary>
        public static List<UniqueVendorInfo> Vendors = new List<UniqueVendorInfo>();

        /// <summary>
        /// Row 3 holds the column headers and data starts on row 4. AddUniqueVendorSheet also
        /// passes this value to MoveAfter as a worksheet position.
        /// </summary>
        private const int DataHeaderRow = 3;

        public string Vendor_Check_Name { get; set; }
        public string Vendor_Address { get; set; }
        public decimal Vendor_Spend { get; set; }
        public int Payment_Count { get; set; }

        public decimal Eft_Amount { get; set; }
        public int Eft_Count { get; set; }
        public decimal Ccard_Amount { get; set; }
        public int Ccard_Count { get; set; }
        public decimal Cash_Amount { get; set; }
        public int Cash_Count { get; set; }
        public decimal Check_Amount { get; set; }
        public int Check_Count { get; set; }

        private AssesmentVendorInfo VendorInfo { get; set; }

        public static bool AddUniqueVendorSheet(ExcelPackage excelPackage)
        {
            ExcelWorksheet xlSheet = excelPackage.Workbook.Worksheets.Add("Consolidated(Name, Address)");
            excelPackage.Workbook.Worksheets.MoveAfter(xlSheet.Index, DataHeaderRow);

            xlSheet.Cells["A1"].Value = "Unique Vendor Information";
            xlSheet.Cells["B1"].Value = "Group by Name and Address";
            xlSheet.Cells["C1:H1"].Merge = true;
            xlSheet.Cells["C1"].Value = "COMPANY CONFIDENTIAL";
            xlSheet.Cells["C1"].Style.Font.Bold = true;
            xlSheet.Cells["C1"].Style.Font.Size = 24;

            // A deferred query that groups by exact, case-sensitive matches on both keys. It is
            // re-run each time it is enumerated: here once for the load and again for Count.
            var grouped =
                from entry in Vendors
                group entry by new { entry.Vendor_Address, entry.Vendor_Check_Name } into cl
                select new UniqueVendorInfo
                {
                    Vendor_Address = cl.First().Vendor_Address,
                    Vendor_Check_Name = cl.First().Vendor_Check_Name,
                    Vendor_Spend = cl.Sum(c => c.Vendor_Spend),
                    Payment_Count = cl.Sum(c => c.Payment_Count),
                    Eft_Amount = cl.Sum(c => c.Eft_Amount),
                    Eft_Count = cl.Sum(c => c.Eft_Count),
                    Ccard_Amount = cl.Sum(c => c.Ccard_Amount),
                    Ccard_Count = cl.Sum(c => c.Ccard_Count),
                    Cash_Amount = cl.Sum(c => c.Cash_Amount),
                    Cash_Count = cl.Sum(c => c.Cash_Count),
                    Check_Amount = cl.Sum(c => c.Check_Amount),
                    Check_Count = cl.Sum(c => c.Check_Count)
                };

            //Create and format the file
            xlSheet.Cells[DataHeaderRow, 1].LoadFromCollection<UniqueVendorInfo>(grouped, true);

            // The total row goes directly below the last grouped row, so it needs the number of
            // groups.
            AddTotalLines(xlSheet, grouped.Count());
            FormatFile(xlSheet);

            return true;
        }

        private static void FormatFile(ExcelWorksheet xlSheet)
        {
            xlSheet.Row(DataHeaderRow).Style.Font.Bold = true;
            xlSheet.Column(3).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(5).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(7).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(9).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(11).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Cells[xlSheet.Dimension.Address].AutoFitColumns();
        }

        /// <summary>
        /// Example: with 5 groups, data fills rows 4 to 8, the total goes on row 9, and column C
        /// gets =Sum(C4:C8). The same pattern repeats for columns C to L, with amounts formatted as
        /// currency and counts as whole numbers.
        /// </summary>
        private static void AddTotalLines(ExcelWorksheet xlSheet, int lengthOfData)
        {
            var firstRow = DataHeaderRow + 1;
            var lastRow = lengthOfData + DataHeaderRow + 1;

            //Add total row to bottom of the worksheet
            xlSheet.Cells[lastRow, 1].Value = "Total";
            xlSheet.Cells[lastRow, 3].Formula = String.Format("=Sum(C{0}:C{1})", firstRow, lastRow - 1);
            xlSheet.Column(3).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(3).Width = 15;

            xlSheet.Cells[lastRow, 4].Formula = String.Format("=Sum(D{0}:D{1})", firstRow, lastRow - 1);
            xlSheet.Column(4).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[lastRow, 5].Formula = String.Format("=Sum(E{0}:E{1})", firstRow, lastRow - 1);
            xlSheet.Column(5).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(5).Width = 15;

            xlSheet.Cells[lastRow, 6].Formula = String.Format("=Sum(F{0}:F{1})", firstRow, lastRow - 1);
            xlSheet.Column(6).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[lastRow, 7].Formula = String.Format("=Sum(G{0}:G{1})", firstRow, lastRow - 1);
            xlSheet.Column(7).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(7).Width = 15;

            xlSheet.Cells[lastRow, 8].Formula = String.Format("=Sum(H{0}:H{1})", firstRow, lastRow - 1);
            xlSheet.Column(8).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[lastRow, 9].Formula = String.Format("=Sum(I{0}:I{1})", firstRow, lastRow - 1);
            xlSheet.Column(9).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(9).Width = 15;

            xlSheet.Cells[lastRow, 10].Formula = String.Format("=Sum(J{0}:J{1})", firstRow, lastRow - 1);
            xlSheet.Column(10).Style.Numberformat.Format = "#,##0";

            xlSheet.Cells[lastRow, 11].Formula = String.Format("=Sum(K{0}:K{1})", firstRow, lastRow - 1);
            xlSheet.Column(11).Style.Numberformat.Format = "$#,##0.00";
            xlSheet.Column(11).Width = 15;

            xlSheet.Cells[lastRow, 12].Formula = String.Format("=Sum(L{0}:L{1})", firstRow, lastRow - 1);
            xlSheet.Column(12).Style.Numberformat.Format = "#,##0";

            xlSheet.Row(lastRow).Style.Font.Bold = true;
        }

        public static bool AddVendorToUniqueList(List<AssesmentVendorInfo> vendorInfo)
        {
            // Address parts are joined with ", " even when blank, as in 1 Main, , Reno, NV, 89501.
            // Grouping later compares this whole string, so any difference in spacing or case
            // makes a separate group.
            Vendors.AddRange(
                    from e in vendorInfo
                    select new UniqueVendorInfo()
                    {
                        VendorInfo = e,
                        Vendor_Address = e.Vendor_Street_Address + ", " + e.Address_Line_2 + ", " + e.Vendor_City + ", " + e.Vendor_State + ", " + e.Vendor_Postal_Code,
                        Vendor_Spend = e.Annual_Spend,
                        Vendor_Check_Name = e.Vendor_Check_Name,
                        Payment_Count = e.Payment_Count,
                        Eft_Amount = e.Eft_Amount,
                        Eft_Count = e.Eft_Count,
                        Ccard_Amount = e.Ccard_Amount,
                        Ccard_Count = e.Ccard_Count,
                        Cash_Amount = e.Cash_Amount,
                        Cash_Count = e.Cash_Count,
                        Check_Amount = e.Check_Amount,
                        Check_Count = e.Check_Count
                    }
            );

            return true;
        }

    }
}
