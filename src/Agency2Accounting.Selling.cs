/*
 * Transfers agency selling invoices into the accounting database and can also reverse such a
 * transfer. Do_SejourSelling groups the rows of accdataset.NotTransferedSale by date, invoice
 * number and operator code. For each invoice it builds balanced in-memory AccountingTrans rows in
 * sednadataset: one operator line, plus income lines net of VAT and VAT lines, using
 * do_NewRow_SellingTrans, do_SetSide and Get_SIIncExpFilter. SejourSellingTransfer reads those
 * in-memory rows and writes each invoice as an owner record with its lines, then flags the
 * matching agency InvoiceMatch rows as transferred. BackSejourSelling removes or flags the written
 * records and clears those flags again. Every method reports through the shared omess list and the
 * V_Error flag.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;


namespace JallaVo
{
    public static partial class Agency2Accounting
    {
        /// <summary>
        /// Reverses a transfer for every row in accdataset.NotTransferedSale. All work runs in one
        /// transaction on the accounting connection and one on the agency connection. Both are
        /// committed only at the end of the try block; any exception rolls both back, adds a
        /// resType 3 message and sets V_Error.
        /// </summary>
        private static void BackSejourSelling()
        {
            // DeletedParameter is read outside the transactions and decides the mode for the whole
            // run: 1 physically deletes rows, any other value flags them with Deleted=1 plus a
            // delete date, user and remark.
            SqlCommand cmd = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            cmd.CommandText = "Select top 1  DeletedParameter from Parameter";

            int I_DeletedParameter=Convert.ToInt32(GenericDataAccess.ExecuteScalar(cmd));

            // Reset here so that the finally block can tell whether the catch block ran and
            // whether to add the success message.
            V_Error = false;
            SqlConnection cnn = new SqlConnection(P_ConnStr);
            SqlConnection cnn2 = new SqlConnection(P_AgencyConnStr);
            cnn.Open();
            cnn2.Open();

            // The two transactions are independent of each other; the accounting one is committed
            // before the agency one.
            SqlTransaction trans = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            SqlTransaction trans2 = cnn2.BeginTransaction(IsolationLevel.ReadCommitted);

            SqlCommand cmd3 = cnn.CreateCommand();
            cmd3.Connection = cnn;
            cmd3.Transaction = trans;

            SqlCommand cmd4 = cnn2.CreateCommand();
            cmd4.Connection = cnn2;
            cmd4.Transaction = trans2;

            SqlCommand cmd5 = cnn.CreateCommand();
            cmd5.Connection = cnn;
            cmd5.Transaction = trans;
            // cmd5 finds the live owner records of one sale row by the voucher number stored on
            // the sale (AccIntNo) and its invoice number.
            cmd5.CommandText = "Select * From AccountingOwner Where Voucher = @Voucher   and DocumentNo=@DocumentNo and Isnull(Deleted,0)=0";

            SqlCommand cmd6 = cnn.CreateCommand();
            cmd6.Connection = cnn;
            cmd6.Transaction = trans;
            // cmd6 finds live owner records whose SourceId points at an owner just handled, so
            // records derived from it are reversed as well.
            cmd6.CommandText = "Select * From AccountingOwner Where SourceId = @SourceId  and Isnull(Deleted,0)=0";

            SqlCommand cmd9 = cnn.CreateCommand();
            cmd9.Connection = cnn;
            cmd9.Transaction = trans;

            SqlCommand cmd8 = cnn.CreateCommand();
            cmd8.Connection = cnn;
            cmd8.Transaction = trans;

            SqlCommand cmd7 = cnn.CreateCommand();
            cmd7.Connection = cnn;
            cmd7.Transaction = trans;
            // cmd8 looks for a live line of an owner that was not written by this integration
            // (Code10 other than 'RenlatorAgencySale'). When such a line exists, the owner record
            // itself is kept and only the integration's own lines are removed.
            cmd8.CommandText = "Select top 1 RecId  From AccountingTrans Where Code10 <> 'RenlatorAgencySale' And AccOwnerId=@AccOwnerId and Isnull(Deleted,0)=0";
                
            
            // The statement texts are fixed once here. The soft-delete texts need DeleteDate,
            // DeleteUser and DeleteRemark, so the parameter lists built in the loop below differ
            // by branch and must match the text chosen here.
            if (I_DeletedParameter == 1)
            {
                cmd3.CommandText="Delete From AccountingOwner Where RecId = @RecId";
                cmd9.CommandText="Delete From AccountingTrans Where Code10 ='RenlatorAgencySale' And AccOwnerId=@AccOwnerId ";
                cmd7.CommandText = "Delete From CurrentOwner Where Code3 ='RenlatorAgencySale' And AccountingOwnerId = @AccountingOwnerId";
            }
            else
            {
                cmd3.CommandText="Update AccountingOwner Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where RecId = @RecId";
                cmd9.CommandText="Update AccountingTrans Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where Code10 ='RenlatorAgencySale' And AccOwnerId=@AccOwnerId ";
                cmd7.CommandText = "Update CurrentOwner Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where Code3 ='RenlatorAgencySale' And AccountingOwnerId=@AccountingOwnerId ";
            }

            int I_AccOwnerId = 0;
            int I_AccOwnerId2 = 0;
            DataTable dt = null;
            DataTable dt2 = null;
            try
            {
           // Deferred query of the distinct (Tarih, InvoiceNo, OperatorCode) triples; it is only
           // evaluated in the loop at the end. For example, three sale rows of which two share
           // date, invoice and operator give two invoices.
           var invoices = from row in accdataset.NotTransferedSale.AsEnumerable()
                      group row by new { row.Tarih,row.InvoiceNo,row.OperatorCode } into grp
                      select new { InvoiceDate = grp.Key.Tarih,InvoiceNo= grp.Key.InvoiceNo,Operator= grp.Key.OperatorCode };

           
          // Works per sale row, not per invoice. A later row of the same invoice finds nothing
          // that an earlier row already deleted or flagged, because cmd5 skips deleted owners.
          foreach (DataRow row in accdataset.NotTransferedSale.Rows)
           {
                
               cmd5.Parameters.Clear();
               cmd5.Parameters.Add("Voucher", SqlDbType.Int).Value = (int)row["AccIntNo"];
               cmd5.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = Convert.ToString(row["InvoiceNo"]);
               dt = GenericDataAccess.ExecuteSelectCommandTransection(cmd5);
               if (dt.Rows.Count > 0)
               {

                   foreach (DataRow row2 in dt.Rows)
                   {
                       I_AccOwnerId = (int)row2["RecId"];

                       // cmd8 is reused for several owners, so its parameters are cleared before
                       // each run.
                       cmd8.Parameters.Clear();
                       cmd8.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = I_AccOwnerId;
                       DataTable dt3 = GenericDataAccess.ExecuteSelectCommandTransection(cmd8);

                       // For each owner: the owner row is removed only when no foreign lines
                       // remain, then the integration's lines, then its current-owner rows with
                       // Code3 'RenlatorAgencySale'.
                       if (I_DeletedParameter == 1)
                       {
                           if (dt3.Rows.Count == 0)
                           {
                               cmd3.Parameters.Clear();
                               cmd3.Parameters.Add("RecId", SqlDbType.Int).Value = I_AccOwnerId;
                               cmd3.ExecuteNonQuery();
                           }

                           cmd9.Parameters.Clear();
                           cmd9.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = I_AccOwnerId;
                           cmd9.ExecuteNonQuery();

                           cmd7.Parameters.Clear();
                           cmd7.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = I_AccOwnerId;
                           cmd7.ExecuteNonQuery();
                       }
                       else
                       {
                           if (dt3.Rows.Count == 0)
                           {
                               cmd3.Parameters.Clear();
                               // Only the date part of the current time is stored as the delete
                               // date.
                               cmd3.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value =  DateTime.Now.Date;
                               cmd3.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                               cmd3.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                               cmd3.Parameters.Add("RecId", SqlDbType.Int).Value = I_AccOwnerId;
                               cmd3.ExecuteNonQuery();
                           }

                           cmd9.Parameters.Clear();
                           cmd9.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                           cmd9.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                           cmd9.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                           cmd9.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = I_AccOwnerId;
                           cmd9.ExecuteNonQuery();

                           cmd7.Parameters.Clear();
                           cmd7.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                           cmd7.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                           cmd7.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                           cmd7.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = I_AccOwnerId;
                           cmd7.ExecuteNonQuery();
                       }
                       // Child owners found through SourceId get the same keep-or-remove rule for
                       // the owner and its integration lines. No current-owner statement is run
                       // for them.
                       if (I_AccOwnerId != 0)
                       {
                            cmd6.Parameters.Clear();
                           cmd6.Parameters.Add("SourceId", SqlDbType.Int).Value = I_AccOwnerId;
                           dt2 = GenericDataAccess.ExecuteSelectCommandTransection(cmd6);

                           if (dt.Rows.Count > 0)
                           {
                               // I_AccOwnerId2 holds the RecId of each child owner in turn; dt4
                               // tells whether that child still has lines from outside the
                               // integration.
                               foreach (DataRow row3 in dt2.Rows)
                               {
                                   I_AccOwnerId2 = (int)row3["RecId"];

                                   cmd8.Parameters.Clear();
                                   cmd8.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = I_AccOwnerId2;
                                   DataTable dt4 = GenericDataAccess.ExecuteSelectCommandTransection(cmd8);

                                   if (I_DeletedParameter == 1)
                                   {
                                       if (dt4.Rows.Count == 0)
                                       {
                                           cmd3.Parameters.Clear();
                                           cmd3.Parameters.Add("RecId", SqlDbType.Int).Value = I_AccOwnerId2;
                                           cmd3.ExecuteNonQuery();
                                       }

                                       cmd9.Parameters.Clear();
                                       cmd9.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = I_AccOwnerId2;
                                       cmd9.ExecuteNonQuery();
                                   }
                                   else
                                   {
                                       if (dt4.Rows.Count == 0)
                                       {
                                           cmd3.Parameters.Clear();
                                           cmd3.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                           cmd3.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                           cmd3.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                           cmd3.Parameters.Add("RecId", SqlDbType.Int).Value = I_AccOwnerId2;
                                           cmd3.ExecuteNonQuery();
                                       }

                                       cmd9.Parameters.Clear();
                                       cmd9.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                       cmd9.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                       cmd9.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                       cmd9.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = I_AccOwnerId2;
                                       cmd9.ExecuteNonQuery();
                                   }
                               }
                           }
                       }
                   }
               }
           }

           // For each distinct invoice, resets AccInt and AccIntNo on the agency InvoiceMatch rows
           // that are still marked as transferred (AccInt = 1), so a later transfer can pick them
           // up again.
           foreach (var c in invoices)
           {

               if (OnlyTransfer)
               {
                   // OnlyTransfer mode matches Type 2 InvoiceMatch rows through OnlyTransfer and
                   // Operator.
                   cmd4.CommandText = "Update InvoiceMatch Set  AccInt = 0,AccIntNo=0   FROM         OnlyTransfer INNER JOIN               Operator ON OnlyTransfer.OperatorId = Operator.RecId INNER JOIN               InvoiceMatch ON OnlyTransfer.RecId = InvoiceMatch.OnlyTransferId INNER JOIN               Currency ON InvoiceMatch.CurrencyId = Currency.RecId  WHERE     InvoiceMatch.Type=2  And Operator.OperatorCode = @OperatorCode And InvoiceMatch.InvoiceNo = @InvoiceNo  And InvoiceMatch.InvoiceDate = @InvoiceDate  AND (ISNULL(InvoiceMatch.AccInt, 0) = 1) ";
               }
               else
               {
                   // Normal mode reaches InvoiceMatch through InvoiceCalcControl,
                   // ReservationDetail and Reservation. It takes the operator from SaleOperatorId
                   // when SaleInvoiceHotel = 1, otherwise from the reservation. Only locked,
                   // sale-side (BuySale = 1) rows are touched.
                   cmd4.CommandText = "Update InvoiceMatch Set  AccInt = 0,AccIntNo=0  FROM            Region INNER JOIN                           Hotel ON Region.RecId = Hotel.Region INNER JOIN                           SubRegion ON Region.SubRegionId = SubRegion.RecId RIGHT OUTER JOIN                           InvoiceMatch INNER JOIN                           InvoiceCalcControl ON InvoiceMatch.InvoiceControlId = InvoiceCalcControl.RecId RIGHT OUTER JOIN                           ReservationDetail ON InvoiceCalcControl.ResDetailId = ReservationDetail.RecId LEFT OUTER JOIN                           Reservation ON ReservationDetail.ReservationId = Reservation.RecId LEFT OUTER JOIN                           Operator ON Operator.RecId = CASE WHEN ReservationDetail.SaleInvoiceHotel = 1 THEN ReservationDetail.SaleOperatorId ELSE Reservation.OperatorId END ON                            Hotel.RecId = ReservationDetail.HotelId LEFT OUTER JOIN                          Currency ON InvoiceCalcControl.CurrencyId = Currency.RecId  WHERE        (InvoiceCalcControl.BuySale = 1) AND (ReservationDetail.ReservationType <> 3) AND (InvoiceCalcControl.ServiceType IN (1, 2, 3, 4, 5, 6, 7, 8, 9)) AND (InvoiceMatch.Type IN (0, 2, 3, 4)) AND                            (ReservationDetail.Balloon = 0) AND (InvoiceMatch.InvoiceNo = @InvoiceNo) AND (InvoiceMatch.InvoiceDate = @InvoiceDate)                            AND (InvoiceCalcControl.Lock = 1) AND (ISNULL(InvoiceMatch.AccInt, 0) = 1) and Operator.OperatorCode =@OperatorCode";
               }
               // cmd4 is reused for every invoice, so its parameters are rebuilt each pass.
               cmd4.Parameters.Clear();
               cmd4.Parameters.Add("InvoiceNo", SqlDbType.VarChar).Value = c.InvoiceNo;
               cmd4.Parameters.Add("OperatorCode", SqlDbType.VarChar).Value = c.Operator;
               
               // The date must equal InvoiceMatch.InvoiceDate exactly, so a time part on Tarih
               // would stop the row from matching.
               cmd4.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = c.InvoiceDate;
               cmd4.ExecuteNonQuery();
           }
            
                trans.Commit();
                trans2.Commit();
            }
            catch (Exception ex)
            {
                // A transaction's Connection becomes null once it is committed or rolled back, so
                // this check skips a transaction that has already completed.
                if (trans.Connection != null) trans.Rollback();
                if (trans2.Connection != null) trans2.Rollback();

                 ResultMessage mess = new ResultMessage();
                 mess.ficheNo = "0";
                 mess.resType = 3;
                 mess.resDescription = "Geri Alma Hatası";
                 mess.message ="Geri Alma İşleminde Bir Hatayla Karşılaşıldı " + ex.Message;
                 omess.Add(mess);

                 // The return still runs the finally block; V_Error being true there stops the
                 // success message from being added.
                 V_Error = true;
                return;
            }
            finally
            {
                // Both connections are closed on every path, including after a rollback.
                cnn.Close();
                cnn2.Close();


                if (!V_Error)
                {
                    ResultMessage mess = new ResultMessage();
                    mess.ficheNo = "0";
                    mess.resType = 0;
                    mess.resDescription = "İşlem Tamamlandı";
                    mess.message = "Geri Alma İşlemi Tamamlandı ";
                    omess.Add(mess);
                }
            }
        }

        /// <summary>
        /// Builds the accounting lines of every unsent invoice in memory only; nothing is written
        /// to the database here. AccountingTrans is cleared first so the table holds only this
        /// run's rows. AccOwnerId is a local counter (1, 2, 3, ...) that ties together the rows of
        /// one invoice; it is not a database id.
        /// </summary>
        private static void Do_SejourSelling()
        {
            FillSellingBack(0);
            sednadataset.AccountingTrans.Clear();
            int AccOwnerId = 0;
            var invoices = from row in accdataset.NotTransferedSale.AsEnumerable()
                           group row by new { row.Tarih, row.InvoiceNo, row.OperatorCode } into grp
                           select grp;
            foreach (var invoice in invoices)
            {
                AccOwnerId++;
                int RowNo = 0;
                decimal Total = 0;
                decimal TotalCurr = 0;
                // Operator, currency and the explanation text are taken from the first row of the
                // group and used for every line of the invoice.
                AccDataSet.NotTransferedSaleRow first = invoice.First();
                string Operator = first.OperatorCode;
                string Currency = (string)first["CurencyCode"];
                string Explain = first.InvoiceNo + " " + Convert.ToString(first["turopadi"]);
                // Looks up the operator's receivable account for the operator and currency. When
                // the account is missing or blank, the whole run stops, not just this invoice.
                // Rows already built stay in the table, with V_Error set by do_AddTanimKontrol.
                DataRow[] OperatorRows = DataSetAcc.Tables["SIOperatorCodes"].Select("SejourOperatorCode ='" + Operator + "' And Curr='" + Currency + "'");
                if (OperatorRows.Length == 0 || Convert.ToString(OperatorRows[0]["AccountingCode"]).Trim().Length == 0)
                {
                    do_AddTanimKontrol(@"Cari Hesap Kodu Bulunamadı..." + Operator + " Dvz Cinsi :" + Currency);
                    return;
                }
                // The operator line gets RowNo 0, ActionType 2 and a VAT ratio of 0. Its amounts
                // are set only after all income lines are summed.
                RenlatorDataSet.AccountingTransRow OperatorRow = do_NewRow_SellingTrans(AccOwnerId, RowNo, 2, (string)OperatorRows[0]["AccountingCode"], Explain, first, 0);
                foreach (AccDataSet.NotTransferedSaleRow row in invoice)
                {
                    int Type = Convert.ToInt32(row["Type"]);
                    // Type 3 uses the IncExtraVat ratio, Type 2 uses IncTransVat, and every other
                    // type uses IncAccVat.
                    int VatRatio = (int)V_DataRow_Paramaters[Type == 3 ? "IncExtraVat" : Type == 2 ? "IncTransVat" : "IncAccVat"];
                    decimal Amount = Math.Round(Convert.ToDecimal(row["LocalAmount"]), 2);
                    decimal AmountCurr = Math.Round(Convert.ToDecimal(row["CurrAmount"]), 2);
                    // Return or sale is decided from the sign of the local amount alone.
                    bool IsReturn = Amount < 0;
                    // VAT is taken out of a gross amount. Example: Amount 118.00 at ratio 18 gives
                    // 118 / 1.18 = 100, so Vat is 18.00 and the net is 100.00. A return of -118.00
                    // gives Vat -18.00.
                    decimal Vat = Math.Round(Amount - Amount / (Convert.ToDecimal(VatRatio) / 100 + 1), 2);
                    decimal VatCurr = Math.Round(AmountCurr - AmountCurr / (Convert.ToDecimal(VatRatio) / 100 + 1), 2);

                    // The matching income/expense code row is found with the filter from
                    // Get_SIIncExpFilter; only the first match is used.
                    DataRow[] DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select(Get_SIIncExpFilter(Operator, Convert.ToString(row["Hotel"]), (string)row["CurencyCode"], Convert.ToString(row["Region"])));
                    // For a return, Type 2 uses IncTransReturnAccCode and every other type uses
                    // IncReturnAcCode. For a sale, Type 3 uses IncExtAcCode, Type 2 uses
                    // IncTransAccCode and the rest use IncAccCode.
                    string AccColumn = IsReturn ? (Type == 2 ? "IncTransReturnAccCode" : "IncReturnAcCode") : (Type == 3 ? "IncExtAcCode" : Type == 2 ? "IncTransAccCode" : "IncAccCode");
                    string AccCode = DrsSIIncExpCodes.Length == 0 ? "" : Convert.ToString(DrsSIIncExpCodes[0][AccColumn]);
                    if (AccCode.Trim().Length == 0)
                    {
                        do_AddTanimKontrol(@"Gelir Gider  Hesap Kodu Bulunamadı..." + Operator + " Dvz Cinsi :" + (string)row["CurencyCode"]);
                        return;
                    }
                    RenlatorDataSet.AccountingTransRow IncomeRow = do_NewRow_SellingTrans(AccOwnerId, ++RowNo, 0, AccCode, Explain, row, VatRatio);
                    // Income is put on the credit side; a negative net amount is moved to the
                    // debit side by do_SetSide. Example: net 100 gives credit 100, while a return
                    // net of -100 gives debit 100.
                    do_SetSide(IncomeRow, Amount - Vat, AmountCurr - VatCurr, true);
                    IncomeRow.VatSum = Math.Abs(Vat);
                    IncomeRow.VatCurrSum = Math.Abs(VatCurr);
                    // A zero VAT ratio writes no VAT line; the whole amount then stays on the
                    // income line because Vat is 0.
                    if (VatRatio != 0)
                    {
                        // The VAT account comes from the VatRatioParam row whose Vat equals the
                        // ratio, in its SellingReturn or Selling column.
                        string VatAccCode = V_DataTable_VatRatioParam.Select(" Vat = " + VatRatio.ToString())[0][IsReturn ? "SellingReturn" : "Selling"].ToString();
                        RenlatorDataSet.AccountingTransRow VatRow = do_NewRow_SellingTrans(AccOwnerId, ++RowNo, 1, VatAccCode, Explain, row, VatRatio);
                        do_SetSide(VatRow, Vat, VatCurr, true);
                    }
                    // Gross amounts are added up. Since each net is Amount - Vat with both already
                    // rounded, net plus VAT equals Amount exactly, so the operator line balances
                    // the income and VAT lines.
                    Total += Amount;
                    TotalCurr += AmountCurr;
                }
                // The operator total goes on the debit side, or on the credit side when it is
                // negative. Example: lines of 118 and -59 give a debit of 59.
                do_SetSide(OperatorRow, Total, TotalCurr, false);
            }
        }

        /// <summary>
        /// Creates one AccountingTrans row from a sale row with all amounts at zero, adds it to the
        /// table and returns it. Because the row is already in the table, the caller's later
        /// do_SetSide calls and VAT fields change the stored row. Code8 (operator code) and
        /// DocumentNo and DueDate (invoice number and date) are what SejourSellingTransfer groups
        /// on.
        /// </summary>
        private static RenlatorDataSet.AccountingTransRow do_NewRow_SellingTrans(int AccOwnerId, int RowNo, int ActionType, string AccountingCode, string Remark, AccDataSet.NotTransferedSaleRow row, int VatRatio)
        {
            RenlatorDataSet.AccountingTransRow TransRow = sednadataset.AccountingTrans.NewAccountingTransRow();
            TransRow.AccOwnerId = AccOwnerId;
            TransRow.RowNo = RowNo;
            TransRow.ActionType = ActionType;
            TransRow.AccountingCode = AccountingCode;
            TransRow.Remark1 = Remark;
            TransRow.Remark2 = "";
            TransRow.Curr = (string)row["CurencyCode"];
            TransRow.Rate = Convert.ToDecimal(row["Rate"]);
            TransRow.DocumentNo = row.InvoiceNo;
            TransRow.DueDate = row.Tarih;
            TransRow.CheckinDate = (DateTime)row["CheckinDate"];
            TransRow.CheckoutDate = (DateTime)row["CheckOutDate"];
            TransRow.Company = P_V_Company;
            TransRow.Code1 = TransRow.Code2 = TransRow.Code3 = TransRow.Code4 = TransRow.Code5 = TransRow.Code6 = TransRow.Code7 = "";
            TransRow.Code8 = row.OperatorCode;
            TransRow.Code9 = Convert.ToString(row["Region"]);
            TransRow.Code12 = 0;
            TransRow.Cost = 0;
            TransRow.VatRatio = VatRatio;
            // Both sides start at zero, so the side that do_SetSide does not fill stays 0.
            // SejourSellingTransfer later sums Debit and adds Debit + Credit.
            TransRow.Debit = TransRow.Credit = TransRow.CurrDebit = TransRow.CurrCredit = 0;
            TransRow.Ammount = TransRow.UnitPrice = TransRow.CurrUnitPrice = TransRow.VatSum = TransRow.VatCurrSum = 0;
            sednadataset.AccountingTrans.Rows.Add(TransRow);
            return TransRow;
        }

        /// <summary>
        /// Credit names the side used for a positive amount; a negative local amount flips it. Both
        /// values are stored as absolute values. The currency amount follows the side chosen by the
        /// local amount, whatever its own sign.
        /// </summary>
        private static void do_SetSide(RenlatorDataSet.AccountingTransRow TransRow, decimal Amount, decimal AmountCurr, bool Credit)
        {
            if (Amount < 0)
            {
                Credit = !Credit;
            }
            if (Credit)
            {
                TransRow.Credit = Math.Abs(Amount);
                TransRow.CurrCredit = Math.Abs(AmountCurr);
            }
            else
            {
                TransRow.Debit = Math.Abs(Amount);
                TransRow.CurrDebit = Math.Abs(AmountCurr);
            }
        }

        /// <summary>
        /// Builds a DataTable.Select filter for SIIncExpCodes. UseIncExpHotel 0 filters by operator
        /// code, any other value filters by hotel code with single quotes doubled. Currency is
        /// always added, and region is added when UseRegion is 1. Example: operator OP1, currency
        /// EUR, region 5 with UseRegion 1 gives "SejourOperatorCode ='OP1' And Curr='EUR' And
        /// RegionCode='5'".
        /// </summary>
        private static string Get_SIIncExpFilter(string Operator, string Hotel, string Currency, string Region)
        {
            string Filter = ((int)V_DataRow_Paramaters["UseIncExpHotel"] == 0 ? "SejourOperatorCode ='" + Operator + "'" : "SejourHotelCode ='" + Hotel.Replace("'", "''") + "'") + " And Curr='" + Currency + "'";
            if ((int)V_DataRow_Paramaters["UseRegion"] == 1)
            {
                Filter += " And RegionCode='" + Region + "'";
            }
            return Filter;
        }

        /// <summary>
        /// Records a resType 7 message and sets V_Error; every caller in this code returns right
        /// after calling it.
        /// </summary>
        private static void do_AddTanimKontrol(string Message)
        {
            ResultMessage rm = new ResultMessage();
            rm.ficheNo = "0";
            rm.resType = 7;
            rm.resDescription = "Tanım Kontrol";
            rm.message = Message;
            omess.Add(rm);
            V_Error = true;
        }

        /// <summary>
        /// Writes the in-memory AccountingTrans rows to the accounting database, one invoice at a
        /// time. For each invoice it reads the fiche number, inserts an owner, an optional
        /// current-owner record and the lines, fixes the owner total and increments the fiche
        /// counter. It then marks the agency InvoiceMatch rows and commits the agency transaction,
        /// then the accounting one. A failure in the accounting part stops the run; a failure in
        /// the agency part rolls back that invoice and moves on.
        /// </summary>
        private static void  SejourSellingTransfer()
        {
            int TransInt = 0;
            int AccOwnerId = 0;
            int currentOwnerId = 0;
            string currentOwnerclm1 = "";
            string currentOwnerclm2 = "";
            string currentOwnerclm3 = "";
            string currentOwnerclm4 = "";
            string currentOwnerclm5 = "";
            string currentOwnerclm6 = "";
            string currentOwnerclm7 = "";
            string currentOwnerclm8 = "";
            string currentOwnerclm9 = "";
            string currentOwnerclm10 = "";

            string OwPayType = null;
            string OwDocument = null;
            string OwDocumentTypeCode = null;
            int OwPayCondition = 0;
            int OwPayDate = 0;
            DateTime OwDocumentDate = new DateTime(1900, 1, 1);

            SqlConnection cnn = new SqlConnection(P_ConnStr);
            SqlConnection cnn2 = new SqlConnection(P_AgencyConnStr);
            cnn.Open();
            cnn2.Open();
            SqlTransaction trans;
            SqlCommand cmd2 = cnn.CreateCommand();
            cmd2.Connection = cnn;
            cmd2.CommandText = "Select  top 1 SaleStartFicheNo From SAIParameters";
            SqlCommand cmd3 = cnn.CreateCommand();
            cmd3.Connection = cnn;
            cmd3.CommandText = "Update SAIParameters Set SaleStartFicheNo = SaleStartFicheNo +1";

            V_TransferType_Buying = "Selling Invoice";

            currentOwnerclm1 = (string)V_DataRow_Paramaters["FicheCode1"];

            int FicheNo=0;
            if ((int)V_DataRow_Paramaters["FicheCode2Server"] == 1)
                currentOwnerclm2 = "";

            // One group for each in-memory AccOwnerId, since every row of an invoice shares
            // operator, document number and date. localamount is the sum of Debit. Example: an
            // operator debit of 118 against income credit 100 and VAT credit 18 gives 118.
            var invoices = from row in sednadataset.AccountingTrans.AsEnumerable()
                       group row by new { row.AccOwnerId, row.Code8, row.DocumentNo,row.DueDate } into grp
                       select new { AccOwnerId=grp.Key.AccOwnerId ,localamount = grp.Sum(r => r.Debit), Operator = grp.Key.Code8,InvoiceNo=grp.Key.DocumentNo,InvoiceDate=grp.Key.DueDate};

            // Min throws on an empty sequence, so AccountingTrans must already hold rows when this
            // runs.
            DateTime MinDate = invoices.Min(r => r.InvoiceDate);
            // The earliest invoice date decides the lock check for the whole batch. When the
            // period is locked, nothing is written and a resType 5 message is added; V_Error is
            // not set.
            if (IsPeriodLocked(P_V_Company, MinDate))
            {
                ResultMessage mess = new ResultMessage();
                mess.ficheNo = "0";
                mess.resType = 5;
                mess.resDescription = "İşlem Kontrolü";
                mess.message = "Muhasebe Dönemi Kilitli...";
                omess.Add(mess);
                cnn.Close();
                cnn2.Close();
                return;
            }
            foreach (var invoice in invoices )
            { 
            
             // Deferred query ordered by RowNo, so First() is always the operator line (RowNo 0).
             // It supplies the date, account and amounts for the owner and current-owner records.
             var TransRows = from row in sednadataset.AccountingTrans.AsEnumerable()
                        where row.AccOwnerId == invoice.AccOwnerId 
                         orderby row.RowNo
                        select row;

            // Each invoice gets its own accounting transaction, so invoices committed earlier stay
            // committed if a later one fails.
            trans = cnn.BeginTransaction(IsolationLevel.ReadCommitted);

            try
            {
                cmd2.Transaction = trans;
                // The fiche number is read inside the transaction and incremented by cmd3 at its
                // end, so the next invoice gets the next number. Example: 500 is used here and the
                // counter becomes 501.
                FicheNo = Convert.ToInt32(cmd2.ExecuteScalar());

                // The 'RenlatorAgencySale' literal passed here, and to the current-owner and line
                // inserts, is the same value BackSejourSelling's queries filter on.
                AccOwnerId = do_Insert_AccountingOwner(cnn, trans, TransRows.First().DueDate, 3
                , FicheNo
                , P_V_Company
                , currentOwnerclm1
                , currentOwnerclm2
                , "RenlatorAgencySale", ""
                , 0
                , invoice.localamount
                , DateTime.Now.Date
                , V_UserCode
                , null
                , "", (string)V_DataRow_Paramaters["AuthSCode"]
                , ""
                , 0
                , ""
                , DateTime.Now.Date
                , 0
                , invoice.InvoiceNo);


                // Document fields are reset for each invoice, then set to type code "2" with the
                // invoice date as the document date.
                OwPayType = "0";
                OwDocument = "";
                OwDocumentTypeCode = "0";
                OwPayCondition = 0;
                OwPayDate = 0;
                OwDocumentDate = new DateTime(1900, 1, 1);
   
                    OwDocumentTypeCode="2";
                    OwDocumentDate = TransRows.First().DueDate;


                SqlCommand cmd4 = cnn.CreateCommand();
                cmd4.Connection = cnn;
                cmd4.Transaction = trans;
                // Prepared here but only executed after the lines are inserted, because Total is
                // recomputed as the sum of Debit over this owner's lines just written.
                cmd4.CommandText = "Update AccountingOwner Set Total =(select Sum(Debit) from AccountingTrans with (nolock)  Where AccOwnerId=@RecId)  ,OwFormType=2 ,OwDocumentType=0 ,OwDocument='" + OwDocument + "' ,OwDocumentTypeCode='" + OwDocumentTypeCode + "' ,OwPayType='" + OwPayType + "' ,OwDocumentDate=@DocumentDate  Where RecId=@RecId";
                cmd4.Parameters.Clear();
                cmd4.Parameters.Add("RecId", SqlDbType.Int).Value = AccOwnerId;
                cmd4.Parameters.Add("DocumentDate", SqlDbType.DateTime).Value = OwDocumentDate;


                int TransferDocAtm = 0;
                // TransferDocSType 0 creates a current-owner record from the operator line and
                // marks the lines with TransferDocAtm 1. Otherwise currentOwnerId stays 0 and
                // TransferDocAtm stays 0.
                if ((int)V_DataRow_Paramaters["TransferDocSType"] == 0)
                {
                        TransferDocAtm = 1;
                        // Debit + Credit of the operator line is its amount, because do_SetSide
                        // leaves one of the two at zero.
                        currentOwnerId = do_Insert_CurrentOwner(cnn, trans,
                                       TransRows.First().DueDate,
                                       1,
                                       invoice.InvoiceNo,
                                       TransRows.First().AccountingCode,
                                       currentOwnerclm1,
                                       currentOwnerclm2,
                                       "RenlatorAgencySale", "",
                                       0,
                                       TransRows.First().Debit + TransRows.First().Credit,
                                       DateTime.Now.Date,
                                       V_UserCode,
                                       "",
                                       Convert.ToString(V_DataRow_Paramaters["AuthBCode"]),
                                       TransRows.First().Company,
                                       AccOwnerId,
                                       "",
                                       DateTime.Now.Date,
                                       "",
                                       "A",
                                       0,
                                       "",
                                       0,
                                       "0",
                                       TransRows.First().CurrDebit + TransRows.First().CurrCredit,
                                       TransRows.First().Curr,
                                       OwPayCondition,
                                       OwPayDate,
                                       OwDocumentTypeCode,
                                       OwDocumentDate);
                 }

                foreach (RenlatorDataSet.AccountingTransRow TransRow in TransRows)
                {
                    if ((int)V_DataRow_Paramaters["TransferDocSType"] == 0 )
                    {
                        // In this mode, income lines (ActionType 0) are written as quantity 1 with
                        // a unit price equal to their amount, in both local and foreign currency.
                        if (TransRow.ActionType == 0)
                        {
                            TransRow.UnitPrice = TransRow.Debit + TransRow.Credit;
                            TransRow.Ammount = 1;
                            TransRow.CurrUnitPrice = TransRow.CurrDebit + TransRow.CurrCredit;
                        }
                    }

                    TransInt = do_Insert_AccountingTrans(cnn, trans,
                         AccOwnerId,
                         0,
                         TransRow.Remark1, TransRow.Remark2, TransRow.Debit, TransRow.Credit, TransRow.Curr, TransRow.Rate
                         , TransRow.CurrDebit, TransRow.CurrCredit, TransRow.DocumentNo, TransferDocAtm
                         , TransRow.Code1, TransRow.Code2, TransRow.Code3, TransRow.Code4, TransRow.Code5
                         , TransRow.Code6, TransRow.Code7, TransRow.Code8, TransRow.Code9, "RenlatorAgencySale"
                         , 0, TransRow.Code12, 0, TransRow.Cost, 0
                         , TransRow.Company
                          , null, "", TransRow.AccountingCode, Convert.ToString(V_DataRow_Paramaters["AuthBCode"])
                        , TransRow.Ammount, TransRow.UnitPrice, TransRow.VatRatio, 0, 0, TransRow.CurrUnitPrice, 1, TransRow.VatSum, TransRow.VatCurrSum, 0, TransRow.ActionType
                          , currentOwnerId, 2, 0, "", 0, TransRow.DueDate, 0, 0, 0, TransRow.CheckinDate,
                            TransRow.CheckoutDate, "A", "", OwPayType, OwDocument, OwDocumentTypeCode, OwDocumentDate);
                }

                // The total update runs after all lines are in, and the fiche counter is
                // incremented last in the same transaction.
                cmd4.ExecuteNonQuery();
                cmd3.Transaction = trans;
                cmd3.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                 // An error in the accounting part rolls back only this invoice's transaction,
                 // closes both connections and ends the whole run. Invoices already committed stay
                 // in place.
                 ResultMessage mess = new ResultMessage();
	             mess.ficheNo = "0";
                 mess.resType = 3;
                 mess.resDescription = "Aktarım Hatası";
                 mess.message ="Aktarım İşleminde Bir Hatayla Karşılaşıldı " + ex.Message;
                 omess.Add(mess);
            
                trans.Rollback();
                V_Error = true;
                cnn.Close();
                cnn2.Close();
                return;
    }


            // The agency update runs while the accounting transaction is still open, so the
            // accounting work is committed only if marking the agency rows succeeds.
            SqlTransaction trans2 = cnn2.BeginTransaction(IsolationLevel.ReadCommitted);
            SqlCommand cmd = cnn2.CreateCommand();
            cmd.Connection = cnn2;
            cmd.Transaction = trans2;
            try
            {
                if (OnlyTransfer)
                {
                    cmd.CommandText = "Update InvoiceMatch Set InvoiceNo = @FatNo ,AccInt = 1,AccIntNo=@AccIntNo   FROM         OnlyTransfer INNER JOIN               Operator ON OnlyTransfer.OperatorId = Operator.RecId INNER JOIN               InvoiceMatch ON OnlyTransfer.RecId = InvoiceMatch.OnlyTransferId INNER JOIN               Currency ON InvoiceMatch.CurrencyId = Currency.RecId  WHERE     InvoiceMatch.Type=2  And Operator.OperatorCode = @OperatorCode And InvoiceMatch.InvoiceNo = @FatNo  And InvoiceMatch.InvoiceDate = @InvoiceDate  AND (ISNULL(InvoiceMatch.AccInt, 0) = 0) ";
                    cmd.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = P_InvoiceDate;
                }
                else
                {
                    cmd.CommandText = "Update InvoiceMatch Set InvoiceNo = @FatNo ,AccInt = 1,AccIntNo=@AccIntNo  FROM            Region with (nolock) INNER JOIN                           Hotel with (nolock) ON Region.RecId = Hotel.Region INNER JOIN                           SubRegion with (nolock) ON Region.SubRegionId = SubRegion.RecId RIGHT OUTER JOIN                           InvoiceMatch with (nolock) INNER JOIN                           InvoiceCalcControl with (nolock) ON InvoiceMatch.InvoiceControlId = InvoiceCalcControl.RecId RIGHT OUTER JOIN                           ReservationDetail with (nolock) ON InvoiceCalcControl.ResDetailId = ReservationDetail.RecId LEFT OUTER JOIN                           Reservation with (nolock) ON ReservationDetail.ReservationId = Reservation.RecId LEFT OUTER JOIN                           Operator with (nolock) ON Operator.RecId = CASE WHEN ReservationDetail.SaleInvoiceHotel = 1 THEN ReservationDetail.SaleOperatorId ELSE Reservation.OperatorId END ON                            Hotel.RecId = ReservationDetail.HotelId LEFT OUTER JOIN                          Currency with (nolock) ON InvoiceCalcControl.CurrencyId = Currency.RecId  WHERE        (InvoiceCalcControl.BuySale = 1) AND (ReservationDetail.ReservationType <> 3) AND (InvoiceCalcControl.ServiceType IN (1, 2, 3, 4, 5, 6, 7, 8, 9)) AND (InvoiceMatch.Type IN (0, 2, 3, 4)) AND                            (ReservationDetail.Balloon = 0) AND (InvoiceMatch.InvoiceNo = @FatNo) AND (InvoiceMatch.InvoiceDate = @InvoiceDate)                            AND (InvoiceCalcControl.Lock = 1) AND (ISNULL(InvoiceMatch.AccInt, 0) = 0) and Operator.OperatorCode =@OperatorCode";
                }
                // Clearing drops the parameters added above, so every mode uses the invoice's own
                // date, number, fiche number and operator.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("FatNo", SqlDbType.VarChar).Value = invoice.InvoiceNo;
                cmd.Parameters.Add("AccIntNo", SqlDbType.Int).Value = FicheNo;
                cmd.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = invoice.InvoiceDate;
                cmd.Parameters.Add("OperatorCode", SqlDbType.VarChar).Value = invoice.Operator;
                cmd.ExecuteNonQuery();

                // The agency transaction commits first. If the accounting commit then fails, the
                // null-Connection check in the catch skips the already committed agency
                // transaction.
                trans2.Commit();
                trans.Commit();
            }
            catch (Exception ex)
            {
                if (trans2.Connection != null) trans2.Rollback();
                if (trans.Connection != null) trans.Rollback();
                // Unlike the first catch, this one neither returns nor closes the connections, so
                // the loop goes on with the next invoice.
                V_Error = true;
                ResultMessage mess = new ResultMessage();
                mess.ficheNo = "0";
                mess.resType = 3;
                mess.resDescription = "Aktarım Hatası";
                mess.message = "Aktarım İşleminde Bir Hatayla Karşılaşıldı " + ex.Message;
                omess.Add(mess);
            }
     }
            // Closed after all invoices; the early-return paths above close the connections
            // themselves.
            cnn.Close();
            cnn2.Close();

             if (!V_Error)
             {
                 // With more than one sale row, a general success message is added. Otherwise the
                 // message carries the last fiche number used: the counter minus 1, since cmd3 has
                 // already incremented it. Example: a counter now at 501 reports 500.
                 if (accdataset.NotTransferedSale.Rows.Count > 1)
                 {
                     ResultMessage mess = new ResultMessage();
                     mess.ficheNo = "0";
                     mess.resType = 0;
                     mess.resDescription = "İşlem Tamamlandı";
                     mess.message = "Integration Tamamlandı ";
                     omess.Add(mess);
                     transmessage = "";
                 }
                 else
                 {
                     SqlCommand cmd = cnn.CreateCommand();
                     cmd.Connection = cnn;
                     cmd.CommandText = "Select  top 1 Isnull(SaleStartFicheNo,0)-1 From SAIParameters";
                     int accint2 = Convert.ToInt32(GenericDataAccess.ExecuteScalar(cmd));
                     ResultMessage mess = new ResultMessage();
                     mess.ficheNo = accint2.ToString();
                     mess.resType = 0;
                     mess.resDescription = "İşlem Tamamlandı";
                     mess.message = "Integration Tamamlandı ";
                     omess.Add(mess);
                 }
             }
        }

    }
    }
