/*
 * Moves pending agency buying invoices into the accounting database, producing one accounting
 * document for each invoice group. do_SejourBuyingTransfer groups the pending rows by invoice date
 * and number, and also by hotel unless cost transfer is on. It stops before writing anything if an
 * invoice already has a live accounting line or if the earliest invoice date falls in a locked
 * period. For each group it writes an owner header, one accounting transaction per prepared
 * AccFiche line, optional VAT virement lines through WriteVirement, and an optional buy-to-sale
 * mirror document. It then marks the agency's InvoiceMatch rows as integrated in a second
 * transaction and commits both, reporting results through omess, transmessage and the shared
 * V_Error flag.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Resources;
using System.Linq;

namespace JallaVo
{
	public static partial class Agency2Accounting
	{
		/// <summary>
		/// Takes all input from class-level state: V_DataTable_NotTransfered supplies the invoice
		/// groups, AccFiche holds the prepared debit and credit lines, V_DataRow_Paramaters holds
		/// the settings, and P_TransferCost and Eledger select the branches. It opens both
		/// connections itself and closes them before each of its return statements.
		/// </summary>
		private static void do_SejourBuyingTransfer()
		{
			// Debit total of the group's main lines, used as the owner header total; the
			// buy-to-sale block later overwrites it with the sale total.
			decimal CurrLocal = default(decimal);
			// Debit total of the VAT lines (RowId 4 to 7); it is computed only when Eledger is 1
			// and becomes the virement header total.
			decimal CurrLocalVat = default(decimal);
			// Ids returned by the insert helpers; within one group they link the headers, the
			// lines and the current-account owners to each other.
			int AccOwnerId = 0;
			int SaleOwnerId = 0;
			int VirementOwnerId = 0;
			int accTransId = 0;
			int CurrentOwnerId = 0;
			int FicheNo = 0;
			int SaleFicheNo = 0;
			int ProfilType = 0;
			// Passed unchanged as the VAT-included flag to every AccountingTrans insert in this
			// method.
			int VatInc = 1;
			string FicheCode = "";
			string OwnerCode = "";
			string Code1Value = "";
			string Code2Value = "";
			string Region = "";
			string Code4Value = "";
			string Code5Value = "";
			string Code6Value = "";
			string Code7Value = "";
			string EInvUnit = "";
			// Always null here; passed as the delete date of every header and line written.
			DateTime? DeleteDate = null;
			// newconn reaches the accounting database (P_ConnStr) and SejConn reaches the agency
			// database (P_AgencyConnStr); each gets its own transaction per group.
			SqlConnection newconn = new SqlConnection(P_ConnStr);
			SqlConnection SejConn = new SqlConnection(P_AgencyConnStr);
			newconn.Open();
			SejConn.Open();
			SqlTransaction mytrans, mytrans2;
			SqlCommand getidCommand = newconn.CreateCommand();
			getidCommand.Connection = newconn;
			// The buying fiche counter is read and then incremented inside the same transaction,
			// so the value read is the number used. For example, a stored 500 gives fiche 500 and
			// leaves 501 for the next caller; a rollback restores 500.
			getidCommand.CommandText = "Select  top 1 BuyStartFicheNo From SAIParameters Where ParameterType='BuyingSale'";
			SqlCommand getidCommandupd = newconn.CreateCommand();
			getidCommandupd.Connection = newconn;
			getidCommandupd.CommandText = "Update SAIParameters Set BuyStartFicheNo = BuyStartFicheNo +1 Where ParameterType='BuyingSale'";
			SqlCommand getidCommandSale = newconn.CreateCommand();
			getidCommandSale.Connection = newconn;
			// Sale counter, used the same way, but its increment runs only after all sale lines of
			// a group have been written.
			getidCommandSale.CommandText = "Select  top 1 SaleStartFicheNo From SAIParameters Where ParameterType='BuyingSale'";
			SqlCommand getidCommandupdSale = newconn.CreateCommand();
			getidCommandupdSale.Connection = newconn;
			getidCommandupdSale.CommandText = "Update SAIParameters Set SaleStartFicheNo = SaleStartFicheNo +1 Where ParameterType='BuyingSale'";
			//New Fiche Buying
			if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0)
			{
				// This label is used as the TransferType filter in every AccFiche lookup below, so
				// only lines carrying exactly this text are transferred.
				V_TransferType_Buying = "Buying Invoice";
			}
			else
			{
				V_TransferType_Buying = "Buying Fiche";
			}
			// Default fiche code. It can be replaced by a hotel destination or by OwnerCodeS
			// inside the loop and is not reset per group, so a later group starts from whatever
			// value the previous group left.
			FicheCode = (string)V_DataRow_Paramaters["FicheCode1"];
			if ((int)V_DataRow_Paramaters["FicheCode2Server"] == 1)
			{
				// OwnerCode stays empty unless FicheCode2Server is 1, in which case the agency
				// server name is used.
				OwnerCode = VP_SejourServer;
			}
			//Getting Control Info For this Proccess
			var InvoiceControl = from r in V_DataTable_NotTransfered.AsEnumerable()
								 group r by new
								 {
									 // Builds one group per invoice date, number and hotel, with
									 // LocalAmount summed as a double. For example, two pending
									 // rows for the same invoice and hotel with amounts 100 and 50
									 // become a single group with LocalAmount 150.
									 InvoiceDate = r.Field<DateTime>("InvoiceDate"),
									 InvoiceNo = r.Field<string>("InvoiceNo"),
									 Hotel = r.Field<string>("Hotel")
								 } into grp
								 select new
									  {
										  InvoiceDate = grp.Key.InvoiceDate,
										  InvoiceNo = grp.Key.InvoiceNo,
										  Hotel = grp.Key.Hotel,
										  LocalAmount = grp.Sum(r => r.Field<double>("LocalAmount"))
									  };
			// In cost-transfer mode the hotel key is the constant empty string, so rows of one
			// invoice from different hotels merge into one group. The reassignment compiles
			// because both anonymous types have the same property names, types and order.
			if (P_TransferCost == 1)
			{
				InvoiceControl = from r in V_DataTable_NotTransfered.AsEnumerable()
									 group r by new
									 {
										 InvoiceDate = r.Field<DateTime>("InvoiceDate"),
										 InvoiceNo = r.Field<string>("InvoiceNo"),
										 Hotel=""
									 } into grp
									 select new
									 {
										 InvoiceDate = grp.Key.InvoiceDate,
										 InvoiceNo = grp.Key.InvoiceNo,
										 Hotel = grp.Key.Hotel,
										 LocalAmount = grp.Sum(r => r.Field<double>("LocalAmount"))
									 };
			}
			// Checking Transfered Or Not
			var SelInvoiceControl = from row in AccFiche.AsEnumerable()
									where row.Field<int>("OrderNo") == 2
									group row by new { InvoiceNo = row.Field<string>("InvoiceNo"), AccCode = row.Field<string>("AccCode"), isreturn = row.Field<int>("Return") } into grp
									select new { InvoiceNo = grp.Key.InvoiceNo, AccCode = grp.Key.AccCode, isreturn = grp.Key.isreturn };
			// Checks every distinct (InvoiceNo, AccCode, Return) combination of OrderNo 2 lines
			// against AccountingTrans. A single non-deleted match with action type 2 stops the
			// whole run before any group is written.
			foreach (var pair in SelInvoiceControl)
			{
				// Normal invoices are looked up with document type 2 and returns with 4; for
				// example, a line with Return 1 is compared against existing type-4 entries.
				int invoicetype = 2;
				if (pair.isreturn == 1)
					invoicetype = 4;
				// This lookup uses a command from GenericDataAccess rather than newconn, so it
				// runs outside any transaction of this method.
				SqlCommand cmd = GenericDataAccess.SqlCreateCommand(P_ConnStr);
				cmd.CommandText = "Select Top 1 RecId From AccountingTrans Where DocumentNo = @Dn and AccountingTrans.ActionType = 2 and AccountingCode=@AccCode and ISNULL(AccountingTrans.Deleted,0)=0 and Isnull(AccountingTrans.DocumentType,0)=@DocumentType ";
				cmd.Parameters.Add("Dn", System.Data.SqlDbType.VarChar).Value = pair.InvoiceNo;
				cmd.Parameters.Add("AccCode", System.Data.SqlDbType.VarChar).Value = pair.AccCode;
				cmd.Parameters.Add("DocumentType", System.Data.SqlDbType.VarChar).Value = invoicetype;
				var resDT = GenericDataAccess.ExecuteSelectCommand(cmd);
				// On a match, a resType 4 message is queued, both connections are closed and the
				// method returns with nothing written.
				if (resDT.Rows.Count > 0)
				{
					ResultMessage resm = new ResultMessage();
					resm.ficheNo = "0";
					resm.resType = 4;
					resm.resDescription = "İşlem Kontrolü";
					resm.message = "Bu Evrak Aktarılmış ";
					omess.Add(resm);
					newconn.Close();
					SejConn.Close();
					return;
				}
			}
			string strRemarck = "";
			// Needs at least one pending row; Min on an empty sequence throws
			// InvalidOperationException, and that throw is outside every try block here.
			DateTime minInvoiceDate = InvoiceControl.Min(r => r.InvoiceDate);
			// Only the earliest invoice date is checked, so a locked period for that date blocks
			// every group in the run.
			if (IsPeriodLocked(P_V_Company, minInvoiceDate))
			{
				ResultMessage resmLook = new ResultMessage();
				resmLook.ficheNo = "0";
				resmLook.resType = 4;
				resmLook.resDescription = "İşlem Kontrolü";
				resmLook.message = "Muhasebe Dönemi Kilitli...";
				omess.Add(resmLook);
				newconn.Close();
				SejConn.Close();
				return;
			}
			// Each group gets its own accounting transaction. A failure while writing returns
			// immediately, while a failure while marking the agency rows breaks the loop; in both
			// cases groups committed earlier stay committed.
			foreach (var result in InvoiceControl)
			{
				//Take Transfer Info
				string newInvoiceNo = result.InvoiceNo;
				// EformType is reset per group and set by the lines; its last value also chooses
				// the LocalAmount sign filter for the agency update.
				int EformType = 0;
				// Reset per group so that lines written before the group's first OrderNo 2 line
				// link to current owner 0.
				CurrentOwnerId = 0;
				// Everything up to the agency update, including the counter increments, runs in
				// this transaction so that one rollback undoes all of it.
				mytrans = newconn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					getidCommand.Transaction = mytrans;
					// Reads the fiche number and increments it in the same transaction, for the
					// same reason as the counter commands declared above.
					FicheNo = Convert.ToInt32(getidCommand.ExecuteScalar());
					getidCommandupd.Transaction = mytrans;
					getidCommandupd.ExecuteNonQuery();
					DataRow[] resLinesBuying;
					DataRow[] newrowsVol;
					// Default for the VAT-line set. Each Eledger branch reassigns it, and it is
					// read only when Eledger is 1.
					DataRow[] resultLinesVirVol = AccFiche.Select("TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'  And RowId =4 and  RowId =5 and RowId =6 and RowId =7  ", "WriteOrder Desc");
					DataRow[] newrowsPayVol;
					// Cost mode filters lines by invoice number and date only. The other branch
					// also filters by hotel, doubling single quotes as DataTable expression syntax
					// requires.
					if (P_TransferCost == 1)
					{

							// With Eledger on, lines with RowId 4 to 7 are separated out as VAT
							// lines for the virement document and the rest form the main document.
							// FicheDate is matched against the first 10 characters of
							// InvoiceDate.ToString(), which is the date part in the current
							// culture's default format.
							if (Eledger == 1)
							{
								resLinesBuying = AccFiche.Select(@"TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'  And RowId <>4 and  RowId <>5 and RowId <>6 and RowId <>7  ", "WriteOrder Desc");
								newrowsVol = AccFiche.Select("OrderNo = 1 And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'  and RowId <>4 and  RowId <>5 and RowId <>6 and RowId <>7 ");
								resultLinesVirVol = AccFiche.Select(@"(TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "')  And (RowId =4 or  RowId =5 or RowId =6 or RowId =7 ) ", "WriteOrder Desc");
								newrowsPayVol = AccFiche.Select(@"(OrderNo = 1 And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "')  and (RowId = 4 or  RowId =5 or RowId =6 or RowId =7)  ");
								// Compute returns DBNull when no row matches, and the decimal cast
								// then throws; that exception reaches the outer catch and rolls
								// the group back.
								CurrLocal = (decimal)AccFiche.Compute("Sum(Debit)", "TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "' and RowId<>4 and RowId<>5 and RowId<>6 and RowId<>7");
								try
								{
									// The empty catch lets a group without VAT lines continue;
									// CurrLocalVat then keeps its earlier value.
									CurrLocalVat = (decimal)AccFiche.Compute("Sum(Debit)", "(TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "') and (RowId=4 or RowId=5 or RowId=6 or RowId=7)");
								}
								catch
								{ }
							}
							else
							{
								// Without Eledger, every line of the invoice, including any VAT
								// rows, belongs to the main document.
								CurrLocal = (decimal)AccFiche.Compute("Sum(Debit)", "TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'");
								resLinesBuying = AccFiche.Select("TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'", "WriteOrder Desc");
								newrowsVol = AccFiche.Select("OrderNo = 1 And InvoiceNo = '" + result.InvoiceNo + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'");
							}
						
					}
					else
					{
						
							if (Eledger == 1)
							{
								// Same split as the cost-mode Eledger branch, with the hotel added
								// to every filter.
								CurrLocal = (decimal)AccFiche.Compute("Sum(Debit)", "TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "' and RowId<>4 and RowId<>5 and RowId<>6 and RowId<>7 ");
								resLinesBuying = AccFiche.Select("TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "' and RowId<>4 and RowId<>5 and RowId<>6 and RowId<>7  ", "WriteOrder Desc");
								newrowsVol = AccFiche.Select("OrderNo = 1 And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "' and RowId<>4 and RowId<>5 and RowId<>6 and RowId<>7 ");
								try
								{
									CurrLocalVat = (decimal)AccFiche.Compute("Sum(Debit)", "(TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "') and (RowId=4 or RowId=5 or RowId=6 or RowId=7) ");
								}
								catch
								{ }
								resultLinesVirVol = AccFiche.Select("(TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "') and (RowId=4 or RowId=5 or RowId=6 or RowId=7)  ", "WriteOrder Desc");
								newrowsPayVol = AccFiche.Select("(OrderNo = 1 And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "') and (RowId=4 or RowId=5 or RowId=6 or RowId=7) ");
							}
							else
							{
								// Same as the cost-mode non-Eledger branch, restricted to the
								// group's hotel.
								CurrLocal = (decimal)AccFiche.Compute("Sum(Debit)", "TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'");
								resLinesBuying = AccFiche.Select("TransferType='" + V_TransferType_Buying + "' And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'", "WriteOrder Desc");
								newrowsVol = AccFiche.Select("OrderNo = 1 And InvoiceNo = '" + result.InvoiceNo + "' And Hotel = '" + result.Hotel.Replace("'", "''") + "' And FicheDate = '" + result.InvoiceDate.ToString().Substring(0, 10) + "'");
							}
						
					}
					// Uses the remark of the first line in WriteOrder-descending order. If there
					// are no main lines, the index throws and the outer catch rolls back.
					strRemarck = Convert.ToString(resLinesBuying[0]["Remark"]).Trim();

					// The destination override applies only when groups are per hotel, because
					// only then does result.Hotel hold a real hotel code.
					if (!(P_TransferCost == 1))
					{
						if ((int)V_DataRow_Paramaters["DestinationUse"] == 1)
						{
							// Looks the hotel up in SIHotelCodes; a matching row with a null
							// Destination sets the fiche code to an empty string.
							var newrowsHotelParamDest = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + result.Hotel.Replace("'", "''") + "'");
							if (newrowsHotelParamDest.Length > 0)
							{
								FicheCode = Convert.IsDBNull(newrowsHotelParamDest[0]["Destination"]) ? "" : (string)newrowsHotelParamDest[0]["Destination"];
							}
						}
					}
					// Writes the main header with owner type 3, the drawn FicheNo, the first
					// line's company, total CurrLocal, today's date and AuthBCode. The buy-to-sale
					// header below passes AccOwnerId where this call passes 0.
					AccOwnerId = do_Insert_AccountingOwner(newconn, mytrans, result.InvoiceDate, 3, FicheNo, (string)resLinesBuying[0]["Company"], FicheCode, OwnerCode, "RenlatorAgency", strRemarck, 0, CurrLocal, DateTime.Now.Date, V_UserCode, DeleteDate, "", (string)V_DataRow_Paramaters["AuthBCode"], "", 0, "", DateTime.Now.Date, 0, result.InvoiceNo);
					// A separate virement header is created only when VAT lines exist. It draws a
					// second number from the same counter: a stored 500 gives main fiche 500,
					// virement fiche 501, and leaves 502.
					if (Eledger == 1)
					{
						if (resultLinesVirVol.Length > 0)
						{
							getidCommand.Transaction = mytrans;
							int VirementFicheNo = Convert.ToInt32(getidCommand.ExecuteScalar());
							getidCommandupd.Transaction = mytrans;
							getidCommandupd.ExecuteNonQuery();
							VirementOwnerId = do_Insert_AccountingOwner(newconn, mytrans, result.InvoiceDate, 3, VirementFicheNo, (string)resLinesBuying[0]["Company"], FicheCode, OwnerCode, "RenlatorAgency", strRemarck, 0, CurrLocalVat, DateTime.Now.Date, V_UserCode, DeleteDate, "", (string)V_DataRow_Paramaters["AuthBCode"], "", 0, "", DateTime.Now.Date, 0, result.InvoiceNo);
						}
					}
					if (Eledger == 1)
					{
						if (resultLinesVirVol.Length > 0)
						{
							// Writes the VAT lines under the virement header; see WriteVirement.
							WriteVirement(resultLinesVirVol, VirementOwnerId, getidCommand, mytrans, newconn, result.InvoiceDate);
						}
					}
					// cmd2 is bound to the group transaction and reused for the link update and
					// for the header refreshes at the end.
					SqlCommand cmd2 = newconn.CreateCommand();
					cmd2.Connection = newconn;
					cmd2.Transaction = mytrans;
					if (Eledger == 1)
					{
						if (resultLinesVirVol.Length > 0)
						{
							// Links the two headers by storing the main header's id in the
							// virement header's IntVirementId.
							cmd2.CommandText = "Update AccountingOwner Set IntVirementId=@IntVirementId Where RecId = @RecId";
							cmd2.Parameters.Clear();
							cmd2.Parameters.Add("IntVirementId", SqlDbType.Int).Value = AccOwnerId;
							cmd2.Parameters.Add("RecId", SqlDbType.Int).Value = VirementOwnerId;
							cmd2.ExecuteNonQuery();
						}
					}
					// Per-group line settings; OwDocumentTypeCode "2" and the invoice date are
					// passed to every buying line and current-owner insert of this group.
					int ActionType = 0;
					decimal Quantity = 0;
					decimal UnitPrice = 0;
					decimal CurrUnitPrice = 0;
					int eInvoice = 0;
					string OwPayType = "0";
					string OwDocument = "";
					string OwDocumentTypeCode = "0";
					DateTime OwDocumentDate = new DateTime(1900, 1, 1);
					OwDocumentTypeCode = "2";
					OwDocumentDate = result.InvoiceDate;
					int ii = 0;
					// Walks the main lines in WriteOrder-descending order and writes one
					// AccountingTrans each.
					for (ii = 0; ii < resLinesBuying.Length; ii++)
					{
						// Writes the new ids back into AccFiche so the in-memory rows show which
						// header and line they produced.
						resLinesBuying[ii]["AccOwnerId"] = AccOwnerId;
						decimal CVatLocal = (decimal)resLinesBuying[ii]["Vat"];
						decimal CVatCurr = (decimal)resLinesBuying[ii]["VatCurr"];
						// An OrderNo 2 line opens a current-account owner, but only in invoice
						// mode (TransferDocBType 0) or for a return line.
						if ((int)resLinesBuying[ii]["OrderNo"] == 2)
						{
							if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0 || (int)resLinesBuying[ii]["Return"] == 1)
							{
								// ProfilType stays 0 unless the account turns out to be an
								// e-invoice account.
								ProfilType = 0;
								if ((int)resLinesBuying[ii]["Return"] == 0)
								{
									EformType = 2;
									eInvoice = 0;
								}
								else
								{
									// For a return, the line's account is looked up in Accounting.
									// When EInvoice is 1, Get_EInvoiceNo supplies a new number
									// that replaces newInvoiceNo for the current owner, the line
									// remark and the agency InvoiceMatch update.
									EformType = 4;
									eInvoice = 0;
									// This command comes from GenericDataAccess and is not
									// enlisted in the group transaction.
									SqlCommand cmdEInvoice = GenericDataAccess.SqlCreateCommand(P_ConnStr);
									cmdEInvoice.CommandText = "Select  top 1 EInvoice,Isnull(ProfilType,0) as ProfilType From Accounting Where Code=@Code";
									cmdEInvoice.Parameters.Add("Code", SqlDbType.VarChar).Value = (string)resLinesBuying[ii]["AccCode"];
									DataTable dtEInvoice = GenericDataAccess.ExecuteSelectCommand(cmdEInvoice);
									cmdEInvoice.Parameters.Clear();
									if (dtEInvoice.Rows.Count > 0)
									{
										if (Convert.ToInt32(dtEInvoice.Rows[0]["EInvoice"]) == 1)
										{
											newInvoiceNo = Get_EInvoiceNo(cmdEInvoice, 0, 1, (string)resLinesBuying[ii]["Company"], (DateTime)resLinesBuying[ii]["FicheDate"]);
											eInvoice = 1;
											ProfilType = (int)dtEInvoice.Rows[0]["ProfilType"];
											// Default e-invoice unit. EInvUnit is declared outside
											// the loop, so once it is set, later lines and groups
											// keep it unless they set it again.
											cmdEInvoice.CommandText = "Select Top 1 Unit From EInvUnitType Where DefaultUnit=1";
											DataTable dtEinvUnit = GenericDataAccess.ExecuteSelectCommand(cmdEInvoice);
											if (dtEinvUnit.Rows.Count > 0)
											{
												EInvUnit = Convert.ToString(dtEinvUnit.Rows[0]["Unit"]);
											}
										}
									}
								}
								// The current-owner amount adds both sides of the line, in local
								// and in foreign currency. Every line that follows in this group
								// references the returned CurrentOwnerId.
								CurrentOwnerId = do_Insert_CurrentOwner(newconn, mytrans, (DateTime)resLinesBuying[ii]["FicheDate"], EformType, newInvoiceNo, (string)resLinesBuying[ii]["AccCode"], FicheCode, OwnerCode, "RenlatorAgency", strRemarck, 0, (decimal)resLinesBuying[ii]["Credit"] + (decimal)resLinesBuying[ii]["Debit"], DateTime.Now.Date, V_UserCode, "", (string)V_DataRow_Paramaters["AuthBCode"], (string)resLinesBuying[ii]["Company"], AccOwnerId, "", DateTime.Now.Date, "", "A", 0, "", 0, "0", (decimal)resLinesBuying[ii]["CreditCurr"] + (decimal)resLinesBuying[ii]["DebitCurr"], (string)resLinesBuying[ii]["Currency"], eInvoice, ProfilType, OwDocumentTypeCode, OwDocumentDate); //Transferred Owner id
							}
							}
						// Virement flag per line. In invoice mode a non-return, non-VAT line gets
						// 1. A return gets 0 if ReturnVirement is 1, otherwise 2 for non-VAT rows.
						// VAT rows (RowId 4 to 7) always get 0.
						int virement = 0;
						if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0 || (int)resLinesBuying[ii]["Return"] == 1)
							{
								// ActionType is taken from OrderNo only inside this condition;
								// otherwise it keeps the value it had before.
								ActionType = (int)resLinesBuying[ii]["OrderNo"];
								if ((int)resLinesBuying[ii]["Return"] == 0)
								{
									EformType = 2;
									if ((int)resLinesBuying[ii]["RowId"] != 4 && (int)resLinesBuying[ii]["RowId"] != 5 && (int)resLinesBuying[ii]["RowId"] != 6 && (int)resLinesBuying[ii]["RowId"] != 7)
									{
										virement = 1;
									}
									else
									{
										virement=0;
									}
								}
								else
								{
									EformType = 4;
									if ((int)V_DataRow_Paramaters["ReturnVirement"] == 1)
									{
									virement=0;
									}
									else  
									{
										if ((int)resLinesBuying[ii]["RowId"] != 4 && (int)resLinesBuying[ii]["RowId"] != 5 && (int)resLinesBuying[ii]["RowId"] != 6 && (int)resLinesBuying[ii]["RowId"] != 7)
										{
											virement = 2;
										}
										else
										{
										virement=0;
										}
									}
								}
							}
							// Fiche mode runs after the block above and overrides it. For example,
							// a return line with RowId 1 and ReturnVirement 0 first gets 2 and
							// then ends as 1; with ReturnVirement 1 it ends as 0.
							if ((int)V_DataRow_Paramaters["TransferDocBType"] == 1)
							{
								if ((int)resLinesBuying[ii]["Return"] == 1 && (int)V_DataRow_Paramaters["ReturnVirement"] == 1)
								{
								virement=0;
								}
								else if ((int)resLinesBuying[ii]["RowId"] != 4 && (int)resLinesBuying[ii]["RowId"] != 5 && (int)resLinesBuying[ii]["RowId"] != 6 && (int)resLinesBuying[ii]["RowId"] != 7)
								{
									virement = 1;
								}
								else
								{
								virement=0;
								}
							}

							// Only OrderNo 0 lines carry a quantity. For example, Debit 250 and
							// Credit 0 give Quantity 1 and UnitPrice 250; every other line gets 0
							// for all three values.
							if ((int)resLinesBuying[ii]["OrderNo"] == 0)
							{
								Quantity = 1;
								UnitPrice = (decimal)resLinesBuying[ii]["Debit"] + (decimal)resLinesBuying[ii]["Credit"];
								CurrUnitPrice = (decimal)resLinesBuying[ii]["DebitCurr"] + (decimal)resLinesBuying[ii]["CreditCurr"];
							}
							else
							{
								Quantity = 0;
								UnitPrice = 0;
								CurrUnitPrice = 0;
							}
							//Defining Regions
							if ((int)V_DataRow_Paramaters["UseRegion"] == 0)
							{
								// With UseRegion 0, Region comes from the line's Code3 column;
								// otherwise it keeps its earlier value.
								Region = Convert.ToString(resLinesBuying[ii]["Code3"]);
							}
							//Defining Stock Code 6
							if ((int)resLinesBuying[ii]["RowId"] == 2)
							{
								// Code6 is derived from RowId: 2 gives "3", 3 gives "4", and every
								// other RowId clears it. The mappings below may still overwrite
								// it.
								Code6Value = "3";
							}
							if ((int)resLinesBuying[ii]["RowId"] == 3)
							{
								Code6Value = "4";
							}
							if ((int)resLinesBuying[ii]["RowId"] != 2 && (int)resLinesBuying[ii]["RowId"] != 3)
							{
								Code6Value = "";
							}
							// Copies the column named by SToSFrom1 into the code slot named by
							// SToSTo1, for example Code4Value = row["Code9"] when From is "Code9"
							// and To is "Code4". The mapping is skipped when From is empty or
							// equals To, and the string cast throws if that column holds another
							// type or DBNull.
							if (Convert.ToString(V_DataRow_Paramaters["SToSFrom1"]) != "" && Convert.ToString(V_DataRow_Paramaters["SToSFrom1"]) != Convert.ToString(V_DataRow_Paramaters["SToSTo1"]))
							{
								switch ((string)V_DataRow_Paramaters["SToSTo1"])
								{
									case "Code1":
										Code1Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code2":
										Code2Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code3":
										Region = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code4":
										Code4Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code5":
										Code5Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code6":
										Code6Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code7":
										Code7Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
								}
							}
							// Second mapping, applied after the first, so it wins when both target
							// the same slot. Code values are not cleared between lines, so a slot
							// keeps the last value copied into it.
							if (Convert.ToString(V_DataRow_Paramaters["SToSFrom2"]) != "" && Convert.ToString(V_DataRow_Paramaters["SToSFrom2"]) != Convert.ToString(V_DataRow_Paramaters["SToSTo2"]))
							{
								switch ((string)V_DataRow_Paramaters["SToSTo2"])
								{
									case "Code1":
										Code1Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code2":
										Code2Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code3":
										Region = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code4":
										Code4Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code5":
										Code5Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code6":
										Code6Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code7":
										Code7Value = (string)resLinesBuying[ii][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
								}
							}
							// Lines use the header's form type as their document type, except VAT
							// rows, which are written with document type 0.
							int DocumentType = EformType;
							if ((int)resLinesBuying[ii]["RowId"] == 4 || (int)resLinesBuying[ii]["RowId"] == 5 || (int)resLinesBuying[ii]["RowId"] == 6 || (int)resLinesBuying[ii]["RowId"] == 7 )
							{
								DocumentType = 0;
							}
							// When an e-invoice number was issued, the original invoice number
							// inside the remark is replaced by the new one, and that remark is
							// also passed as the second text argument.
							string htlRemarckAcc = (string)resLinesBuying[ii]["Remark"];
							if (eInvoice > 0)
							{
								htlRemarckAcc = htlRemarckAcc.Replace((string)resLinesBuying[ii]["InvoiceNo"], newInvoiceNo);
							}
							string VatExc = "";
							if (eInvoice == 1)
							{
								VatExc = htlRemarckAcc;
							}
							// The rate is the local total divided by the currency total, rounded
							// to 6 places; for example, 300 local over 10 currency gives 30. A
							// zero currency total leaves the rate at 0 and avoids dividing by
							// zero.
							decimal curCRate = 0;
							if (((decimal)resLinesBuying[ii]["DebitCurr"] + (decimal)resLinesBuying[ii]["CreditCurr"]) > 0)
							{
								curCRate = System.Math.Round(((decimal)resLinesBuying[ii]["Debit"] + (decimal)resLinesBuying[ii]["Credit"]) / ((decimal)resLinesBuying[ii]["DebitCurr"] + (decimal)resLinesBuying[ii]["CreditCurr"]), 6);
							}
							accTransId = do_Insert_AccountingTrans(newconn, mytrans, AccOwnerId, 0, htlRemarckAcc, VatExc, (decimal)resLinesBuying[ii]["Debit"]
																		, (decimal)resLinesBuying[ii]["Credit"], (string)resLinesBuying[ii]["Currency"], curCRate
																		, (decimal)resLinesBuying[ii]["DebitCurr"], (decimal)resLinesBuying[ii]["CreditCurr"], (string)resLinesBuying[ii]["InvoiceNo"]
																		, DocumentType, Code1Value, Code2Value, Region, Code4Value, Code5Value, Code6Value, Code7Value
																		, "", (string)resLinesBuying[ii]["Code9"], "RenlatorAgency", 0, (int)resLinesBuying[ii]["Code12"], 0, (int)resLinesBuying[ii]["CostCenter"], 0
																		, (string)resLinesBuying[ii]["Company"], DeleteDate, "", (string)resLinesBuying[ii]["AccCode"]
																		, (string)V_DataRow_Paramaters["AuthBCode"], Quantity, UnitPrice, (int)resLinesBuying[ii]["VatRatio"]
																		, 0, 0, CurrUnitPrice, VatInc, CVatLocal, CVatCurr
																		, 0, ActionType, CurrentOwnerId, virement, 0, "", 0, (DateTime)resLinesBuying[ii]["FicheDate"], 0, 0
																		, 0, (DateTime)resLinesBuying[ii]["CInDate"], (DateTime)resLinesBuying[ii]["COutDate"], "A", EInvUnit, OwPayType, OwDocument, OwDocumentTypeCode, OwDocumentDate); //Transfered Accounting Transid
							resLinesBuying[ii]["AccTransId"] = accTransId;
					}
					// The sale mirror is written only when BuyToSaleTransfer is 1, pending rows
					// exist and this group's summed LocalAmount is positive, so return groups with
					// negative totals skip it.
					if ((int)V_DataRow_Paramaters["BuyToSaleTransfer"] == 1 && V_DataTable_NotTransfered.Rows.Count > 0 && Convert.ToDecimal(result.LocalAmount) > 0)
					{
						if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0)
						{
							V_TransferType_Selling = "BuyingToSale Invoice";
						}
						else
						{
							V_TransferType_Selling = "BuyingToSale Fiche";
						}
						// Switches the fiche code to OwnerCodeS; because the variable is shared,
						// the next group's buying header also starts from this value.
						FicheCode = (string)V_DataRow_Paramaters["OwnerCodeS"];
						getidCommandSale.Transaction = mytrans;
						// Reads the sale fiche number now; the matching increment runs only after
						// every sale line is written, within the same transaction.
						SaleFicheNo = Convert.ToInt32(getidCommandSale.ExecuteScalar());

						// The hotel filter is dropped in cost mode. Unlike the buying lookups,
						// FicheDate here is compared with the full string form of InvoiceDate
						// rather than its first 10 characters.
						string SelHotel = P_TransferCost == 1 ? "" : " And Hotel = '" + result.Hotel.Replace("'", "''") + "'";
						CurrLocal = (decimal)AccFiche.Compute("Sum(Debit)", "TransferType='" + V_TransferType_Selling + "' And InvoiceNo = '" + result.InvoiceNo + "'" + SelHotel + " And FicheDate = '" + result.InvoiceDate.ToString() + "'");
						DataRow[] resLinesSelling = AccFiche.Select("TransferType='" + V_TransferType_Selling + "' And InvoiceNo = '" + result.InvoiceNo + "'" + SelHotel + " And FicheDate = '" + result.InvoiceDate.ToString() + "'");
						// OrderNo 1 lines of the same invoice provide the VAT amounts that are
						// attached to the OrderNo 0 and OrderNo 2 sale lines.
						DataRow[] newrowsSelling = AccFiche.Select("OrderNo = 1 And InvoiceNo = '" + result.InvoiceNo + "'" + SelHotel + " And FicheDate = '" + result.InvoiceDate.ToString() + "'");

						if ((int)V_DataRow_Paramaters["DestinationUse"] == 1)
						{
							var newrowsHotelParamDestSel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + result.Hotel.Replace("'", "''") + "'");
							if (newrowsHotelParamDestSel.Length > 0)
							{
								FicheCode = Convert.IsDBNull(newrowsHotelParamDestSel[0]["Destination"]) ? "" : (string)newrowsHotelParamDestSel[0]["Destination"];
							}
						}
						// Sale header with the sale fiche number, AuthSCode, an empty remark and
						// AccOwnerId, which ties it to the buying header.
						SaleOwnerId = do_Insert_AccountingOwner(newconn, mytrans, result.InvoiceDate, 3, SaleFicheNo, (string)resLinesBuying[0]["Company"], FicheCode, OwnerCode, "RenlatorAgency", "", 0, CurrLocal, DateTime.Now.Date, V_UserCode,
						DeleteDate, "", (string)V_DataRow_Paramaters["AuthSCode"], "", 0, "", DateTime.Now.Date, AccOwnerId, result.InvoiceNo);
						// These are reset once for the sale pass, not per line, so once one sale
						// line is an e-invoice, eInvoice stays 1 for the remaining lines.
						ActionType = 0;
						EformType = 0;
						eInvoice = 0;
						for (int iEg = 0; iEg < resLinesSelling.Length; iEg++)
						{
							resLinesSelling[iEg]["AccOwnerId"] = SaleOwnerId;
							decimal CVatLocal = 0;
							decimal CVatCurr = 0;
							// VAT comes from the first OrderNo 1 line; for example, Debit 18 and
							// Credit 0 there give CVatLocal 18. A line whose own Vat is 0 is
							// forced back to zero.
							if ((int)resLinesSelling[iEg]["OrderNo"] == 2 || (int)resLinesSelling[iEg]["OrderNo"] == 0)
							{
								if (newrowsSelling.Length > 0)
								{
									CVatLocal = (decimal)newrowsSelling[0]["Debit"] + (decimal)newrowsSelling[0]["Credit"];
									CVatCurr = (decimal)newrowsSelling[0]["DebitCurr"] + (decimal)newrowsSelling[0]["CreditCurr"];
								}
								else
								{
									CVatLocal = 0;
									CVatCurr = 0;
								}
							}
							if ((decimal)resLinesSelling[iEg]["Vat"] == 0)
							{
								CVatLocal = 0;
								CVatCurr = 0;
							}
							newInvoiceNo = (string)resLinesSelling[iEg]["InvoiceNo"];
							ProfilType = 0;
							EInvUnit = "";
							// Each sale line's account is checked for e-invoicing; when it
							// qualifies, a new invoice number replaces the original in both the
							// current owner and the remark.
							SqlCommand cmdEInvoiceS = GenericDataAccess.SqlCreateCommand(P_ConnStr);
							cmdEInvoiceS.CommandText = "Select top 1 EInvoice,Isnull(ProfilType,0) as ProfilType From Accounting Where Code=@Code";
							cmdEInvoiceS.Parameters.Add("Code", SqlDbType.VarChar).Value = (string)resLinesSelling[iEg]["AccCode"];
							DataTable dtEInvoiceS = GenericDataAccess.ExecuteSelectCommand(cmdEInvoiceS);
							cmdEInvoiceS.Parameters.Clear();
							string htlRemarckSelAcc = (string)resLinesSelling[iEg]["Remark"];
							if (dtEInvoiceS.Rows.Count > 0)
							{
								if (Convert.ToInt32(dtEInvoiceS.Rows[0]["EInvoice"]) == 1)
								{
									newInvoiceNo = Get_EInvoiceNo(cmdEInvoiceS, 0, 1, (string)resLinesSelling[iEg]["Company"], (DateTime)resLinesSelling[iEg]["FicheDate"]);
									eInvoice = 1;
									ProfilType = (int)dtEInvoiceS.Rows[0]["ProfilType"];
									cmdEInvoiceS.CommandText = "Select Top 1 Unit From EInvUnitType Where DefaultUnit=1";
									DataTable dtEinvUnitS = GenericDataAccess.ExecuteSelectCommand(cmdEInvoiceS);
									if (dtEinvUnitS.Rows.Count > 0)
									{
										EInvUnit = Convert.ToString(dtEinvUnitS.Rows[0]["Unit"]);
									}
									if (eInvoice > 0)
									{
										htlRemarckSelAcc = htlRemarckSelAcc.Replace((string)resLinesSelling[iEg]["InvoiceNo"], newInvoiceNo);
									}
								}
							}
							// Sale current owners, with form type 1, are created only for OrderNo
							// 2 lines in invoice mode.
							if ((int)resLinesSelling[iEg]["OrderNo"] == 2)
							{
								if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0)
								{
									CurrentOwnerId = do_Insert_CurrentOwner(newconn, mytrans, (DateTime)resLinesSelling[iEg]["FicheDate"], 1, newInvoiceNo, (string)resLinesSelling[iEg]["AccCode"], FicheCode, OwnerCode, "RenlatorAgency", "", 0, (decimal)resLinesSelling[iEg]["Debit"] + (decimal)resLinesSelling[iEg]["Credit"], DateTime.Now.Date, V_UserCode, "", (string)V_DataRow_Paramaters["AuthSCode"], (string)resLinesSelling[iEg]["Company"], SaleOwnerId, "", DateTime.Now.Date, "", "A", 0, "", 0, "0", (decimal)resLinesSelling[iEg]["DebitCurr"] + (decimal)resLinesSelling[iEg]["CreditCurr"], (string)resLinesSelling[iEg]["Currency"], eInvoice, ProfilType, OwDocumentTypeCode, OwDocumentDate); //Sale Invoice Generation
								}
							}
							// In fiche mode ActionType and EformType stay 0 for every sale line.
							if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0)
							{
								ActionType = (int)resLinesSelling[iEg]["OrderNo"];
								EformType = 1;
							}
							if ((int)resLinesSelling[iEg]["OrderNo"] == 0)
							{
								Quantity = 1;
								UnitPrice = (decimal)resLinesSelling[iEg]["Debit"] + (decimal)resLinesSelling[iEg]["Credit"];
								CurrUnitPrice = (decimal)resLinesSelling[iEg]["DebitCurr"] + (decimal)resLinesSelling[iEg]["CreditCurr"];
							}
							else
							{
								Quantity = 0;
								UnitPrice = 0;
								CurrUnitPrice = 0;
							}
							if ((int)V_DataRow_Paramaters["UseRegion"] == 0)
							{
								Region = Convert.ToString(resLinesSelling[iEg]["Code3"]);
							}
							//Defining Code's
							if (Convert.ToString(V_DataRow_Paramaters["SToSFrom1"]) != "" && Convert.ToString(V_DataRow_Paramaters["SToSFrom1"]) != Convert.ToString(V_DataRow_Paramaters["SToSTo1"]))
							{
								switch ((string)V_DataRow_Paramaters["SToSTo1"])
								{
									case "Code1":
										Code1Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code2":
										Code2Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code3":
										Region = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code4":
										Code4Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code5":
										Code5Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code6":
										Code6Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
									case "Code7":
										Code7Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom1"]];
										break;
								}
							}
							if (Convert.ToString(V_DataRow_Paramaters["SToSFrom2"]) != "" && Convert.ToString(V_DataRow_Paramaters["SToSFrom2"]) != Convert.ToString(V_DataRow_Paramaters["SToSTo2"]))
							{
								switch ((string)V_DataRow_Paramaters["SToSTo2"])
								{
									case "Code1":
										Code1Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code2":
										Code2Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code3":
										Region = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code4":
										Code4Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code5":
										Code5Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code6":
										Code6Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
									case "Code7":
										Code7Value = (string)resLinesSelling[iEg][(string)V_DataRow_Paramaters["SToSFrom2"]];
										break;
								}
							}
							// Sale lines use the row's own Rate and pass the row's FormType where
							// buying lines pass the computed virement flag.
							accTransId = do_Insert_AccountingTrans(newconn, mytrans, SaleOwnerId, 0, htlRemarckSelAcc, "", (decimal)resLinesSelling[iEg]["Debit"]
																		, (decimal)resLinesSelling[iEg]["Credit"], (string)resLinesSelling[iEg]["Currency"], (decimal)resLinesSelling[iEg]["Rate"]
																		, (decimal)resLinesSelling[iEg]["DebitCurr"], (decimal)resLinesSelling[iEg]["CreditCurr"], (string)resLinesSelling[iEg]["InvoiceNo"]
																		, EformType, Code1Value, Code2Value, Region, Code4Value, Code5Value, Code6Value, Code7Value
																		, "", (string)resLinesSelling[iEg]["Code9"], "RenlatorAgency", 0, (int)resLinesSelling[iEg]["Code12"], 0, (int)resLinesSelling[iEg]["CostCenter"], 0
																		, (string)resLinesSelling[iEg]["Company"], DeleteDate, "", (string)resLinesSelling[iEg]["AccCode"]
																		, (string)V_DataRow_Paramaters["AuthSCode"], Quantity, UnitPrice, (int)resLinesSelling[iEg]["VatRatio"]
																		, 0, 0, CurrUnitPrice, VatInc, CVatLocal, CVatCurr
																		, 0, ActionType, CurrentOwnerId, (int)resLinesSelling[iEg]["FormType"], 0, "", 0, (DateTime)resLinesSelling[iEg]["FicheDate"], 0, 0
																		, 0, (DateTime)resLinesSelling[iEg]["CInDate"], (DateTime)resLinesSelling[iEg]["COutDate"], "A", EInvUnit, OwPayType, OwDocument, OwDocumentTypeCode, OwDocumentDate); //Transfered Accounting Transid
							resLinesSelling[iEg]["AccTransId"] = accTransId;
						}
						// The sale counter is advanced only here, after all sale lines; a rollback
						// undoes it together with everything else.
						getidCommandupdSale.Transaction = mytrans;
						getidCommandupdSale.ExecuteNonQuery();
					}
					//Recalculation For Card
					string formType = "0";
					// The three blocks below refresh the sale, main and virement headers in that
					// order. Each reads the document fields of one of its lines and sets the
					// header Total to the sum of Debit over its lines; for example, lines with
					// Debit 100, 50 and 0 give Total 150. When a read finds no line, the values
					// from the previous block are reused.
					string docType = "0";
					string doc = "";
					string docCode = "0";
					string payType = "0";
					string docNo = "";
					DateTime DocDate = new DateTime(1900, 1, 1);
					if (SaleOwnerId > 0)
					{
						cmd2.CommandText = "Select Top 1 Isnull(DocumentNo,'') as DocumentNo, Isnull(FormType,0) as FormType,DocumentType,Document,DocumentTypeCode,PayType,Isnull(DocumentDate,'01.01.1900') as DocumentDate from AccountingTrans Where AccOwnerId=@RecId ";
						cmd2.Parameters.Clear();
						cmd2.Parameters.Add("RecId", SqlDbType.Int).Value = SaleOwnerId;
						// cmd2 still carries the group transaction, so this read sees the lines
						// written earlier in that transaction.
						DataTable dtPay = GenericDataAccess.ExecuteSelectCommandTransection(cmd2);
						if (dtPay.Rows.Count > 0)
						{
							formType = Convert.ToString(dtPay.Rows[0]["FormType"]).Trim();
							docType = Convert.ToString(dtPay.Rows[0]["DocumentType"]).Trim();
							doc = Convert.ToString(dtPay.Rows[0]["Document"]).Trim();
							docCode = Convert.ToString(dtPay.Rows[0]["DocumentTypeCode"]).Trim();
							payType = Convert.ToString(dtPay.Rows[0]["PayType"]).Trim();
							DocDate = Convert.ToDateTime(dtPay.Rows[0]["DocumentDate"]);
							docNo = Convert.ToString(dtPay.Rows[0]["DocumentNo"]).Trim();
						}
						cmd2.CommandText = "Update AccountingOwner Set Total =(select Sum(Debit) from AccountingTrans with (nolock)  Where AccOwnerId=@RecId)  ,OwFormType=@OwFormType ,OwDocumentType=@OwDocumentType ,OwDocument=@OwDocument ,OwDocumentTypeCode=@OwDocumentTypeCode ,OwPayType=@OwPayType ,OwDocumentDate=@DocumentDate  ,DocumentNo =@DocumentNo Where RecId=@RecId";
						cmd2.Parameters.Clear();
						cmd2.Parameters.Add("RecId", SqlDbType.Int).Value = SaleOwnerId;
						cmd2.Parameters.Add("DocumentDate", SqlDbType.DateTime).Value = DocDate;
						cmd2.Parameters.Add("OwFormType", SqlDbType.VarChar).Value = formType;
						cmd2.Parameters.Add("OwDocumentType", SqlDbType.VarChar).Value = docType;
						cmd2.Parameters.Add("OwDocument", SqlDbType.VarChar).Value = doc;
						cmd2.Parameters.Add("OwDocumentTypeCode", SqlDbType.VarChar).Value = docCode;
						cmd2.Parameters.Add("OwPayType", SqlDbType.VarChar).Value = payType;
						cmd2.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = docNo;
						cmd2.ExecuteNonQuery();
					}
					// Same refresh for the main buying header.
					if (AccOwnerId > 0)
					{
						cmd2.CommandText = "Select Top 1 Isnull(DocumentNo,'') as DocumentNo, Isnull(FormType,0) as FormType,DocumentType,Document,DocumentTypeCode,PayType,Isnull(DocumentDate,'01.01.1900') as DocumentDate from AccountingTrans Where AccOwnerId=@RecId ";
						cmd2.Parameters.Clear();
						cmd2.Parameters.Add("RecId", SqlDbType.Int).Value = AccOwnerId;
						DataTable dtPay = GenericDataAccess.ExecuteSelectCommandTransection(cmd2);
						if (dtPay.Rows.Count > 0)
						{
							formType = Convert.ToString(dtPay.Rows[0]["FormType"]).Trim();
							docType = Convert.ToString(dtPay.Rows[0]["DocumentType"]).Trim();
							doc = Convert.ToString(dtPay.Rows[0]["Document"]).Trim();
							docCode = Convert.ToString(dtPay.Rows[0]["DocumentTypeCode"]).Trim();
							payType = Convert.ToString(dtPay.Rows[0]["PayType"]).Trim();
							DocDate = Convert.ToDateTime(dtPay.Rows[0]["DocumentDate"]);
							docNo = Convert.ToString(dtPay.Rows[0]["DocumentNo"]).Trim();
						}
						cmd2.CommandText = "Update AccountingOwner Set Total =(select Sum(Debit) from AccountingTrans with (nolock)  Where AccOwnerId=@RecId)  ,OwFormType=@OwFormType ,OwDocumentType=@OwDocumentType ,OwDocument=@OwDocument ,OwDocumentTypeCode=@OwDocumentTypeCode ,OwPayType=@OwPayType ,OwDocumentDate=@DocumentDate  ,DocumentNo =@DocumentNo Where RecId=@RecId";
						cmd2.Parameters.Clear();
						cmd2.Parameters.Add("RecId", SqlDbType.Int).Value = AccOwnerId;
						cmd2.Parameters.Add("DocumentDate", SqlDbType.DateTime).Value = DocDate;
						cmd2.Parameters.Add("OwFormType", SqlDbType.VarChar).Value = formType;
						cmd2.Parameters.Add("OwDocumentType", SqlDbType.VarChar).Value = docType;
						cmd2.Parameters.Add("OwDocument", SqlDbType.VarChar).Value = doc;
						cmd2.Parameters.Add("OwDocumentTypeCode", SqlDbType.VarChar).Value = docCode;
						cmd2.Parameters.Add("OwPayType", SqlDbType.VarChar).Value = payType;
						cmd2.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = docNo;
						cmd2.ExecuteNonQuery();
					}
					// Same refresh for the virement header.
					if (VirementOwnerId > 0)
					{
						cmd2.CommandText = "Select Top 1 Isnull(DocumentNo,'') as DocumentNo, Isnull(FormType,0) as FormType,DocumentType,Document,DocumentTypeCode,PayType,Isnull(DocumentDate,'01.01.1900') as DocumentDate from AccountingTrans Where AccOwnerId=@RecId ";
						cmd2.Parameters.Clear();
						cmd2.Parameters.Add("RecId", SqlDbType.Int).Value = VirementOwnerId;
						DataTable dtPay = GenericDataAccess.ExecuteSelectCommandTransection(cmd2);
						if (dtPay.Rows.Count > 0)
						{
							formType = Convert.ToString(dtPay.Rows[0]["FormType"]).Trim();
							docType = Convert.ToString(dtPay.Rows[0]["DocumentType"]).Trim();
							doc = Convert.ToString(dtPay.Rows[0]["Document"]).Trim();
							docCode = Convert.ToString(dtPay.Rows[0]["DocumentTypeCode"]).Trim();
							payType = Convert.ToString(dtPay.Rows[0]["PayType"]).Trim();
							DocDate = Convert.ToDateTime(dtPay.Rows[0]["DocumentDate"]);
							docNo = Convert.ToString(dtPay.Rows[0]["DocumentNo"]).Trim();
						}
						cmd2.CommandText = "Update AccountingOwner Set Total =(select Sum(Debit) from AccountingTrans with (nolock)  Where AccOwnerId=@RecId)  ,OwFormType=@OwFormType ,OwDocumentType=@OwDocumentType ,OwDocument=@OwDocument ,OwDocumentTypeCode=@OwDocumentTypeCode ,OwPayType=@OwPayType ,OwDocumentDate=@DocumentDate  ,DocumentNo =@DocumentNo Where RecId=@RecId";
						cmd2.Parameters.Clear();
						cmd2.Parameters.Add("RecId", SqlDbType.Int).Value = VirementOwnerId;
						cmd2.Parameters.Add("DocumentDate", SqlDbType.DateTime).Value = DocDate;
						cmd2.Parameters.Add("OwFormType", SqlDbType.VarChar).Value = formType;
						cmd2.Parameters.Add("OwDocumentType", SqlDbType.VarChar).Value = docType;
						cmd2.Parameters.Add("OwDocument", SqlDbType.VarChar).Value = doc;
						cmd2.Parameters.Add("OwDocumentTypeCode", SqlDbType.VarChar).Value = docCode;
						cmd2.Parameters.Add("OwPayType", SqlDbType.VarChar).Value = payType;
						cmd2.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = docNo;
						cmd2.ExecuteNonQuery();
					}
				}
				catch (Exception er)
				{
					// Rolls back this group's headers, lines and counter increments, records the
					// exception text, and returns without touching the agency database.
					mytrans.Rollback();
					V_Error = true;
					transmessage = er.ToString();
					ResultMessage resm = new ResultMessage();
					resm.ficheNo = "0";
					resm.resType = 3;
					resm.resDescription = "Aktarım Hatası";
					resm.message = "Aktarım İşleminde Bir Hatayla Karşılaşıldı " + er.Message;
					omess.Add(resm);
					newconn.Close();
					SejConn.Close();
					return;
				}
				//Updating Sejour Table
				mytrans2 = SejConn.BeginTransaction(IsolationLevel.ReadCommitted);
				// Agency-side transaction; the accounting transaction stays open until this update
				// succeeds, so both are committed together at the end.
				SqlCommand sejcommand = SejConn.CreateCommand();
				sejcommand.Connection = SejConn;
				sejcommand.Transaction = mytrans2;
				try
				{
					//Updating Table According to Business Case(Control Case Or Not)
					if (P_TransferCost == 1)
					{
						// Marks matching InvoiceMatch rows as integrated: it sets InvoiceNo to
						// newInvoiceNo (the e-invoice number if one was issued), AccInt to 1 and
						// AccIntNo to the buying fiche number, limited to locked control rows of
						// this invoice number and date. Cost mode matches across all hotels.
						sejcommand.CommandText = "Update InvoiceMatch set InvoiceNo=@FatNo,AccInt = 1,AccIntNo=@AccIntNo Where InvoiceMatch.RecId In(Select InvoiceMatch.RecId From InvoiceMatch  Left Outer Join InvoiceCalcControl on InvoiceCalcControl.RecId=InvoiceMatch.InvoiceControlId  left outer join ReservationDetail on InvoiceCalcCOntrol.ResDetailId = ReservationDetail.RecId  Left outer Join Hotel on Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end=Hotel.RecId  Where InvoiceMatch.InvoiceNo = @InvoiceNo and InvoiceMatch.InvoiceDate=@InvoiceDate  and InvoiceCalcControl.Lock =1";
						// A return group (EformType 4) updates only negative amounts, all other
						// groups only non-negative ones. The buy-to-sale block resets EformType to
						// 0 or 1, so after that block the non-negative filter is used.
						if (EformType == 4)
						{
							sejcommand.CommandText = sejcommand.CommandText + " and InvoiceMatch.LocalAmount<0";
						}
						else
						{
							sejcommand.CommandText = sejcommand.CommandText + " and InvoiceMatch.LocalAmount>=0";
						}
						sejcommand.CommandText = sejcommand.CommandText + ") ";
						sejcommand.Parameters.Clear();
						sejcommand.Parameters.Add("AccIntNo", SqlDbType.Int).Value = FicheNo;
						sejcommand.Parameters.Add("InvoiceNo", SqlDbType.VarChar).Value = result.InvoiceNo;
						sejcommand.Parameters.Add("FatNo", SqlDbType.VarChar).Value = newInvoiceNo;
						sejcommand.Parameters.Add("Hotel", SqlDbType.VarChar).Value = result.Hotel;
						sejcommand.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = result.InvoiceDate;
					}
					else
					{
						// Hotel filter: the hotel is taken from BuyHotelId when BuyInvoiceHotel is
						// 1, otherwise from HotelId.
						sejcommand.CommandText = "Update InvoiceMatch set InvoiceNo=@FatNo,AccInt = 1,AccIntNo=@AccIntNo Where InvoiceMatch.RecId In(Select InvoiceMatch.RecId From InvoiceMatch  Left Outer Join InvoiceCalcControl on InvoiceCalcControl.RecId=InvoiceMatch.InvoiceControlId  left outer join ReservationDetail on InvoiceCalcCOntrol.ResDetailId = ReservationDetail.RecId  Left outer Join Hotel on Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end=Hotel.RecId  Where InvoiceMatch.InvoiceNo = @InvoiceNo and InvoiceMatch.InvoiceDate=@InvoiceDate and Hotel.HotelCode=@Hotel  and InvoiceCalcControl.Lock =1";
						if (EformType == 4)
						{
							sejcommand.CommandText = sejcommand.CommandText + " and InvoiceMatch.LocalAmount<0";
						}
						else
						{
							sejcommand.CommandText = sejcommand.CommandText + " and InvoiceMatch.LocalAmount>=0";
						}
						sejcommand.CommandText = sejcommand.CommandText + ") ";
						sejcommand.Parameters.Clear();
						sejcommand.Parameters.Add("AccIntNo", SqlDbType.Int).Value = FicheNo;
						sejcommand.Parameters.Add("InvoiceNo", SqlDbType.VarChar).Value = result.InvoiceNo;
						sejcommand.Parameters.Add("FatNo", SqlDbType.VarChar).Value = newInvoiceNo;
						sejcommand.Parameters.Add("Hotel", SqlDbType.VarChar).Value = result.Hotel;
						sejcommand.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = result.InvoiceDate;
					}
					// The agency commit runs first, then the accounting commit.
					sejcommand.ExecuteNonQuery();
					mytrans2.Commit();
					mytrans.Commit();
				}
				catch (Exception er)
				{
					// A SqlTransaction's Connection becomes null after a commit or rollback, so
					// only transactions still open are rolled back. break ends the run, while
					// earlier groups stay committed.
					if (mytrans2.Connection != null) mytrans2.Rollback();
					if (mytrans.Connection != null) mytrans.Rollback();
					V_Error = true;
					ResultMessage resm = new ResultMessage();
					resm.ficheNo = "0";
					resm.resType = 3;
					resm.resDescription = "Aktarım Hatası";
					resm.message = "Aktarım İşleminde Bir Hatayla Karşılaşıldı " + er.ToString();
					omess.Add(resm);
					break;
				}
			}
			//Closing Connections
			newconn.Close();
			SejConn.Close();
			// Success is reported only when no group failed; V_Error is also set by the other
			// transfer paths of this class.
			if (!V_Error)
			{
				// With more than one pending row a generic completion message is queued. With
				// exactly one, the message carries the last buying fiche number drawn, the stored
				// counter minus 1; for example, a stored 502 reports 501.
				if (V_DataTable_NotTransfered.Rows.Count > 1)
				{
					ResultMessage resm = new ResultMessage();
					resm.ficheNo = "0";
					resm.resType = 0;
					resm.resDescription = "İşlem Tamamlandı";
					resm.message = "Integration Tamamlandı ";
					omess.Add(resm);
					transmessage = "";
				}
				else
				{
					SqlCommand cmdf = newconn.CreateCommand();
					cmdf.Connection = newconn;
					cmdf.CommandText = "Select  top 1 Isnull(BuyStartFicheNo,0)-1 From SAIParameters Where ParameterType='BuyingSale'";
					int fichen = Convert.ToInt32(GenericDataAccess.ExecuteScalar(cmdf));
					ResultMessage resm = new ResultMessage();
					resm.ficheNo = fichen.ToString();
					resm.resType = 0;
					resm.resDescription = "İşlem Tamamlandı";
					resm.message = "Integration Tamamlandı ";
					omess.Add(resm);
				}
				// The in-memory tables are cleared only on success; after an error they keep the
				// AccOwnerId and AccTransId values written back during the run.
				V_DataTable_NotTransfered.Clear();
				V_DataTable_Transfered.Clear();
				AccFiche.Clear();
			}
			else
			{
				// On failure transmessage is replaced with a fixed error text, and the detailed
				// exception stays in the queued message.
				transmessage = "Entegrasyon Hata";
			}
		}
		/// <summary>
		/// Writes each VAT row as an AccountingTrans under the given virement header and stores the
		/// new id back in the row. It runs inside the caller's transaction with document type 0, no
		/// quantity or price, VatInc 1, the invoice date as both line and document date, and
		/// AuthBCode.
		/// </summary>
		private static void WriteVirement(DataRow[] rows, int AccOwnerId, SqlCommand getidCommand, SqlTransaction trans, SqlConnection conn, DateTime InvoiceDate)
		{
			foreach (DataRow row in rows)
			{
				// Writing the header id back lets the in-memory row point to the virement document
				// rather than the main one.
				row["AccOwnerId"] = AccOwnerId;
				decimal curCRate = 0;
				if (((decimal)row["DebitCurr"] + (decimal)row["CreditCurr"]) > 0)
				{
					// Same rate rule as the main lines: local total over currency total rounded to
					// 6 places, or 0 when the currency total is 0.
					curCRate = System.Math.Round(((decimal)row["Debit"] + (decimal)row["Credit"]) / ((decimal)row["DebitCurr"] + (decimal)row["CreditCurr"]), 6);
				}
				// Region comes from Code3 through Convert.ToString, so a DBNull there becomes an
				// empty string instead of throwing.
				row["AccTransId"] = do_Insert_AccountingTrans(conn, trans, AccOwnerId, 0, (string)row["Remark"], "", (decimal)row["Debit"]
															, (decimal)row["Credit"], (string)row["Currency"], curCRate
															, (decimal)row["DebitCurr"], (decimal)row["CreditCurr"], (string)row["InvoiceNo"]
															, 0, "", "", Convert.ToString(row["Code3"]), "", "", "", ""
															, "", (string)row["Code9"], "RenlatorAgency", 0, (int)row["Code12"], 0, (int)row["CostCenter"], 0
															, (string)row["Company"], null, "", (string)row["AccCode"]
															, (string)V_DataRow_Paramaters["AuthBCode"], 0, 0, (int)row["VatRatio"]
															, 0, 0, 0, 1, 0, 0
															, 0, (int)row["OrderNo"], 0, 0, 0, "", 0, InvoiceDate, 0, 0
															, 0, (DateTime)row["CInDate"], (DateTime)row["COutDate"], "A", "", "0", "", "2", InvoiceDate);
			}
		}
	}
}
