/*
 * End-to-end tests of the assessment and onboarding workbooks. Each test logs in through StandIn,
 * lets RecordingDialogs supply a file name in a fresh temporary folder and runs a generate
 * command. It then opens the saved file with EPPlus to check sheet names, totals, counts and
 * fills, after CalculateAsExcel has evaluated the formulas. The remaining tests call
 * AssesmentVendorInfo, OnboardingVendorInfo and Consolidator directly to check single options and
 * sheet references.
 */
using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Xunit;
using Zalvario.Common;
using Zalvario.Meep.Assessment.ViewModels;

namespace Zalvario.Meep.Assessment.Tests
{
    public class WorkbookTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "meep-" + Guid.NewGuid().ToString("N"));

        public WorkbookTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        // Excel takes the formulas as the builder stores them, with their leading "="; EPPlus 4's calculation needs it gone
        private static void CalculateAsExcel(ExcelWorkbook book)
        {
            // ToList fixes the set of formula cells first, so the loop doesn't enumerate the range
            // while it rewrites it.
            foreach (var cell in book.Worksheets.SelectMany(sheet => sheet.Cells).Where(c => c.Formula.StartsWith("=")).ToList())
                cell.Formula = cell.Formula.Substring(1);
            book.Calculate();
        }

        private static int RowOf(ExcelWorksheet sheet, string firstCell)
        {
            // Scans rows 1 to the last used row. Single throws when no row, or more than one row,
            // starts with firstCell, so a duplicated vendor fails the test.
            return Enumerable.Range(1, sheet.Dimension.End.Row).Single(r => sheet.Cells[r, 1].Text == firstCell);
        }

        private static decimal[] Numbers(ExcelWorksheet sheet, int row, int fromColumn, int count)
        {
            // Convert.ToDecimal turns a blank cell's null into 0, so empty amounts read as zero.
            return Enumerable.Range(fromColumn, count).Select(c => Convert.ToDecimal(sheet.Cells[row, c].Value)).ToArray();
        }

        [Fact]
        public void AssessmentSumsThePaymentsThatTheRulesAdmit()
        {
            // The name has no extension; the test expects the workbook at this name plus .xlsx.
            var dialogs = new RecordingDialogs { FileName = Path.Combine(_folder, "assessment") };
            var mainWindow = StandIn.LogIn(dialogs);
            var closed = false;
            mainWindow.RequestClose += (o, e) => closed = true;
            // a second workbook in the same process holds no rows of the first
            ((CompanyListViewModel)mainWindow.CurrentViewModel).GenerateAssesmentButton.Execute(null);
            ((CompanyListViewModel)mainWindow.CurrentViewModel).GenerateAssesmentButton.Execute(null);
            Assert.Empty(dialogs.Reported);
            Assert.True(closed);

            // This is the file the second run wrote; RowOf's Single below fails if rows from the
            // first run were carried into it.
            using (var package = new ExcelPackage(new FileInfo(dialogs.FileName + ".xlsx")))
            {
                var book = package.Workbook;
                CalculateAsExcel(book);
                Assert.Equal(new[] { "Summary", "Vendor Granular Information", "Consolidated(Id, Name, Address)", "Consolidated(Name, Address)", "TWO", "THREE" },
                    book.Worksheets.Select(s => s.Name));
                // Annual spend and count, EFT, credit card, cash and check amounts and counts
                var summary = book.Worksheets["Summary"];
                Assert.Equal("Fabrikam, Inc.", summary.Cells[RowOf(summary, "TWO"), 2].Text);
                // The TWO row adds up: 620 + 75 + 50 + 2030 = 2775, over 2 + 1 + 1 + 5 = 9
                // payments.
                Assert.Equal(new decimal[] { 2775, 9, 620, 2, 75, 1, 50, 1, 2030, 5 }, Numbers(summary, RowOf(summary, "TWO"), 3, 10));
                // THREE: 250 + 700 = 950 over two payments, with no credit card or cash amounts.
                Assert.Equal(new decimal[] { 950, 2, 250, 1, 0, 0, 0, 0, 700, 1 }, Numbers(summary, RowOf(summary, "THREE"), 3, 10));
                // The Total row sums both companies: 2775 + 950 = 3725, and 9 + 2 = 11.
                Assert.Equal(new decimal[] { 3725, 11 }, Numbers(summary, RowOf(summary, "Total"), 3, 2));

                var two = book.Worksheets["TWO"];
                // Rows 4 to 7 hold the four vendors; sorting makes the check independent of their
                // row order.
                Assert.Equal(new[] { "ACETRAVE0001", "MISSING0001", "PARTIAL0001", "SHARED0001" },
                    Enumerable.Range(4, 4).Select(r => two.Cells[r, 1].Text).OrderBy(t => t));
                // From column 14, a vendor row repeats the same ten figures: 500 + 75 + 50 + 1500
                // = 2125 over 1 + 1 + 1 + 3 = 6 payments.
                Assert.Equal(new decimal[] { 2125, 6, 500, 1, 75, 1, 50, 1, 1500, 3 }, Numbers(two, RowOf(two, "ACETRAVE0001"), 14, 10));
                Assert.Equal(2775m, Convert.ToDecimal(two.Cells[RowOf(two, "Totals"), 14].Value));

                var byId = book.Worksheets["Consolidated(Id, Name, Address)"];
                Assert.Equal(1100m, Convert.ToDecimal(byId.Cells[RowOf(byId, "SHARED0001"), 14].Value));
                // Totals equals the Summary's 3725, so the consolidated rows count each company's
                // spend once.
                Assert.Equal(3725m, Convert.ToDecimal(byId.Cells[RowOf(byId, "Totals"), 14].Value));
                // Headers sit in row 3: W and X must read these two, and no header may start with
                // "Last Payment".
                Assert.Equal(new[] { "Check Count", "Payment Amount YTD" }, new[] { byId.Cells["W3"].Text, byId.Cells["X3"].Text });
                Assert.DoesNotContain(byId.Cells[3, 1, 3, byId.Dimension.End.Column], c => c.Text.StartsWith("Last Payment"));

                var byName = book.Worksheets["Consolidated(Name, Address)"];
                // The name-and-address sheet keeps its spend in column 3, and its Total again
                // matches 3725.
                Assert.Equal(3725m, Convert.ToDecimal(byName.Cells[RowOf(byName, "Total"), 3].Value));
                Assert.Equal(1100m, Convert.ToDecimal(byName.Cells[RowOf(byName, "Shared Supplies Inc."), 3].Value));

                var granular = book.Worksheets["Vendor Granular Information"];
                // Finds the single granular row for ACETRAVE0001 paid in cash, scanning from row 4
                // to the last used row.
                var cash = Enumerable.Range(4, granular.Dimension.End.Row - 3).Single(r => granular.Cells[r, 3].Text == "ACETRAVE0001" && granular.Cells[r, 6].Text == "Cash");
                Assert.Equal("Manual Payment", granular.Cells[cash, 5].Text);
                Assert.Equal(50m, Convert.ToDecimal(granular.Cells[cash, 7].Value));
            }
        }

        [Fact]
        public void OnboardingMarksTheMissingVendorData()
        {
            var dialogs = new RecordingDialogs { FileName = Path.Combine(_folder, "onboarding.xlsx") };
            var mainWindow = StandIn.LogIn(dialogs);
            ((CompanyListViewModel)mainWindow.CurrentViewModel).GenerateVendorOnboardingButton.Execute(null);
            Assert.Empty(dialogs.Reported);

            using (var package = new ExcelPackage(new FileInfo(dialogs.FileName)))
            {
                Assert.Equal(new[] { "TWO", "THREE" }, package.Workbook.Worksheets.Select(s => s.Name));
                var two = package.Workbook.Worksheets["TWO"];
                var partial = RowOf(two, "PARTIAL0001");
                // PARTIAL0001 must carry FFFF0000 on its state cell and F4B084 on phone and
                // e-mail, but not FFFF0000 on its first cell; MISSING0001's first cell must carry
                // FFFF0000.
                Assert.Equal("FFFF0000", two.Cells[partial, 8].Style.Fill.BackgroundColor.Rgb);  // state
                Assert.Equal("F4B084", two.Cells[partial, 10].Style.Fill.BackgroundColor.Rgb);   // phone
                Assert.Equal("F4B084", two.Cells[partial, 12].Style.Fill.BackgroundColor.Rgb);   // e-mail
                Assert.NotEqual("FFFF0000", two.Cells[partial, 1].Style.Fill.BackgroundColor.Rgb);
                Assert.Equal("FFFF0000", two.Cells[RowOf(two, "MISSING0001"), 1].Style.Fill.BackgroundColor.Rgb);
                Assert.Equal("ap@shared.example", two.Cells[RowOf(two, "SHARED0001"), 12].Text);
                // onboarding leaves out transaction-entry payments and credit-card vendors
                Assert.Equal(1944m, Convert.ToDecimal(two.Cells[RowOf(two, "ACETRAVE0001"), 15].Value));
                Assert.DoesNotContain(two.Cells[4, 1, two.Dimension.End.Row, 1], c => c.Text == "AMEXCARD0001");
            }
        }

        [Fact]
        public void ManualAndCashPaymentsDropOutWhenTheirOptionIsOff()
        {
            using (var connection = ConnectionFactory.GetConnection("Data Source=" + StandIn.Server + ";User ID=sa;Password=GpSample#2024;Initial Catalog=DYNAMICS"))
            {
                connection.Open();
                // If today falls in month M of year Y, the window runs from the 1st of M in Y−1 to
                // the 1st of M in Y.
                var from = new DateTime(DateTime.Today.Year - 1, DateTime.Today.Month, 1);
                var to = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var noManual = AssesmentVendorInfo.GetVendors(connection, "TWO", from, to, true, false, true).Single(v => v.VendorID == "ACETRAVE0001");
                // Leaving out manual payments drops 325 of the 2125. That includes the 50 cash
                // payment, which the granular sheet lists as a manual payment.
                Assert.Equal(1800m, noManual.Annual_Spend);
                Assert.Equal(0, noManual.Cash_Count);
                var noCash = AssesmentVendorInfo.GetVendors(connection, "TWO", from, to, true, true, false).Single(v => v.VendorID == "ACETRAVE0001");
                // Leaving out cash drops only that 50: 2125 − 50 = 2075.
                Assert.Equal(2075m, noCash.Annual_Spend);
                Assert.Equal(0m, noCash.Cash_Amount);
                // With its last flag set, this query reaches 2244, which is 300 more than the 1944
                // the onboarding workbook shows for the same vendor.
                Assert.Equal(2244m, OnboardingVendorInfo.GetVendors(connection, "TWO", from, to, true).Single(v => v.Vendor_ID == "ACETRAVE0001").Payments_Amount);
            }
        }

        [Fact]
        public void ConsolidatedFormulasReachASheetWhoseNameNeedsQuotes()
        {
            using (var package = new ExcelPackage())
            {
                package.Workbook.Worksheets.Add("FAB-01").Cells["N4"].Value = 125m;
                var byId = package.Workbook.Worksheets.Add("Consolidated(Id, Name, Address)");
                // The hyphen means FAB-01 has to be quoted in a formula reference, and the
                // consolidated N4 formula must reach the 125 in that sheet's N4.
                new Consolidator(byId).AddVendors("FAB-01", 4, new[] { new AssesmentVendorInfo { VendorID = "V1" } });
                CalculateAsExcel(package.Workbook);
                Assert.Equal(125m, Convert.ToDecimal(byId.Cells["N4"].Value));
            }
        }

        [Fact]
        public void OnboardingWithNoCompanySelectedReportsTheBuildersError()
        {
            var dialogs = new RecordingDialogs { FileName = Path.Combine(_folder, "empty.xlsx") };
            var companies = (CompanyListViewModel)StandIn.LogIn(dialogs).CurrentViewModel;
            companies.SelectNoneCommand.Execute(null);
            // The builder's exception escapes Execute, yet it is still reported once and no file
            // is left behind.
            Assert.ThrowsAny<Exception>(() => companies.GenerateVendorOnboardingButton.Execute(null));
            Assert.Single(dialogs.Reported);
            Assert.False(File.Exists(dialogs.FileName));
        }
    }
}
