/*
 * Tests Agency2Accounting's sale-side transfer and take-back for operator TUI in the same manner
 * as the purchase tests. Db.Reset runs before each test, and the assertions read the returned
 * messages and the accounting and agency tables. SellingInt and SellingBack default to invoice
 * S-2001 with onlyTransfer off. The transfer-only test passes invoice T-3001 with the flag on.
 * Other tests cover returns, a locked period, a missing operator definition, a blank registry
 * setting, a failed agency commit, and invoices with nothing to transfer or take back.
 */
using System.Linq;
using Xunit;

namespace JallaVo.Tests
{
    public class SellingTests
    {
        public SellingTests()
        {
            Db.Reset();
        }

        static System.Collections.Generic.List<ResultMessage> SellingInt(string invoiceNo = "S-2001", bool onlyTransfer = false)
        {
            return Agency2Accounting.SellingInt(Db.Agency, Db.InvoiceDate, invoiceNo, "TUI", onlyTransfer);
        }

        static System.Collections.Generic.List<ResultMessage> SellingBack(string invoiceNo = "S-2001", bool onlyTransfer = false)
        {
            return Agency2Accounting.SellingBack(Db.Agency, Db.InvoiceDate, invoiceNo, "TUI", onlyTransfer);
        }

        static int Acc(string sql) { return Db.Int(Db.Accounting, sql); }

        static int Agn(string sql) { return Db.Int(Db.Agency, sql); }

        [Fact]
        public void SellingInt_WritesTheFicheAndMarksTheAgencyLines()
        {
            var result = SellingInt();

            Assert.Equal(0, result.Single().resType);
            // The sale fiche uses voucher 500, is tagged Code3 'RenlatorAgencySale' and totals
            // 14000.
            Assert.Equal(1, Acc("select count(*) from AccountingOwner where Voucher = 500 and Code3 = 'RenlatorAgencySale' and DocumentNo = 'S-2001' and Total = 14000"));
            Assert.Equal(1, Acc("select count(*) from CurrentOwner where AccountingCode = '120.01.001' and Total = 14000 and DocumentNo = 'S-2001'"));
            Assert.Equal(14000, Acc("select Debit from AccountingTrans where AccountingCode = '120.01.001' and ActionType = 2"));
            // 12727 + 1273 = 14000, and 12727 is 14000 / 1.1 rounded. Each amount is tied to its
            // ActionType.
            Assert.Equal(12727, Acc("select sum(Credit) from AccountingTrans where AccountingCode = '600.01.001' and ActionType = 0"));
            Assert.Equal(1273, Acc("select sum(Credit) from AccountingTrans where AccountingCode = '391.10' and ActionType = 1"));
            // Debits and credits of the whole fiche balance.
            Assert.Equal(0, Acc("select sum(Debit) - sum(Credit) from AccountingTrans"));
            Assert.Equal(501, Acc("select SaleStartFicheNo from SAIParameters"));
            // Both seeded S-2001 lines carry voucher 500.
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where InvoiceNo = 'S-2001' and AccInt = 1 and AccIntNo = 500"));
        }

        [Fact]
        public void SellingBack_RemovesTheRecordsAndResetsTheAgencyLines()
        {
            SellingInt();

            var result = SellingBack();

            Assert.Equal(new[] { "0 Geri Alma İşlemi Tamamlandı" }, result.Select(m => m.resType + " " + m.message.Trim()));
            Assert.Equal(0, Acc("select count(*) from AccountingOwner") + Acc("select count(*) from AccountingTrans") + Acc("select count(*) from CurrentOwner"));
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where InvoiceNo = 'S-2001' and AccInt = 0 and AccIntNo = 0"));
        }

        [Fact]
        public void SellingBack_MarksTheRecordsDeletedWhenTheParameterSaysSo()
        {
            // Switches take-back from removing rows to flagging them Deleted.
            Db.Exec(Db.Accounting, "update Parameter set DeletedParameter = 0");
            SellingInt();

            SellingBack();

            Assert.Equal(1, Acc("select count(*) from AccountingOwner where Deleted = 1 and DeleteRemark = 'Integration Back'"));
            // Five lines are flagged here, against three for the purchase fiche in the buying
            // tests.
            Assert.Equal(5, Acc("select count(*) from AccountingTrans where Deleted = 1"));
            Assert.Equal(1, Acc("select count(*) from CurrentOwner where Deleted = 1"));
            Assert.Equal(0, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
        }

        [Fact]
        public void SellingBack_ReportsTheAgencyCommitFailure()
        {
            SellingInt();
            // Any later InvoiceMatch update fails at the agency commit.
            Db.RefuseAgencyCommit();

            var result = SellingBack();

            Assert.Equal("3 Geri Alma Hatası", result.Select(m => m.resType + " " + m.resDescription).Single());
            // Both agency lines stay marked after the failed commit.
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
        }

        [Fact]
        public void SellingInt_OnlyTransferTakesTheTransferSaleAndSellingBackReturnsIt()
        {
            // The transfer-only path uses its own accounts, 600.02.001 and 391.20, instead of the
            // full-sale ones.
            var result = SellingInt("T-3001", true);

            Assert.Equal("0 500 Integration Tamamlandı", result.Select(m => m.resType + " " + m.ficheNo + " " + m.message.Trim()).Single());
            Assert.Equal(1750, Acc("select Debit from AccountingTrans where AccountingCode = '120.01.001'"));
            Assert.Equal(1458, Acc("select Credit from AccountingTrans where AccountingCode = '600.02.001'"));
            // 1458 + 292 = 1750, and 1458 is 1750 / 1.2 rounded.
            Assert.Equal(292, Acc("select Credit from AccountingTrans where AccountingCode = '391.20'"));
            Assert.Equal(1, Agn("select count(*) from InvoiceMatch where InvoiceNo = 'T-3001' and AccInt = 1 and AccIntNo = 500"));

            // Take-back is called with the same transfer-only flag it was transferred with.
            Assert.Equal(0, SellingBack("T-3001", true).Single().resType);
            Assert.Equal(0, Acc("select count(*) from AccountingOwner"));
            Assert.Equal(0, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
        }

        [Fact]
        public void SellingInt_AReturnSwapsTheSides()
        {
            // Negated amounts make S-2001 a return.
            Db.Exec(Db.Agency, "update InvoiceMatch set LocalAmount = -LocalAmount, CurrAmount = -CurrAmount where InvoiceNo = 'S-2001'");

            var result = SellingInt();

            Assert.Equal(0, result.Single().resType);
            // For the return, the customer account is credited and the debits move to 610.01.001
            // and 391.11, with the same 12727 and 1273 split.
            Assert.Equal(14000, Acc("select Credit from AccountingTrans where AccountingCode = '120.01.001'"));
            Assert.Equal(12727, Acc("select sum(Debit) from AccountingTrans where AccountingCode = '610.01.001'"));
            Assert.Equal(1273, Acc("select sum(Debit) from AccountingTrans where AccountingCode = '391.11'"));
            Assert.Equal(0, Acc("select sum(Debit) - sum(Credit) from AccountingTrans"));
        }

        [Fact]
        public void SellingInt_RefusesALockedPeriod()
        {
            // The lock's range contains Db.InvoiceDate, so the sale is refused before anything is
            // written.
            Db.Exec(Db.Accounting, "insert into PeriodLock values ('01', '2026-12-01', '2026-12-31')");

            var result = SellingInt();

            Assert.Equal("Muhasebe Dönemi Kilitli...", result.Single().message);
            Assert.Equal(0, Acc("select count(*) from AccountingOwner"));
            Assert.Equal(0, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
        }

        [Fact]
        public void SellingInt_NeedsTheOperatorAccountDefinition()
        {
            // Removes the operator account definitions. Both the resType 7 message and the
            // operator code are checked below.
            Db.Exec(Db.Accounting, "delete from SIOperatorCodes");

            var result = SellingInt();

            Assert.Equal("7 Tanım Kontrol", result.Single().resType + " " + result.Single().resDescription);
            Assert.Contains("TUI", result.Single().message);
            Assert.Equal(0, Acc("select count(*) from AccountingOwner"));
        }

        [Fact]
        public void SellingJobs_NeedEveryRegistrySetting()
        {
            // Blanks User, and both the transfer and the take-back must refuse with resType 6.
            Db.Registry("User", "");

            ResultMessage sale = SellingInt().Single(), back = SellingBack().Single();

            Assert.Equal("6 Registry Kontrol", sale.resType + " " + sale.resDescription);
            Assert.Equal("6 Registry Kontrol", back.resType + " " + back.resDescription);
        }

        [Fact]
        public void SellingJobs_FindNothingToTransferOrToTakeBack()
        {
            // S-9999 has no seeded lines. The take-back below runs on S-2001 without an earlier
            // transfer, so no line is marked for it to reverse.
            Assert.Equal("Aktarılacak Kayıt Bulunamadı", SellingInt("S-9999").Single().message.Trim());
            Assert.Equal("Geri Alınacak Kayıt Bulunamadı", SellingBack().Single().message.Trim());
        }
    }
}
