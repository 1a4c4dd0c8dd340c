/*
 * Builds a consolidated worksheet in which each distinct vendor key gets one row of formulas that
 * point back into per-sheet data. The constructor writes the title row. AddVendors is then called
 * for each source sheet's list, and its first call writes the header on row 3, so data starts on
 * row 4. When a vendor repeats, only its summed columns gain another reference. FinalizeWorksheet
 * runs last: it adds totals, autofits the columns, then deletes columns X to Z.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using OfficeOpenXml;

namespace Zalvario.Meep.Assessment
{
    public class Consolidator
    {
        private ExcelWorksheet ConsSheet { get; set; }
        private Dictionary<string, int> Vendors { get; set; }

        private int FirstDataRow { get; set; }
        private int LastDataRow { get; set; }

        /// <summary>
        /// Columns N through W are summed across repeats of a vendor, while A through M keep only
        /// the first occurrence's reference.
        /// </summary>
        private const string AllSumConsColumns = "NOPQRSTUVW";
        private const string AllConsColumns = "ABCDEFGHIJKLMNOPQRSTUVW";
        private const string ExcludeConsColumns = "ZYX";

        public Consolidator(ExcelWorksheet consSheet)
        {
            this.ConsSheet = consSheet;
            Vendors = new Dictionary<string, int>();

            ConsSheet.Cells["A1"].Value = "Unique Vendor Information";
            ConsSheet.Cells["B1"].Value = "Group by Name, Address and Vendor Id";
            ConsSheet.Cells["C1:F1"].Merge = true;
            ConsSheet.Cells["C1"].Value = "COMPANY CONFIDENTIAL";
            ConsSheet.Cells["C1"].Style.Font.Bold = true;
            ConsSheet.Cells["C1"].Style.Font.Size = 24;

            LastDataRow = 0;
        }

        /// <summary>
        /// Converts a single-letter column name to a 1-based index: 'A' gives 1, 'X' gives 24, 'Z'
        /// gives 26.
        /// </summary>
        static int ColNumber(char columnName)
        {
            return columnName - 'A' + 1;
        }

        public void AddVendor(AssesmentVendorInfo vendorData, string sheetName, int lineFrom)
        {
            if (Vendors.TryGetValue(vendorData.IdKey, out var rowIndex))
            {
                foreach (var colName in AllSumConsColumns.ToList())
                {
                    var consCell = ConsSheet.Cells[String.Format("{0}{1}", colName, rowIndex)];
                    consCell.Formula += String.Format("+{0}!{1}{2}", sheetName, colName, lineFrom);
                }
            }
            else
            {
                LastDataRow++;
                foreach (char colName in AllConsColumns.ToList())
                {

                    var consCell = ConsSheet.Cells[String.Format("{0}{1}", colName, LastDataRow)];
                    consCell.Formula = string.Format("={0}!{1}{2}", sheetName, colName, lineFrom);
                }
                Vendors.Add(vendorData.IdKey, LastDataRow);
            }
        }

        public void AddVendors(string sheetName, int lineNo, IList<AssesmentVendorInfo> vendorList)
        {
            // LastDataRow is 0 only until the first call, so this block writes the header row once
            // and sets data to begin on row 4.
            if (LastDataRow == 0)
            {
                FirstDataRow = 4;
                LastDataRow = FirstDataRow - 1;
                ConsSheet.Cells[LastDataRow, 1].LoadFromCollection<AssesmentVendorInfo>(new List<AssesmentVendorInfo>(), true);
                ConsSheet.Row(LastDataRow).Style.Font.Bold = true;
            }

            // Sheet names are wrapped in single quotes with embedded quotes doubled, so O'Brien
            // becomes 'O''Brien', and names with spaces stay valid in formulas.
            sheetName = "'" + sheetName.Replace("'", "''") + "'";
            foreach (var vendorData in vendorList)
            {
                // Vendors map to consecutive source rows starting at lineNo, so the list must be
                // in the same order as the rows on that sheet.
                AddVendor(vendorData, sheetName, lineNo++);
            }
        }

        public void RemoveUnwantedColumns()
        {
            // Deleting Z, then Y, then X works from right to left, so each deletion leaves the
            // letters of the columns still to be deleted unchanged.
            foreach (var colName in ExcludeConsColumns.ToList())
            {
                ConsSheet.DeleteColumn(ColNumber(colName));
            }
        }

        public void FinalizeWorksheet()
        {
            AssessmentBuilder.InsertTotalRowAssesmentSheet(ConsSheet, FirstDataRow, LastDataRow);
            ConsSheet.Cells[ConsSheet.Dimension.Address].AutoFitColumns();

            RemoveUnwantedColumns();
        }
    }
}
