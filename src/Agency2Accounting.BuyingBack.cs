/*
 * Reverses a transfer of sejour buying invoices. For every row of V_DataTable_Transfered it
 * removes the accounting records that the transfer created. It then resets the matching invoice
 * records in the agency database so they count as not transferred. The work runs in two
 * ReadCommitted transactions, one on P_ConnStr and one on P_AgencyConnStr, and both commit only
 * after every row and every invoice group has been handled. The Parameter table decides whether
 * records are physically deleted or flagged Deleted, and whether linked e-ledger records are
 * handled too. Outcomes are reported by appending ResultMessage entries to omess and setting
 * V_Error.
 */
using System;
using System.Linq;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data;
using JallaVo;


namespace JallaVo
{
    public static partial class Agency2Accounting
    {
        #region Back_SejourBuying

        /// <summary>
        /// Works from the shared static state of the partial class. It reads
        /// V_DataTable_Transfered, P_TransferCost, V_UserCode and both connection strings, writes
        /// Eledger and V_Error, and appends to omess. Callers should check V_Error afterwards,
        /// because failures inside the try block are reported there rather than thrown.
        /// </summary>
        private static void do_Back_SejourBuyingTransfer()
        {

            // These two settings are read through GenericDataAccess on their own command, outside
            // the two transactions opened below.
            SqlCommand xcommand = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            xcommand.CommandText = "Select top 1  DeletedParameter from Parameter";
            // A value of 1 selects physical deletes for every command prepared below. Any other
            // value selects the soft-delete variants, which set Deleted, DeleteDate, DeleteUser
            // and DeleteRemark.
            int DeletedProcesType = Convert.ToInt32(GenericDataAccess.ExecuteScalar(xcommand));
            xcommand.CommandText = "Select top 1 IsNull(Eledger,0) from Parameter";
            // Eledger is a shared field, so the value read here stays visible to other members
            // after this method. IsNull turns a missing setting into 0, which skips the
            // IntVirementId steps.
            Eledger = Convert.ToInt32(GenericDataAccess.ExecuteScalar(xcommand));
            // Reset before the work starts, because the finally block uses it to decide whether to
            // report success and clear the shared tables.
            V_Error = false;
            // Accounting changes and agency changes use separate connections and transactions. The
            // agency side only touches InvoiceMatch, in the last loop.
            SqlConnection AccConnection = new SqlConnection(P_ConnStr);
            SqlConnection AgnConnection = new SqlConnection(P_AgencyConnStr);
            AccConnection.Open();
            AgnConnection.Open();
            SqlTransaction AccTransaction = AccConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            SqlTransaction AgnTransaction = AgnConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            SqlCommand AgnCommand = AgnConnection.CreateCommand();
            AgnCommand.Connection = AgnConnection;
            AgnCommand.Transaction = AgnTransaction;
            SqlCommand AccCommand = AccConnection.CreateCommand();
            AccCommand.Connection = AccConnection;
            AccCommand.Transaction = AccTransaction;
            // Every command is created once and reused for each row. Each use clears Parameters
            // first, so the parameters added at that use must match the CommandText chosen below.
            SqlCommand ProcessCommandInt = AccConnection.CreateCommand();
            ProcessCommandInt.Connection = AccConnection;
            ProcessCommandInt.Transaction = AccTransaction;

            SqlCommand SelInvCommand = AccConnection.CreateCommand();
            SelInvCommand.Connection = AccConnection;
            SelInvCommand.Transaction = AccTransaction;
            // Finds the still-active accounting owner records for one transferred row, matched by
            // voucher number and document number.
            SelInvCommand.CommandText = "Select * From AccountingOwner Where Voucher = @Voucher and DocumentNo=@DocumentNo and Isnull(Deleted,0)=0";

            SqlCommand SelSaleCommand = AccConnection.CreateCommand();
            SelSaleCommand.Connection = AccConnection;
            SelSaleCommand.Transaction = AccTransaction;
            // Finds owner records whose SourceId points at an owner being reversed; these are the
            // sale-side records handled after each buying record. This lookup does not filter on
            // Deleted.
            SelSaleCommand.CommandText = "Select * From AccountingOwner Where SourceId = @SourceId";

            SqlCommand ProcessCommandlock = AccConnection.CreateCommand();
            ProcessCommandlock.Connection = AccConnection;
            ProcessCommandlock.Transaction = AccTransaction;
            // Returns a row only when a CurrentOwner record of the owner carries EInvoiceLock = 1,
            // and any such row stops the whole reversal.
            ProcessCommandlock.CommandText = "Select EInvoiceLock From CurrentOwner Where AccountingOwnerId=@AccountingOwnerId and Isnull(EInvoiceLock,0)=1 ";

            SqlCommand ProcessCommand1 = AccConnection.CreateCommand();
            ProcessCommand1.Connection = AccConnection;
            ProcessCommand1.Transaction = AccTransaction;

            SqlCommand ProcessCommand = AccConnection.CreateCommand();
            ProcessCommand.Connection = AccConnection;
            ProcessCommand.Transaction = AccTransaction;

            SqlCommand SelTransCommand = AccConnection.CreateCommand();
            SelTransCommand.Connection = AccConnection;
            SelTransCommand.Transaction = AccTransaction;

            SqlCommand CurrentOwnerCommand = AccConnection.CreateCommand();
            CurrentOwnerCommand.Connection = AccConnection;
            CurrentOwnerCommand.Transaction = AccTransaction;
            // Checks whether an owner has any transaction line not created by the integration,
            // that is with Code10 other than 'RenlatorAgency'. The owner header is removed only
            // when this returns nothing.
            SelTransCommand.CommandText = "Select top 1 RecId  From AccountingTrans Where Code10 <> 'RenlatorAgency' And AccOwnerId=@AccOwnerId ";

            // The command texts are fixed here once, so the loops only branch on DeletedProcesType
            // to know which parameters to supply. The delete variants take only the ids, while the
            // update variants also take DeleteDate, DeleteUser and DeleteRemark.
            if (DeletedProcesType == 1)
            {
                AccCommand.CommandText = "Delete From AccountingOwner Where RecId = @RecId";
                if (Eledger == 1)
                {
                    ProcessCommandInt.CommandText = "Delete From AccountingOwner Where IntVirementId=@RecId";
                    // The subquery finds the owner whose IntVirementId equals the owner being
                    // reversed. This must therefore run before ProcessCommandInt deletes that
                    // owner, or the subquery finds nothing and its lines stay.
                    ProcessCommand.CommandText = "Delete From AccountingTrans Where Code10 ='RenlatorAgency' And AccOwnerId=( Select top 1 RecId From AccountingOwner with (nolock)  Where IntVirementId=@AccOwnerId  and IntVirementId >0 ) ";
                }
                ProcessCommand1.CommandText = "Delete From AccountingTrans Where Code10 ='RenlatorAgency' And AccOwnerId=@AccOwnerId ";
                // Removes CurrentOwner rows of both Code3 values, RenlatorAgency and
                // RenlatorAgencyS.
                CurrentOwnerCommand.CommandText = "Delete From CurrentOwner Where (Code3 ='RenlatorAgency' or Code3 ='RenlatorAgencyS') And AccountingOwnerId = @AccountingOwnerId";
            }
            else
            {
                AccCommand.CommandText = "Update AccountingOwner Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where RecId = @RecId";
                if (Eledger == 1)
                {
                    ProcessCommandInt.CommandText = "Update AccountingOwner Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where IntVirementId = @RecId  and IntVirementId >0 ";
                    // Here the subquery still finds the linked owner after ProcessCommandInt has
                    // flagged it, because the subquery does not filter on Deleted.
                    ProcessCommand.CommandText = "Update AccountingTrans Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where Code10 ='RenlatorAgency' And AccOwnerId= ( Select top 1 RecId From AccountingOwner with (nolock)  Where IntVirementId=@AccOwnerId  and IntVirementId >0 ) ";
                }
                ProcessCommand1.CommandText = "Update AccountingTrans Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where Code10 ='RenlatorAgency' And AccOwnerId=@AccOwnerId ";
                CurrentOwnerCommand.CommandText = "Update CurrentOwner Set Deleted =1 ,DeleteDate=@DeleteDate,DeleteUser=@DeleteUser,DeleteRemark=@DeleteRemark  Where (Code3 ='RenlatorAgency' or Code3 ='RenlatorAgencyS') And AccountingOwnerId=@AccountingOwnerId ";
            }

            // Declared outside the loops; AccountingOwnerId holds the owner just processed and
            // feeds the SourceId lookup after the delete steps.
            int AccountingOwnerId = 0;
            int SaleOwnerId = 0;
            DataTable dt1 = null;
            DataTable dt2 = null;
            try
            {
                // The query is deferred: it groups V_DataTable_Transfered only when the final loop
                // enumerates it, after the deletions. This works because the table is cleared only
                // in the finally block. Field<T> throws on a null InvoiceDate or LocalAmount, so
                // such a row raises an exception inside the try block and rolls back both
                // transactions.
                var result = (from row in V_DataTable_Transfered.AsEnumerable()
                              group row by new { InvoiceDate = row.Field<DateTime>("InvoiceDate"), InvoiceNo = row.Field<string>("InvoiceNo"), Hotel = row.Field<string>("Hotel") } into grp
                              select new
                              {
                                  InvoiceDate = grp.Key.InvoiceDate,
                                  InvoiceNo = grp.Key.InvoiceNo,
                                  Hotel = grp.Key.Hotel,
                                  LocalAmount = grp.Sum(r => r.Field<double>("LocalAmount"))
                              });
                // When P_TransferCost is 1 the hotel key is fixed to an empty string, so rows
                // group by invoice date and number alone. For example, two hotels on invoice 100
                // of one date give one group instead of two, and the agency update then leaves out
                // the hotel filter.
                if (P_TransferCost == 1)
                {
                    result = (from row in V_DataTable_Transfered.AsEnumerable()
                              group row by new { InvoiceDate = row.Field<DateTime>("InvoiceDate"), InvoiceNo = row.Field<string>("InvoiceNo"), Hotel = "" } into grp
                              select new
                              {
                                  InvoiceDate = grp.Key.InvoiceDate,
                                  InvoiceNo = grp.Key.InvoiceNo,
                                  Hotel = grp.Key.Hotel,
                                  LocalAmount = grp.Sum(r => r.Field<double>("LocalAmount"))
                              });
                }
                // Each transferred row is reversed separately. A row whose voucher and invoice
                // number match no active owner is skipped without a message.
                foreach (DataRow row in V_DataTable_Transfered.Rows)
                {
                    SelInvCommand.Parameters.Clear();
                    // The direct cast needs AccFicheNo to hold a boxed int. InvoiceNo goes through
                    // Convert.ToString, which turns a DBNull into an empty string.
                    SelInvCommand.Parameters.Add("Voucher", SqlDbType.Int).Value = (int)row["AccFicheNo"];
                    SelInvCommand.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = Convert.ToString(row["InvoiceNo"]);
                    dt2 = GenericDataAccess.ExecuteSelectCommandTransection(SelInvCommand);
                    if (dt2.Rows.Count > 0)
                    {
                        // All owners of this row are checked for an e-invoice lock before any of
                        // them is changed, so a lock found here leaves this row untouched. Changes
                        // made for earlier rows are still pending in the open transaction.
                        foreach (DataRow row1 in dt2.Rows)
                        {
                            ProcessCommandlock.Parameters.Clear();
                            ProcessCommandlock.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = row1["RecId"];
                            DataTable dt3 = GenericDataAccess.ExecuteSelectCommandTransection(ProcessCommandlock);
                            if (dt3.Rows.Count > 0)
                            {
                                ResultMessage mess = new ResultMessage();
                                mess.ficheNo = "0";
                                mess.resType = 4;
                                mess.resDescription = "İşlem Kontrolü";
                                mess.message = "E-Fatura Aşamasında Kayıtlar Mevcut";
                                omess.Add(mess);
                                V_Error = true;
                                // Returning from inside try skips the commits but still runs
                                // finally. V_Error is already true, so no success message is
                                // added. Closing the connections with their transactions
                                // uncommitted rolls back the work done for earlier rows.
                                return;
                            }
                        }
                    }
                    if (dt2.Rows.Count > 0)
                    {
                        foreach (DataRow row1 in dt2.Rows)
                        {
                            AccountingOwnerId = (int)row1["RecId"];
                            SelTransCommand.Parameters.Clear();
                            SelTransCommand.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
                            // dt1 decides whether the header goes. With no foreign lines the owner
                            // is removed; otherwise it stays and only its integration lines and
                            // CurrentOwner rows are removed.
                            dt1 = GenericDataAccess.ExecuteSelectCommandTransection(SelTransCommand);

                            if (DeletedProcesType == 1)
                            {
                                if (dt1.Rows.Count == 0)
                                {

                                    AccCommand.Parameters.Clear();
                                    AccCommand.Parameters.Add("RecId", SqlDbType.Int).Value = AccountingOwnerId;
                                    AccCommand.ExecuteNonQuery();
                                }
                                // Integration lines and CurrentOwner rows are removed whether or
                                // not the header stays.
                                ProcessCommand1.Parameters.Clear();
                                ProcessCommand1.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
                                ProcessCommand1.ExecuteNonQuery();

                                CurrentOwnerCommand.Parameters.Clear();
                                CurrentOwnerCommand.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
                                CurrentOwnerCommand.ExecuteNonQuery();

                                // The linked owner's lines are deleted first, because
                                // ProcessCommand's subquery locates that owner through
                                // IntVirementId and ProcessCommandInt then deletes it.
                                if (Eledger == 1)
                                {
                                    ProcessCommand.Parameters.Clear();
                                    ProcessCommand.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
                                    ProcessCommand.ExecuteNonQuery();

                                    ProcessCommandInt.Parameters.Clear();
                                    ProcessCommandInt.Parameters.Add("RecId", SqlDbType.Int).Value = AccountingOwnerId;
                                    ProcessCommandInt.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // Makes the same decision as the delete path, but flags records
                                // with today's date (time part dropped), the current user code and
                                // the fixed remark 'Integration Back'.
                                if (dt1.Rows.Count == 0)
                                {
                                    AccCommand.Parameters.Clear();
                                    AccCommand.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                    AccCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                    AccCommand.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                    AccCommand.Parameters.Add("RecId", SqlDbType.Int).Value = AccountingOwnerId;
                                    AccCommand.ExecuteNonQuery();
                                }
                                ProcessCommand1.Parameters.Clear();
                                ProcessCommand1.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                ProcessCommand1.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                ProcessCommand1.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                ProcessCommand1.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
                                ProcessCommand1.ExecuteNonQuery();

                                CurrentOwnerCommand.Parameters.Clear();
                                CurrentOwnerCommand.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                CurrentOwnerCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                CurrentOwnerCommand.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                CurrentOwnerCommand.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
                                CurrentOwnerCommand.ExecuteNonQuery();

                                // For soft deletes the linked owner is flagged first and its lines
                                // second. This is the reverse of the delete path, and it works
                                // because the update subquery still sees flagged owners.
                                if (Eledger == 1)
                                {
                                    ProcessCommandInt.Parameters.Clear();
                                    ProcessCommandInt.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                    ProcessCommandInt.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                    ProcessCommandInt.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                    ProcessCommandInt.Parameters.Add("RecId", SqlDbType.Int).Value = AccountingOwnerId;
                                    ProcessCommandInt.ExecuteNonQuery();

                                    ProcessCommand.Parameters.Clear();
                                    ProcessCommand.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                    ProcessCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                    ProcessCommand.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                    ProcessCommand.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
                                    ProcessCommand.ExecuteNonQuery();
                                }
                            }

                            // Sale-side owners that point at this owner through SourceId get the
                            // same header, line and CurrentOwner treatment, but no e-ledger steps.
                            if (AccountingOwnerId != 0)
                            {
                                SelSaleCommand.Parameters.Clear();
                                SelSaleCommand.Parameters.Add("SourceId", SqlDbType.Int).Value = AccountingOwnerId;
                                // dt2 is reassigned while the enclosing foreach still walks the
                                // table it was given. foreach evaluated dt2 once when it began, so
                                // the outer iteration is unaffected.
                                dt2 = GenericDataAccess.ExecuteSelectCommandTransection(SelSaleCommand);
                                if (dt2.Rows.Count > 0)
                                {
                                    foreach (DataRow row2 in dt2.Rows)
                                    {
                                        SaleOwnerId = (int)row2["RecId"];
                                        SelTransCommand.Parameters.Clear();
                                        SelTransCommand.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = SaleOwnerId;
                                        // Reuses the foreign-line check. For example, a sale owner
                                        // with only 'RenlatorAgency' lines loses its header, while
                                        // one with any other line keeps it.
                                        DataTable dt3 = GenericDataAccess.ExecuteSelectCommandTransection(SelTransCommand);
                                        if (DeletedProcesType == 1)
                                        {
                                            if (dt3.Rows.Count == 0)
                                            {

                                                AccCommand.Parameters.Clear();
                                                AccCommand.Parameters.Add("RecId", SqlDbType.Int).Value = SaleOwnerId;
                                                AccCommand.ExecuteNonQuery();
                                            }
                                            ProcessCommand1.Parameters.Clear();
                                            ProcessCommand1.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = SaleOwnerId;
                                            ProcessCommand1.ExecuteNonQuery();

                                            CurrentOwnerCommand.Parameters.Clear();
                                            CurrentOwnerCommand.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = SaleOwnerId;
                                            CurrentOwnerCommand.ExecuteNonQuery();

                                        }
                                        else
                                        {
                                            if (dt3.Rows.Count == 0)
                                            {
                                                AccCommand.Parameters.Clear();
                                                AccCommand.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                                AccCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                                AccCommand.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                                AccCommand.Parameters.Add("RecId", SqlDbType.Int).Value = SaleOwnerId;
                                                AccCommand.ExecuteNonQuery();
                                            }
                                            ProcessCommand1.Parameters.Clear();
                                            ProcessCommand1.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                            ProcessCommand1.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                            ProcessCommand1.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                            ProcessCommand1.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = SaleOwnerId;
                                            ProcessCommand1.ExecuteNonQuery();

                                            CurrentOwnerCommand.Parameters.Clear();
                                            CurrentOwnerCommand.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = DateTime.Now.Date;
                                            CurrentOwnerCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = V_UserCode;
                                            CurrentOwnerCommand.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = "Integration Back";
                                            CurrentOwnerCommand.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = SaleOwnerId;
                                            CurrentOwnerCommand.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
                // Runs the deferred grouping. Each distinct invoice key gets one agency update, so
                // several transferred lines of one invoice reset InvoiceMatch only once.
                foreach (var res in result)
                {
                    if (P_TransferCost == 1)
                    {
                        // Resets AccInt and AccIntNo to 0 on InvoiceMatch rows of this invoice
                        // number and date whose InvoiceCalcControl is locked. The hotel join is
                        // present, but this variant does not filter on it.
                        AgnCommand.CommandText = "Update InvoiceMatch set AccInt = 0 ,AccIntNo= 0 Where RecId In(Select InvoiceMatch.RecId From InvoiceMatch  Left Outer Join InvoiceCalcControl on InvoiceCalcControl.RecId=InvoiceMatch.InvoiceControlId  left outer join ReservationDetail on InvoiceCalcCOntrol.ResDetailId = ReservationDetail.RecId  Left outer Join Hotel on Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end =Hotel.RecId  Where  InvoiceMatch.InvoiceNo = @InvoiceNo and InvoiceMatch.InvoiceDate=@InvoiceDate and InvoiceCalcControl.Lock =1) ";
                        AgnCommand.Parameters.Clear();
                        AgnCommand.Parameters.Add("InvoiceNo", SqlDbType.VarChar).Value = res.InvoiceNo;
                        AgnCommand.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = res.InvoiceDate;
                        AgnCommand.ExecuteNonQuery();
                    }
                    else
                    {
                        // Adds Hotel.HotelCode = @Hotel, where the hotel is BuyHotelId when
                        // BuyInvoiceHotel is 1 and HotelId otherwise. Only the invoice lines of
                        // the grouped hotel are reset.
                        AgnCommand.CommandText = "Update InvoiceMatch set AccInt = 0 ,AccIntNo= 0 Where RecId In(Select InvoiceMatch.RecId From InvoiceMatch  Left Outer Join InvoiceCalcControl on InvoiceCalcControl.RecId=InvoiceMatch.InvoiceControlId  left outer join ReservationDetail on InvoiceCalcCOntrol.ResDetailId = ReservationDetail.RecId  Left outer Join Hotel on Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end =Hotel.RecId  Where  InvoiceMatch.InvoiceNo = @InvoiceNo and InvoiceMatch.InvoiceDate=@InvoiceDate and Hotel.HotelCode=@Hotel  and InvoiceCalcControl.Lock =1) ";
                        AgnCommand.Parameters.Clear();
                        AgnCommand.Parameters.Add("InvoiceNo", SqlDbType.VarChar).Value = res.InvoiceNo;
                        AgnCommand.Parameters.Add("Hotel", SqlDbType.VarChar).Value = res.Hotel;
                        AgnCommand.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = res.InvoiceDate;
                        AgnCommand.ExecuteNonQuery();
                    }
                }

                // The accounting transaction commits before the agency one. Both commit only after
                // all rows and all invoice groups ran without an exception.
                AccTransaction.Commit();
                AgnTransaction.Commit();

            }
            catch (Exception Ex)
            {
                // Any exception inside the try, whether from SQL or from the grouping query,
                // becomes a resType 3 message that includes Ex.Message.
                ResultMessage mess = new ResultMessage();
                mess.ficheNo = "0";
                mess.resType = 3;
                mess.resDescription = "Geri Alma Hatası";
                mess.message = "Geri Alma İşleminde Bir Hatayla Karşılaşıldı " + Ex.Message;
                omess.Add(mess);
                // A transaction's Connection is null once it has been committed or rolled back, so
                // each check skips a transaction that has already finished.
                if (AccTransaction.Connection != null) AccTransaction.Rollback();
                if (AgnTransaction.Connection != null) AgnTransaction.Rollback();

                V_Error = true;
            }
            finally
            {
                // The connections are closed on every path, including the early return for an
                // e-invoice lock.
                AccConnection.Close();
                AgnConnection.Close();

                // Success clears the transferred and not-transferred tables and AccFiche, so a
                // second call finds no rows to reverse.
                if (!V_Error)
                {
                    V_DataTable_NotTransfered.Clear();
                    V_DataTable_Transfered.Clear();
                    ResultMessage mess = new ResultMessage();
                    mess.ficheNo = "0";
                    mess.resType = 0;
                    mess.resDescription = "İşlem Tamamlandı";
                    mess.message = "Geri Alma İşlemi Tamamlandı ";
                    omess.Add(mess);
                    AccFiche.Clear();
                }
            }
        }
        #endregion Back_SejourBuying
    }


}
