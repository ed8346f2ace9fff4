/*
 * Tests Agency2Accounting's purchase-side transfer and take-back against the two databases, which
 * are reloaded before each test. Each test prepares data with Db.Exec and calls BuyingInt or
 * BuyingBack, mostly for invoice H-1001 of hotel HTL01. It then checks the returned ResultMessage
 * list, and counts or sums read back with Acc on the accounting database and Agn on the agency
 * database. The tests recognise a finished transfer by resType 0 and by the agency's InvoiceMatch
 * lines flagged AccInt = 1 with the fiche voucher in AccIntNo. Take-back resets those lines to 0.
 */
using System.Linq;
using Xunit;

namespace JallaVo.Tests
{
    public class BuyingTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this Db.Reset gives every test the seeded
        /// databases and registry settings.
        /// </summary>
        public BuyingTests()
        {
            Db.Reset();
        }

        /// <summary>
        /// The hotel code is fixed to HTL01 and the date to Db.InvoiceDate. Only the transfer-cost
        /// test overrides the defaults, with invoice TR-501 and transferCost 1.
        /// </summary>
        static System.Collections.Generic.List<ResultMessage> BuyingInt(string invoiceNo = "H-1001", int transferCost = 0)
        {
            return Agency2Accounting.BuyingInt(Db.Agency, Db.InvoiceDate, invoiceNo, "HTL01", transferCost);
        }

        /// <summary>
        /// Db.Int turns a null result into 0, so a sum over no rows reads as 0 instead of failing.
        /// </summary>
        static int Acc(string sql) { return Db.Int(Db.Accounting, sql); }

        static int Agn(string sql) { return Db.Int(Db.Agency, sql); }

        [Fact]
        public void BuyingInt_WritesTheFicheAndMarksTheAgencyLines()
        {
            var result = BuyingInt();

            // Each message is flattened to "resType ficheNo message", so this expects exactly one
            // success message carrying fiche number 100. The text is trimmed before comparing.
            Assert.Equal(new[] { "0 100 Integration Tamamlandı" }, result.Select(m => m.resType + " " + m.ficheNo + " " + m.message.Trim()));
            Assert.Equal(1, Acc("select count(*) from AccountingOwner where Voucher = 100 and DocumentNo = 'H-1001'"));
            Assert.Equal(1, Acc("select count(*) from CurrentOwner where AccountingCode = '320.01.001' and Total = 10500"));
            Assert.Equal(3, Acc("select count(*) from AccountingTrans where AccountingCode in ('320.01.001', '740.01.001', '191.10')"));
            Assert.Equal("H-1001 Konaklama Faturası", Db.Text(Db.Accounting, "select Remark1 from AccountingTrans where AccountingCode = '320.01.001'"));
            // Debit and credit both summing to 10500 shows the fiche written across the three
            // lines counted above is balanced.
            Assert.Equal(10500, Acc("select sum(Debit) from AccountingTrans"));
            Assert.Equal(10500, Acc("select sum(Credit) from AccountingTrans"));
            // The counter moving to 101 shows voucher 100 was consumed by this transfer.
            Assert.Equal(101, Acc("select BuyStartFicheNo from SAIParameters"));
            // The seed holds two InvoiceMatch lines for H-1001, and both must carry the flag and
            // the voucher.
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where InvoiceNo = 'H-1001' and AccInt = 1 and AccIntNo = 100"));
        }

        [Fact]
        public void BuyingBack_RemovesTheRecordsAndResetsTheAgencyLines()
        {
            BuyingInt();

            var result = Agency2Accounting.BuyingBack(Db.Agency, Db.InvoiceDate, "H-1001", "HTL01");

            Assert.Equal(new[] { "0 Geri Alma İşlemi Tamamlandı" }, result.Select(m => m.resType + " " + m.message.Trim()));
            // Counts are never negative, so a sum of 0 means all three accounting tables are
            // empty.
            Assert.Equal(0, Acc("select count(*) from AccountingOwner") + Acc("select count(*) from AccountingTrans") + Acc("select count(*) from CurrentOwner"));
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where InvoiceNo = 'H-1001' and AccInt = 0 and AccIntNo = 0"));
        }

        [Fact]
        public void BuyingBack_MarksTheRecordsDeletedWhenTheParameterSaysSo()
        {
            // With DeletedParameter at 0, take-back keeps the rows and flags them Deleted. The
            // previous test, with the seeded value, expects them removed.
            Db.Exec(Db.Accounting, "update Parameter set DeletedParameter = 0");
            BuyingInt();

            Agency2Accounting.BuyingBack(Db.Agency, Db.InvoiceDate, "H-1001", "HTL01");

            Assert.Equal(1, Acc("select count(*) from AccountingOwner where Deleted = 1 and DeleteRemark = 'Integration Back'"));
            Assert.Equal(3, Acc("select count(*) from AccountingTrans where Deleted = 1"));
            Assert.Equal(1, Acc("select count(*) from CurrentOwner where Deleted = 1"));
            Assert.Equal(0, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
        }

        [Fact]
        public void BuyingInt_TransferCostTakesOnlyTheTransferLines()
        {
            // Adds a type 2 line for invoice TR-501. Its 1200 local amount at rate 35 gives
            // 34.2857 in currency (1200 / 35).
            Db.Exec(Db.Agency, "insert into InvoiceMatch (InvoiceControlId, Type, InvoiceNo, InvoiceDate, CurrencyId, Rate, LocalAmount, CurrAmount) values (1, 2, 'TR-501', '2026-12-01', 1, 35, 1200, 34.2857)");

            var result = BuyingInt("TR-501", 1);

            Assert.Equal(0, result.Single().resType);
            // The 1200 credit is balanced by debits of 1000 and 200, and 1200 is 1000 × 1.2.
            Assert.Equal(1200, Acc("select sum(Credit) from AccountingTrans where AccountingCode = '320.02.001'"));
            Assert.Equal(1000, Acc("select sum(Debit) from AccountingTrans where AccountingCode = '740.02.001'"));
            Assert.Equal(200, Acc("select sum(Debit) from AccountingTrans where AccountingCode = '191.20'"));
            // Only the single TR-501 line is expected to be marked, not the seeded H-1001 lines.
            Assert.Equal(1, Agn("select count(*) from InvoiceMatch where AccInt = 1 and InvoiceNo = 'TR-501'"));
        }

        [Fact]
        public void BuyingInt_AReturnToAnEInvoiceHotelTakesTheNextEInvoiceNumber()
        {
            // Negating both amounts turns H-1001 into a return.
            Db.Exec(Db.Agency, "update InvoiceMatch set LocalAmount = -LocalAmount, CurrAmount = -CurrAmount where InvoiceNo = 'H-1001'");
            // Marks the hotel account as an e-invoice account and sets the series' last number to
            // 41.
            Db.Exec(Db.Accounting, "update Accounting set EInvoice = 1, ProfilType = 1 where Code = '320.01.001'; update EInvoiceSeries set LastNo = 41");

            var result = BuyingInt();

            Assert.Equal(0, result.Single().resType);
            // The return must take the next number of the series, 42, as its document number. The
            // series' LastNo must then read 42.
            Assert.Equal("RNL2026000000042", Db.Text(Db.Accounting, "select DocumentNo from CurrentOwner where EInvoice = 1 and DocumentType = 4 and ProfileId = 1"));
            Assert.Equal(42, Acc("select LastNo from EInvoiceSeries"));
            // For the return, 320.01.001 is debited with the full 10500. The 9545 credit below is
            // 10500 / 1.1 rounded.
            Assert.Equal(10500, Acc("select Debit from AccountingTrans where AccountingCode = '320.01.001' and DocumentType = 4"));
            Assert.Equal(9545, Acc("select Credit from AccountingTrans where AccountingCode = '740.09.001'"));
            // The agency lines now carry the new e-invoice number in place of H-1001.
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where InvoiceNo = 'RNL2026000000042' and AccInt = 1"));
        }

        [Fact]
        public void BuyingInt_EledgerWritesTheEarlyBookingVirementAndBuyingBackRemovesIt()
        {
            // Turns on Eledger and EBSejour 1, and seeds an earlier fiche, voucher 7. That fiche
            // has a 159.01.001 debit of 35000 (1000 in currency) tagged Code10 'Bank'.
            Db.Exec(Db.Accounting, "update Parameter set Eledger = 1; update SIHotelCodes set EBSejour = 1;" +
                " insert into AccountingOwner (FicheDate, Voucher, DocumentNo) values ('2026-11-15', 7, 'AVANS');" +
                " insert into AccountingTrans (AccOwnerId, AccountingCode, Debit, Credit, CurrDebit, CurrCredit, Code10) values (1, '159.01.001', 35000, 0, 1000, 0, 'Bank')");
            // One packet with PayPercent 25, linked to two ResDailyDetail rows.
            Db.Exec(Db.Agency, "insert into Packet (PacketType, BuySale, PayPercent) values (1, 0, 25);" +
                " insert into ResDailyDetail (ResDetailId, PacketId) values (1, 1); insert into ResDailyDetail (ResDetailId, PacketId) values (2, 1)");

            var result = BuyingInt();

            Assert.Equal(0, result.Single().resType);
            int main = Acc("select RecId from AccountingOwner where Voucher = 100");
            // The virement fiche takes the next voucher, 101, and points back to the main fiche
            // through IntVirementId.
            Assert.Equal(1, Acc("select count(*) from AccountingOwner where Voucher = 101 and IntVirementId = " + main));
            // 2625 is 25 percent of 10500, matching the PayPercent inserted above.
            Assert.Equal(2625, Acc("select Credit from AccountingTrans where AccountingCode = '159.01.001' and Code10 = 'RenlatorAgency'"));
            Assert.Equal(2625, Acc("select Debit from AccountingTrans t join AccountingOwner o on o.RecId = t.AccOwnerId where o.Voucher = 101 and t.AccountingCode = '320.01.001'"));
            // The lines tagged RenlatorAgency must balance to zero.
            Assert.Equal(0, Acc("select sum(Debit) - sum(Credit) from AccountingTrans where Code10 = 'RenlatorAgency'"));

            var back = Agency2Accounting.BuyingBack(Db.Agency, Db.InvoiceDate, "H-1001", "HTL01");

            Assert.Equal(0, back.Single().resType);
            // After take-back, only the seeded voucher 7 fiche and its single line remain.
            Assert.Equal(1, Acc("select count(*) from AccountingOwner"));
            Assert.Equal(1, Acc("select count(*) from AccountingTrans"));
        }

        [Fact]
        public void BuyingInt_AnAdvanceHotelWritesTheAdvanceVirement()
        {
            // EBSejour 2 selects the advance case. The seeded advance line on 159.02.001 has no
            // Code10 tag.
            Db.Exec(Db.Accounting, "update SIHotelCodes set EBSejour = 2;" +
                " insert into AccountingOwner (FicheDate, Voucher, DocumentNo) values ('2026-11-15', 7, 'AVANS');" +
                " insert into AccountingTrans (AccOwnerId, AccountingCode, Debit, Credit, CurrDebit, CurrCredit) values (1, '159.02.001', 35000, 0, 1000, 0)");

            var result = BuyingInt();

            Assert.Equal(0, result.Single().resType);
            Assert.Equal(3150, Acc("select Credit from AccountingTrans where AccountingCode = '159.02.001' and Code10 = 'RenlatorAgency'"));
            Assert.Equal(3150, Acc("select sum(Debit) from AccountingTrans where AccountingCode = '320.01.001'"));
            // The self-join counts 191.10 lines with a higher RecId than the tagged advance line.
            // So exactly one such line must be written after it.
            Assert.Equal(1, Acc("select count(*) from AccountingTrans a join AccountingTrans v on v.AccountingCode = '191.10' and v.RecId > a.RecId where a.AccountingCode = '159.02.001' and a.Code10 = 'RenlatorAgency'"));
        }

        [Fact]
        public void BuyingInt_BuyToSaleTransferWritesTheSaleFicheAndBuyingBackRemovesIt()
        {
            // Enables copying the purchase into a sale fiche.
            Db.Exec(Db.Accounting, "update SAIParameters set BuyToSaleTransfer = 1");

            var result = BuyingInt();

            Assert.Equal(0, result.Single().resType);
            // The sale fiche is voucher 500, and its SourceId points at the purchase fiche,
            // voucher 100.
            int sale = Acc("select s.RecId from AccountingOwner s join AccountingOwner p on p.RecId = s.SourceId where s.Voucher = 500 and p.Voucher = 100");
            Assert.Equal(1, Acc("select count(*) from CurrentOwner where AccountingCode = '120.01.001' and Total = 10500 and AccountingOwnerId = " + sale));
            Assert.Equal(9545, Acc("select Credit from AccountingTrans where AccountingCode = '600.01.001' and AccOwnerId = " + sale));
            // The sale fiche balances on its own. SaleStartFicheNo reads 501 below because voucher
            // 500 was used.
            Assert.Equal(0, Acc("select sum(Debit) - sum(Credit) from AccountingTrans where AccOwnerId = " + sale));
            Assert.Equal(501, Acc("select SaleStartFicheNo from SAIParameters"));

            Agency2Accounting.BuyingBack(Db.Agency, Db.InvoiceDate, "H-1001", "HTL01");

            // Take-back must remove the sale fiche together with the purchase fiche.
            Assert.Equal(0, Acc("select count(*) from AccountingOwner") + Acc("select count(*) from AccountingTrans") + Acc("select count(*) from CurrentOwner"));
        }

        [Fact]
        public void BuyingInt_RefusesALockedPeriod()
        {
            // A lock for company 01 whose range contains Db.InvoiceDate.
            Db.Exec(Db.Accounting, "insert into PeriodLock values ('01', '2026-12-01', '2026-12-31')");

            var result = BuyingInt();

            Assert.Equal("Muhasebe Dönemi Kilitli...", result.Single().message);
            Assert.Equal(0, Acc("select count(*) from AccountingOwner"));
            Assert.Equal(0, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
            // The refusal must leave no open session on either database.
            Assert.Equal(0, Db.Sessions());
        }

        [Fact]
        public void BuyingInt_NeedsTheHotelAccountDefinition()
        {
            // Removes the hotel account definitions.
            Db.Exec(Db.Accounting, "delete from SIHotelCodes");

            var result = BuyingInt();

            // Contains does not require this to be the only message. It requires one with resType
            // 7 that names the hotel code.
            Assert.Contains(result, m => m.resType == 7 && m.resDescription == "Tanım Kontrol" && m.message.Contains("HTL01"));
            Assert.Equal(0, Acc("select count(*) from AccountingOwner"));
        }

        [Fact]
        public void BuyingInt_RefusesAnInvoiceAlreadyInAccounting()
        {
            // A line already in accounting with the same document number on 320.01.001, with
            // ActionType 2 and DocumentType 2.
            Db.Exec(Db.Accounting, "insert into AccountingTrans (AccOwnerId, DocumentNo, ActionType, AccountingCode, DocumentType) values (9, 'H-1001', 2, '320.01.001', 2)");

            var result = BuyingInt();

            Assert.Equal("Bu Evrak Aktarılmış", result.Single().message.Trim());
            Assert.Equal(0, Acc("select count(*) from AccountingOwner"));
            // The refusal writes nothing and leaves no session open.
            Assert.Equal(0, Db.Sessions());
        }

        [Fact]
        public void BuyingInt_NeedsEveryRegistrySetting()
        {
            // Registry rewrites every setting and then blanks Pass, so resType 6 is expected.
            Db.Registry("Pass", "");

            var result = BuyingInt();

            Assert.Equal("6 Registry Kontrol", result.Single().resType + " " + result.Single().resDescription);
        }

        [Fact]
        public void BuyingInt_FindsNothingForAnUnknownInvoice()
        {
            // The seed has no InvoiceMatch lines for H-9999.
            var result = BuyingInt("H-9999");

            Assert.Equal("Aktarılacak Kayıt Bulunamadı", result.Single().message);
        }

        [Fact]
        public void BuyingBack_ReportsTheAgencyCommitFailure()
        {
            BuyingInt();
            // From here on, any InvoiceMatch update fails when the agency transaction commits.
            Db.RefuseAgencyCommit();

            var result = Agency2Accounting.BuyingBack(Db.Agency, Db.InvoiceDate, "H-1001", "HTL01");

            Assert.Equal("3 Geri Alma Hatası", result.Select(m => m.resType + " " + m.resDescription).Single());
            // Both agency lines still show AccInt = 1, so the failed commit leaves the agency side
            // unchanged.
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
        }

        [Fact]
        public void BuyingBack_LeavesARecordUnderEInvoiceLock()
        {
            BuyingInt();
            // Flags the transferred current-account row as under e-invoice lock.
            Db.Exec(Db.Accounting, "update CurrentOwner set EInvoiceLock = 1");

            var result = Agency2Accounting.BuyingBack(Db.Agency, Db.InvoiceDate, "H-1001", "HTL01");

            Assert.Equal("E-Fatura Aşamasında Kayıtlar Mevcut", result.Single().message);
            Assert.Equal(1, Acc("select count(*) from AccountingOwner"));
            // The fiche and both agency marks stay in place after the refused take-back.
            Assert.Equal(2, Agn("select count(*) from InvoiceMatch where AccInt = 1"));
        }
    }
}
