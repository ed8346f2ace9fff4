/*
 * Turns locked, untransferred hotel buying invoice rows into accounting entries for one hotel,
 * invoice number and invoice date. do_SejourBuying reads aggregated rows from the agency database
 * into V_DataTable_NotTransfered and can merge early-booking rows. It then fills the shared
 * AccFiche table in two passes: first a hotel entry per invoice row, then expense, VAT,
 * early-booking and advance entries built from each hotel entry. Optional steps then mirror
 * entries as selling entries, switch currencies, set company codes and merge entries that share a
 * key. Blocking problems go to omess with V_Error set, and balance warnings come back in the
 * returned string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
namespace JallaVo
{
    public static partial class Agency2Accounting
    {
        #region Alış Faturaları
        #region Alış Fatura Çalışması

        /// <summary>
        /// Inputs are the P_ fields (hotel code, invoice number, invoice date, P_TransferCost,
        /// connection strings) and the V_DataRow_Paramaters settings. Output is the rebuilt
        /// AccFiche plus the returned warning text. Every early return leaves AccFiche holding only
        /// the entries added up to that point, so callers should check V_Error before using it.
        /// </summary>
        private static string do_SejourBuying()
        {
            // Collects the balance warnings of the early-booking and advance transfers. The
            // Contains checks further down add each message at most once per account code.
            string ErrLog = "";
            // cmdAgencyTemp reads invoice data from the agency database. cmdAccTemp serves the
            // GetAccName lookups on the accounting connection. cmd, created further down, runs the
            // ledger balance queries on the accounting connection.
            SqlCommand cmdAgencyTemp = GenericDataAccess.SqlCreateCommand(P_AgencyConnStr);
            cmdAgencyTemp.Parameters.Clear();
            SqlCommand cmdAccTemp = GenericDataAccess.SqlCreateCommand(P_ConnStr);

            // The outer select regroups the per-detail rows by contract and invoice keys, summing
            // head counts (Yet) and amounts and keeping the highest rate. CInDate, COutDate,
            // PayPercent and AksEarly are grouping keys. Details with different stay dates or a
            // different early-booking packet therefore stay on separate rows.
            cmdAgencyTemp.CommandText = @" select  
                                                         ContRecId, Sum(Yet) as Yet, Sum(AmountEB) as AmountEB, Sum(LocalAmountEB) as LocalAmountEB,  
                                                         TransferType, Hotel, CInDate, Grup1, COutDate, Operator, Currency, Max(Rate) as Rate,  
                                                         InvoiceNo, Sum(LocalAmount) as LocalAmount, Sum(Amount) as Amount,  
                                                         InvoiceDate, Transfer, AccFicheNo, Region, Type, PayPercent,AksEarly 
                                                 from (   
                                                         ";
            // X has one row per reservation detail joined to its invoice match. The two correlated
            // subqueries look on that detail's daily records for a packet of PacketType 1 with
            // BuySale 0. When one is found they give AksEarly 'Y' and its PayPercent; otherwise
            // 'N' and 0. When BuyInvoiceHotel is 1, hotel and operator come from BuyHotelId and
            // BuyOperatorId. Grup1 is a single space, and the EB amounts are zero placeholders
            // that the C# code fills in later.
            cmdAgencyTemp.CommandText += @"select X.*,  ISNULL                           ((SELECT     TOP (1) CASE WHEN isnull(p.PacketType, 0) = 1 THEN 'Y' ELSE 'N' END AS T                               FROM         ResDailyDetail AS rdd LEFT OUTER JOIN                                                     Packet AS p ON p.RecId = rdd.PacketId                               WHERE     (rdd.ResDetailId = RdRecId ) AND (p.PacketType = 1)  and p.BuySale = 0              ), 'N') AS [AksEarly]  ,                          Isnull((SELECT     TOP (1) isnull(p.PayPercent,0)                              FROM         ResDailyDetail AS rdd LEFT OUTER JOIN                                                    Packet AS p ON p.RecId = rdd.PacketId                             WHERE     (rdd.ResDetailId = RdRecId ) AND (p.PacketType = 1) and p.BuySale = 0              ),0) AS paypercent                               from                              (  SELECT     ReservationDetail.RecId as RdRecId,Contract.RecId as ContRecId,Max(InvoiceCalcControl.RecId) as RecId,SUM(ReservationDetail.Adult) AS Yet, 0.00 AS AmountEB, 0.00 AS LocalAmountEB, 'Buying Invoice' AS TransferType,  Hotel.HotelCode as Hotel,  min(ReservationDetail.CheckinDate) AS CInDate, ' ' AS Grup1,Max(ReservationDetail.CheckOutDate) AS COutDate, Operator.OperatorCode AS Operator,  Currency.CurencyCode AS Currency, max(InvoiceMatch.Rate) as Rate, InvoiceMatch.InvoiceNo, SUM(InvoiceMatch.LocalAmount) AS LocalAmount,                        SUM(InvoiceMatch.CurrAmount) AS Amount, InvoiceMatch.InvoiceDate, InvoiceMatch.AccInt AS Transfer, InvoiceMatch.AccIntNo AS AccFicheNo, SubRegion.code as Region,InvoiceMatch.Type   FROM         Hotel INNER JOIN                        ReservationDetail ON Hotel.RecId = Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end  INNER JOIN  Contract on ReservationDetail.BuyInvContractId = Contract.RecId INNER JOIN                        InvoiceCalcControl ON ReservationDetail.RecId = InvoiceCalcControl.ResDetailId INNER JOIN                    Reservation ON ReservationDetail.ReservationId = Reservation.RecId INNER JOIN                        Operator ON Operator.RecId = Case When ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyOperatorId else  Reservation.OperatorId end INNER JOIN                        InvoiceMatch ON InvoiceCalcControl.RecId = InvoiceMatch.InvoiceControlId INNER JOIN                        Currency ON InvoiceMatch.CurrencyId = Currency.RecId INNER JOIN                        Region ON Hotel.Region = Region.RecId AND Hotel.TransferRegion = Region.RecId INNER JOIN                        SubRegion ON Region.SubRegionId = SubRegion.RecId  AND (InvoiceCalcControl.ServiceType = 1) AND (InvoiceCalcControl.BuySale = 0) ";

            // Binding hotel code, invoice number and invoice date as parameters limits the result
            // to the rows of the one invoice given by P_Hotel, P_InvoiceNo and P_InvoiceDate.
            cmdAgencyTemp.CommandText += " And Hotel.HotelCode = @Hotel ";
            cmdAgencyTemp.Parameters.Add("Hotel", SqlDbType.VarChar).Value = P_Hotel;

            cmdAgencyTemp.CommandText += " And InvoiceMatch.InvoiceNo = @InvoiceNo ";
            cmdAgencyTemp.Parameters.Add("InvoiceNo", SqlDbType.VarChar).Value = P_InvoiceNo;

            cmdAgencyTemp.CommandText += " And InvoiceMatch.InvoiceDate = @InvoiceDate ";
            cmdAgencyTemp.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = P_InvoiceDate;

            // P_TransferCost 1 keeps only invoice matches of Type 2, with NULL counted as 0. Any
            // other value keeps every other type. The two modes therefore split an invoice's rows
            // without overlap.
            if (P_TransferCost == 1)
            {
                cmdAgencyTemp.CommandText += " And Isnull(InvoiceMatch.Type,0)=2 ";
            }
            else
            {
                cmdAgencyTemp.CommandText += " And Isnull(InvoiceMatch.Type,0)<>2 ";
            }
            // Only calculation rows with Lock 1 and matches whose AccInt is 0 or NULL qualify, so
            // a nonzero AccInt keeps a match out. ReservationDetail.RecId in the inner GROUP BY is
            // what makes X one row per detail.
            cmdAgencyTemp.CommandText += " and InvoiceCalcControl.Lock =1  and Isnull(InvoiceMatch.AccInt,0)=@AccInt  GROUP BY  Hotel.HotelCode, Operator.OperatorCode,Currency.CurencyCode   ,InvoiceMatch.InvoiceNo,InvoiceMatch.InvoiceDate,SubRegion.Code,InvoiceMatch.AccInt,InvoiceMatch.AccIntno,InvoiceMatch.Type   ,Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end              ,Contract.RecId,  ReservationDetail.BuyInvContractId   ,ReservationDetail.RecId             ) as X  ) as Y  Group by  ContRecId,   TransferType, Hotel, CInDate, Grup1, COutDate, Operator, Currency,   InvoiceNo,   InvoiceDate, Transfer, AccFicheNo, Region, Type,PayPercent,AksEarly ";

            cmdAgencyTemp.Parameters.Add("AccInt", SqlDbType.Int).Value = 0;

            // The result goes into the shared V_DataTable_NotTransfered. It is edited in place
            // below and read again at the end for the BuyToSaleTransfer total. Rate and AksEarly
            // are made writable because the code below writes to them.
            V_DataTable_NotTransfered = GenericDataAccess.ExecuteSelectCommand(cmdAgencyTemp);
            V_DataTable_NotTransfered.Columns["Rate"].ReadOnly = false;
            V_DataTable_NotTransfered.Columns["AksEarly"].ReadOnly = false;
            foreach (DataRow drd1 in V_DataTable_NotTransfered.Rows)
            {
                // The SQL Max(Rate) is replaced by the effective rate LocalAmount / Amount, e.g.
                // 3000 / 100 = 30. A zero Amount uses divisor 1, so the rate then equals
                // LocalAmount. The later currency conversions start from this derived Rate.
                drd1["Rate"] = Convert.ToDecimal(drd1["LocalAmount"]) / (Convert.ToDecimal(drd1["Amount"]) == 0 ? 1 : Convert.ToDecimal(drd1["Amount"]));
                // YTL is rewritten to TL before any lookup. The Curr filters on SIHotelCodes and
                // the other code tables below therefore see TL for these rows.
                if ((string)drd1["Currency"] == "YTL")
                {
                    drd1["Currency"] = "TL";
                }
            }

            // Per-group accumulators for the early-booking merge. IncExp* gather the full amounts
            // of a group, and EBSejour* gather the part that counts as early booking.
            decimal EBSejourAmount = 0;
            decimal EBSejourLocalAmount = 0;
            decimal IncExpAmount = 0;
            decimal IncExpLocalAmount = 0;
            // The merge runs only when UseHotelEb is nonzero and this is not a transfer-cost run.
            // It walks a copy because rows are removed from V_DataTable_NotTransfered itself, and
            // removing rows from a collection while enumerating it with foreach throws.
            if (Convert.ToInt32(V_DataRow_Paramaters["UseHotelEb"]) != 0 && Convert.ToBoolean(P_TransferCost) == false)
            {
                DataTable dtReservationExtra = V_DataTable_NotTransfered.Copy();
                foreach (DataRow dRowResExt in dtReservationExtra.Rows)
                {
                    EBSejourAmount = 0;
                    EBSejourLocalAmount = 0;
                    IncExpAmount = 0;
                    IncExpLocalAmount = 0;
                    // Rows are grouped by invoice date, invoice number, hotel, operator, Type and
                    // AksEarly. Contract, currency and stay dates are not in this key, so rows
                    // that the SQL kept apart on those columns are combined here. A copy row whose
                    // group was already merged finds only the surviving row and goes through the
                    // single-row branch.
                    DataRow[] drlRowsEB = V_DataTable_NotTransfered.Select("InvoiceDate = '" + (DateTime)dRowResExt["InvoiceDate"] + "' And InvoiceNo = '" + (string)dRowResExt["InvoiceNo"] + "' And Hotel = '" + Convert.ToString(dRowResExt["Hotel"]).Replace("'", "''") + "'And Operator = '" + (string)dRowResExt["Operator"] + "' and Type = " + Convert.ToString(dRowResExt["Type"]) + " and AksEarly='" + dRowResExt["AksEarly"] + "'");

                    if (drlRowsEB.Length > 0)
                    {
                        if (drlRowsEB.Length > 1)
                        {
                            for (int i = 0; i < drlRowsEB.Length; i++)
                            {
                                int EBSejourHotel = -1;
                                // Each row's hotel and currency need an SIHotelCodes entry. A row
                                // counts as early booking when its AksEarly is 'Y' or the hotel's
                                // EBSejour is 2 or 3, and Type is 0. Type is part of the group
                                // key, so reading it from the first row gives the same value as
                                // each row. Example: rows with Amount 100 and 50 at a hotel with
                                // EBSejour 2 and Type 0 give IncExpAmount 150 and EBSejourAmount
                                // 150.
                                DataRow[] drlHotel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Convert.ToString(drlRowsEB[i]["Hotel"]).Replace("'", "''") + "' And Curr='" + drlRowsEB[i]["Currency"] + "'");
                                if (drlHotel.Length > 0)
                                {
                                    EBSejourHotel = Convert.ToInt32(drlHotel[0]["EBSejour"]);
                                    IncExpAmount += Convert.ToDecimal(drlRowsEB[i]["Amount"]);
                                    IncExpLocalAmount += Convert.ToDecimal(drlRowsEB[i]["LocalAmount"]);
                                    if ((Convert.ToString(drlRowsEB[i]["AksEarly"]) == "Y" || EBSejourHotel == 2 || EBSejourHotel == 3) && (byte)drlRowsEB[0]["Type"] == 0)
                                    {
                                        EBSejourAmount += Convert.ToDecimal(drlRowsEB[i]["Amount"]);
                                        EBSejourLocalAmount += Convert.ToDecimal(drlRowsEB[i]["LocalAmount"]);
                                    }

                                }
                                else
                                {
                                    // A missing hotel definition is logged to omess and sets
                                    // V_Error, but the loop goes on. That row's amounts are left
                                    // out of the sums. Unless it is the first row, the removal
                                    // below still drops it.
                                    ResultMessage rm = new ResultMessage();
                                    rm.ficheNo = "0";
                                    rm.resType = 7;
                                    rm.resDescription = "Tanım Kontrol";
                                    rm.message = @"Hotel Hesap Kodu Bulunamadı..." + Convert.ToString(drlRowsEB[i]["Hotel"]) + " Dvz Cinsi :" + Convert.ToString(drlRowsEB[i]["Currency"]);
                                    omess.Add(rm);
                                    V_Error = true;
                                }
                            }

                            // The first row of the group receives the group totals and the EB
                            // totals. In the example above it ends with Amount 150 and AmountEB
                            // 150, and the local columns are handled the same way.
                            drlRowsEB[0].Table.Columns["Amount"].ReadOnly = false;
                            drlRowsEB[0].Table.Columns["LocalAmount"].ReadOnly = false;

                            drlRowsEB[0]["Amount"] = IncExpAmount;
                            drlRowsEB[0]["LocalAmount"] = IncExpLocalAmount;
                            drlRowsEB[0].Table.Columns["AmountEB"].ReadOnly = false;
                            drlRowsEB[0].Table.Columns["LocalAmountEB"].ReadOnly = false;
                            drlRowsEB[0]["AmountEB"] = EBSejourAmount;
                            drlRowsEB[0]["AksEarly"] = Convert.ToString(drlRowsEB[0]["AksEarly"]);
                            drlRowsEB[0]["LocalAmountEB"] = EBSejourLocalAmount;

                            // Removing from index 1 upward leaves the first row as the only row of
                            // its group. The select ran on the live table, so the removed rows are
                            // gone from V_DataTable_NotTransfered before the posting loop reads
                            // it.
                            for (int i = 1; i < drlRowsEB.Length; i++)
                            {
                                V_DataTable_NotTransfered.Rows.Remove(drlRowsEB[i]);
                            }

                        }
                        else
                        {
                            // With a single row, a missing hotel definition ends the whole method
                            // at once, unlike the several-row branch above.
                            DataRow[] drlHotel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Convert.ToString(drlRowsEB[0]["Hotel"]).Replace("'", "''") + "' And Curr='" + drlRowsEB[0]["Currency"] + "'");
                            if (drlHotel.Length == 0)
                            {
                                ResultMessage rm = new ResultMessage();
                                rm.ficheNo = "0";
                                rm.resType = 7;
                                rm.resDescription = "Tanım Kontrol";
                                rm.message = @"Hotel Hesap Kodu Bulunamadı..." + Convert.ToString(drlRowsEB[0]["Hotel"]) + " Dvz Cinsi :" + Convert.ToString(drlRowsEB[0]["Currency"]);
                                omess.Add(rm);
                                V_Error = true;
                                return ErrLog;
                            }
                            int EBSejourHotel = 0;
                            // EBSejour is read with a direct int cast. NULL gives 0, and any
                            // exception in this read is swallowed, leaving 0. In that case only
                            // AksEarly 'Y' can qualify the row for EB.
                            try
                            {
                                EBSejourHotel = Convert.IsDBNull(drlHotel[0]["EBSejour"]) ? 0 : (int)drlHotel[0]["EBSejour"];
                            }
                            catch
                            {
                            }
                            // When the row qualifies and Type is 0, its full amounts become its EB
                            // amounts. Otherwise AmountEB and LocalAmountEB keep the zeros from
                            // the SQL.
                            if ((drlRowsEB[0]["AksEarly"].ToString() == "Y" || EBSejourHotel == 2 || EBSejourHotel == 3) && (byte)drlRowsEB[0]["Type"] == 0)
                            {
                                EBSejourAmount = Convert.ToDecimal(drlRowsEB[0]["Amount"]);
                                EBSejourLocalAmount += Convert.ToDecimal(drlRowsEB[0]["LocalAmount"]);
                                drlRowsEB[0].Table.Columns["AmountEB"].ReadOnly = false;
                                drlRowsEB[0].Table.Columns["LocalAmountEB"].ReadOnly = false;
                                drlRowsEB[0]["AmountEB"] = EBSejourAmount;
                                drlRowsEB[0]["LocalAmountEB"] = EBSejourLocalAmount;
                            }
                        }
                    }
                }

            }


            // AccFiche is shared state. It is emptied here, and everything this method posts is
            // collected in it, so entries from any earlier run are gone from this point on.
            AccFiche.Clear();


            // Working variables reused across all posting calls. Those not reset for each row
            // carry their last value into later calls, for example Grup1, EBSejour, CostCenter and
            // AdvPercision.
            int RowId = 0;
            int OrderNo = 0;

            string Company = P_V_Company;
            DateTime dt_date = System.DateTime.Now.Date;
            string AccCode = "";
            string AccName = "";
            string Explain = "";
            decimal Debit = 0;
            decimal Credit = 0;
            string Currency = "";
            decimal Rate = 0;
            decimal DebitCurr = 0;
            decimal CreditCurr = 0;
            string Hotel = "";
            string Operator = "";
            string InvoiceNo = "";
            DateTime CInDate = System.DateTime.Now.Date;
            DateTime COutDate = System.DateTime.Now.Date;
            decimal Vat = 0;
            decimal VatCurr = 0;
            int VatRatio = 0;
            string Region = "";
            string Style = "";
            int CostCenter = 0;
            decimal AmountEb = 0;
            decimal LocalAmountEb = 0;
            int EBSejour = 0;
            decimal AdvPercision = 0;
            decimal DebitAdvance = 0;
            decimal CreditAdvance = 0;
            decimal AdvanceRate = 0;
            string Grup = "";
            string Grup1 = "";
            DataRow[] DrsSIIncExpCodes = null;
            // cmd uses the accounting connection. It is reused for every balance query below, with
            // its parameters cleared before each use.
            SqlCommand cmd = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            // TransferDocBType chooses the TransferType label passed with every buying entry. The
            // BuyToSaleTransfer step later selects buying entries by this same label.
            if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0)
            {
                V_TransferType_Buying = "Buying Invoice";
            }
            else
            {
                V_TransferType_Buying = "Buying Fiche";
            }
            AccCode = "";
            AccName = "";

            // First pass: one hotel entry per remaining invoice row. It goes on the credit side
            // for a normal invoice and on the debit side for a negative one, which is treated as a
            // return.
            foreach (DataRow dRowq in V_DataTable_NotTransfered.Rows)
            {
                byte ReturnFlag = 0;
                AccCode = "";
                AccName = "";
                Explain = "";
                Rate = Convert.ToDecimal(dRowq["Rate"]);
                decimal RemVatCurr = 0;
                decimal RemVatTL = 0;


                // VatRatio follows the row's Type: 3 uses ExpExtraVat, 2 uses ExpTransVat, and any
                // other value uses ExpAccVat.
                if (Convert.ToInt32(dRowq["Type"]) == 3)
                {

                    VatRatio = (int)V_DataRow_Paramaters["ExpExtraVat"];
                }
                else
                {
                    if (Convert.ToInt32(dRowq["Type"]) == 2)
                    {
                        VatRatio = (int)V_DataRow_Paramaters["ExpTransVat"];
                    }
                    else
                    {
                        VatRatio = (int)V_DataRow_Paramaters["ExpAccVat"];

                    }
                }



                // RemVatTL is the VAT inside the gross local amount: gross minus gross / (1 +
                // ratio / 100). For 1180 at 18 percent, 1180 / 1.18 = 1000, so RemVatTL = 180.
                // V_CurrCalcType 0 divides by Rate (180 / 30 = 6); any other value multiplies.
                RemVatTL = Convert.ToDecimal(dRowq["LocalAmount"]) / (Convert.ToDecimal(VatRatio) / 100 + 1);
                RemVatTL = Convert.ToDecimal(dRowq["LocalAmount"]) - RemVatTL;
                if (V_CurrCalcType == 0)
                {
                    RemVatCurr = RemVatTL / Rate;
                }
                else
                {
                    RemVatCurr = RemVatTL * Rate;
                }

                // dt_date takes the invoice date, so the entries are dated on the invoice rather
                // than on the run date.
                dt_date = (DateTime)dRowq["InvoiceDate"];
                Debit = 0;
                // Credit holds the gross local amount and CreditCurr the gross foreign amount. The
                // VAT stays inside them and is passed to the entry separately.
                Credit = Convert.ToDecimal(dRowq["LocalAmount"]);
                Currency = (string)dRowq["Currency"];
                DebitCurr = 0;
                CreditCurr = Convert.ToDecimal(dRowq["Amount"]);
                Hotel = (string)dRowq["Hotel"];
                Operator = (string)dRowq["Operator"];
                if (dRowq.Table.Columns.IndexOf("Region") != -1)
                {
                    Region = (string)dRowq["Region"];
                }
                else
                {
                    Region = "";
                }
                Style = "";
                InvoiceNo = (string)dRowq["InvoiceNo"];
                CInDate = (DateTime)dRowq["CInDate"];
                COutDate = (DateTime)dRowq["COutDate"];
                AmountEb = Convert.ToDecimal(dRowq["AmountEB"]);
                LocalAmountEb = Convert.ToDecimal(dRowq["LocalAmountEB"]);
                Grup = Convert.ToString(dRowq["Grup1"]);

                // A negative total is posted as a return. The amounts move to the debit side as
                // positive values and ReturnFlag becomes 1: LocalAmount -500 gives Debit 500 and
                // Credit 0. The VAT amounts are negated too, so they also become positive.
                if (Credit < 0)
                {
                    ReturnFlag = 1;
                    Debit = Credit * -1;
                    Credit = 0;
                    DebitCurr = CreditCurr * -1;
                    CreditCurr = 0;
                    RemVatTL = RemVatTL * -1;
                    RemVatCurr = RemVatCurr * -1;
                }

                // The hotel definition is keyed on hotel code and currency. Type 2 rows post to
                // TransAccCode and all others to AccountingCode. GetAccName supplies the account
                // name.
                DataRow[] HOTELROW = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "'");
                if (HOTELROW.Length > 0)
                {
                    if (Convert.ToInt32(dRowq["Type"]) == 2)
                    {
                        AccCode = Convert.IsDBNull(HOTELROW[0]["TransAccCode"]) ? "" : (string)HOTELROW[0]["TransAccCode"];
                    }
                    else
                    {
                        AccCode = Convert.IsDBNull(HOTELROW[0]["AccountingCode"]) ? "" : (string)HOTELROW[0]["AccountingCode"];

                    }

                    if (AccCode != null && AccCode != "")
                    {
                        AccName = GetAccName(AccCode, cmdAccTemp);
                    }
                    EBSejour = Convert.IsDBNull(HOTELROW[0]["EBSejour"]) ? 0 : (int)HOTELROW[0]["EBSejour"];
                    // Grup1 is refreshed from CenterRegion only when UseRegion is 0. Otherwise it
                    // keeps the value from an earlier row, which starts out empty.
                    if ((int)V_DataRow_Paramaters["UseRegion"] == 0)
                    {
                        Grup1 = Convert.ToString(HOTELROW[0]["CenterRegion"]);
                    }
                }
                // A missing hotel definition stops the method at once, and so does an account that
                // GetAccName cannot name (the check below). In both cases V_Error is set and
                // AccFiche keeps the entries posted so far.
                if (HOTELROW.Length == 0)
                {
                    ResultMessage rm = new ResultMessage();
                    rm.ficheNo = "0";
                    rm.resType = 7;
                    rm.resDescription = "Tanım Kontrol";
                    rm.message = @"Hotel Hesap Kodu Bulunamadı..." + Convert.ToString(Hotel) + " Dvz Cinsi :" + Convert.ToString(Currency);
                    omess.Add(rm);
                    V_Error = true;
                    return ErrLog;
                }

                if (AccName.Trim().Length == 0)
                {
                    ResultMessage rm = new ResultMessage();
                    rm.ficheNo = "0";
                    rm.resType = 7;
                    rm.resDescription = "Tanım Kontrol";
                    rm.message = @"Hotel Hesap Kodu Bulunamadı..." + Convert.ToString(Hotel) + " Dvz Cinsi :" + Convert.ToString(Currency);
                    omess.Add(rm);
                    V_Error = true;
                    return ErrLog;
                }

                // The remark is RemarkCurrent, RemarkTransfer in transfer-cost runs, and
                // RemarkRtnCurrent for returns in either mode. RemarkAddFicheNo 1 puts the invoice
                // number in front, and CurrentAccCodeAdd 1 appends a dash and the account name.
                // Invoice A12, remark R and name N give "A12 R - N".
                string remarkadd = V_DataRow_Paramaters["RemarkCurrent"].ToString();
                if (Convert.ToBoolean(P_TransferCost))
                {
                    remarkadd = V_DataRow_Paramaters["RemarkTransfer"].ToString();
                }

                if (ReturnFlag == 0)
                {
                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                    {
                        Explain = InvoiceNo.ToString() + " " + remarkadd;
                    }
                    else
                    {

                        Explain = remarkadd;
                    }
                }
                else
                {
                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                    {
                        Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkRtnCurrent"].ToString();
                    }
                    else
                    {

                        Explain = V_DataRow_Paramaters["RemarkRtnCurrent"].ToString();
                    }



                }
                if ((int)V_DataRow_Paramaters["CurrentAccCodeAdd"] == 1)
                {
                    Explain = Explain + @" - " + AccName;
                }



                int YetTL = Convert.ToInt32(dRowq["Yet"]);

                // RowId 2 and OrderNo 2 mark the hotel entry, and later steps branch on OrderNo.
                // VatRatio, the extracted VAT, the EB amounts, AksEarly, Type and the pay percent
                // are passed with the entry because the second pass reads them back from AccFiche.
                RowId = 2;
                OrderNo = 2;
                do_InsertNewRow_AccFiche(V_TransferType_Buying, RowId, Company, dt_date, AccCode, AccName, Explain, Debit, Credit, Currency, Rate, DebitCurr, CreditCurr, Hotel, Operator, InvoiceNo, CInDate, COutDate, VatRatio, RemVatTL, RemVatCurr, ReturnFlag, Region, Style, CostCenter, 0, AmountEb, LocalAmountEb, EBSejour, DebitAdvance, CreditAdvance, AdvanceRate, 1, 0, 1, Grup, Grup1, Convert.ToString(dRowq["AksEarly"]), Region, Convert.IsDBNull(dRowq["Yet"]) ? 0 : Convert.ToInt32(dRowq["Yet"]), Convert.ToInt32(dRowq["Type"]), OrderNo, Convert.ToDecimal(dRowq["Paypercent"]));


            }

            AccCode = "";
            AccName = "";
            decimal RemCredit = 0;
            // The copy is taken before Code3 is cleared on the live rows. The second pass
            // therefore still reads each hotel entry's original Code3 and hands it to the expense
            // entry, while the hotel entries in AccFiche end with an empty Code3. Walking the copy
            // also keeps the entries added by the second pass out of that loop.
            DataTable dtRowAccFich = AccFiche.Copy();
            foreach (DataRow dRow in AccFiche.Rows)
            {
                dRow["Code3"] = "";
            }

            // Second pass: for each hotel entry, post an expense entry, then a VAT entry, then an
            // optional early-booking or advance transfer. Each entry in the copy comes from the
            // first pass, which passed OrderNo 2 for all of them.
            foreach (DataRow drAcc in dtRowAccFich.Rows)
            {
                RemCredit = 0;
                // Second-pass entries are dated with the hotel entry's FicheDate.
                dt_date = (DateTime)drAcc["FicheDate"];

                byte ReturnFlag = 0;
                AccCode = "";
                AccName = "";
                Explain = "";
                Rate = Convert.ToDecimal(drAcc["Rate"]);
                // The expense amount is net: the hotel entry's Credit minus its Vat, or its Debit
                // for returns. With ReturnVirement 1 and Type 1 the gross amount is used instead.
                // The foreign amount here is divided by Rate: Credit 1180, Vat 180 and Rate 30
                // give Debit 1000 and DebitCurr 33.33.
                if ((int)drAcc["Return"] == 0)
                {
                    if ((int)V_DataRow_Paramaters["ReturnVirement"] == 1 && (int)drAcc["Type"] == 1)
                    {
                        Debit = Convert.ToDecimal(drAcc["Credit"]);
                        DebitCurr = Convert.ToDecimal(drAcc["Credit"]) / Convert.ToDecimal(drAcc["Rate"]);
                    }
                    else
                    {
                        Debit = Convert.ToDecimal(drAcc["Credit"]) - Convert.ToDecimal(drAcc["Vat"]);
                        DebitCurr = (Convert.ToDecimal(drAcc["Credit"]) - Convert.ToDecimal(drAcc["Vat"])) / Convert.ToDecimal(drAcc["Rate"]);
                    }
                }
                else
                {
                    if ((int)V_DataRow_Paramaters["ReturnVirement"] == 1 && (int)drAcc["Type"] == 1)
                    {
                        Debit = Convert.ToDecimal(drAcc["Debit"]);
                        DebitCurr = Convert.ToDecimal(drAcc["Debit"]) / Convert.ToDecimal(drAcc["Rate"]);
                    }
                    else
                    {
                        Debit = Convert.ToDecimal(drAcc["Debit"]) - Convert.ToDecimal(drAcc["Vat"]);
                        DebitCurr = (Convert.ToDecimal(drAcc["Debit"]) - Convert.ToDecimal(drAcc["Vat"])) / Convert.ToDecimal(drAcc["Rate"]);
                    }
                }
                Credit = 0;
                Currency = (string)drAcc["Currency"];
                CreditCurr = 0;
                Hotel = (string)drAcc["Hotel"];
                Operator = (string)drAcc["Operator"];
                if (drAcc.Table.Columns.IndexOf("Region") != -1)
                {
                    Region = (string)drAcc["Region"];
                }
                else
                {
                    Region = "";
                }
                Style = (string)drAcc["Style"];
                InvoiceNo = (string)drAcc["InvoiceNo"];
                CInDate = (DateTime)drAcc["CInDate"];
                COutDate = (DateTime)drAcc["COutDate"];

                VatRatio = (int)drAcc["VatRatio"];
                // The income and expense account row is looked up in SIIncExpCodes with one of
                // eight filters. It searches by operator or by hotel (UseIncExpHotel), with or
                // without RegionCode (UseRegion), and with or without a ProductCode prefix
                // (UseProductStartWith).
                if ((int)V_DataRow_Paramaters["UseProductStartWith"] == 1)
                {
                    if ((int)V_DataRow_Paramaters["UseRegion"] == 0)
                    {
                        if ((int)V_DataRow_Paramaters["UseIncExpHotel"] == 0)
                        {
                            // The prefix is Grup's first character followed by the wildcard. Grup
                            // holds the Grup1 value of the last first-pass row, which the SQL sets
                            // to a single space. Its Trim() is empty, so Substring(0, 0) yields an
                            // empty prefix and the filter becomes LIKE('*').
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourOperatorCode ='" + Operator + "' And Curr='" + Currency + "' And ProductCode Like('" + Grup.ToString().Substring(0, Grup.Trim().Length > 0 ? 1 : 0) + @"*')");

                        }
                        else
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "' And ProductCode Like('" + Grup.ToString().Substring(0, Grup.Trim().Length > 0 ? 1 : 0) + @"*')");
                        }
                    }
                    else
                    {
                        if ((int)V_DataRow_Paramaters["UseIncExpHotel"] == 0)
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourOperatorCode ='" + Operator + "' And Curr='" + Currency + "' And RegionCode='" + Region + "' And ProductCode Like('" + Grup.ToString().Substring(0, Grup.Trim().Length > 0 ? 1 : 0) + @"*')");

                        }
                        else
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "' And RegionCode='" + Region + "' And ProductCode Like('" + Grup.ToString().Substring(0, Grup.Trim().Length > 0 ? 1 : 0) + @"*')");
                        }
                    }

                }
                else
                {
                    if ((int)V_DataRow_Paramaters["UseRegion"] == 0)
                    {
                        if ((int)V_DataRow_Paramaters["UseIncExpHotel"] == 0)
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourOperatorCode ='" + Operator + "' And Curr='" + Currency + "'");

                        }
                        else
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "'");
                        }
                    }
                    else
                    {
                        if ((int)V_DataRow_Paramaters["UseIncExpHotel"] == 0)
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourOperatorCode ='" + Operator + "' And Curr='" + Currency + "' And RegionCode='" + Region + "'");

                        }
                        else
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "' And RegionCode='" + Region + "'");
                        }
                    }
                }


                // When no SIIncExpCodes row matches, no error is raised. AccCode stays empty,
                // CostCenter keeps its previous value, and the expense entry below is still
                // posted.
                if (DrsSIIncExpCodes.Length > 0)
                {

                    // Normal rows take the Exp column for their Type: 3 uses ExpExtAcCode, 2 uses
                    // ExpTransAccCode, and any other value uses ExpAccCode. Returns take the
                    // hotel's VirementAccCode when ReturnVirement is 1, otherwise
                    // TransReturnAccCode for Type 2 or ExpReturnAcCode.
                    if ((int)drAcc["Return"] == 0)
                    {

                        if (Convert.ToInt32(drAcc["Type"]) == 3)
                        {
                            AccCode = Convert.IsDBNull(DrsSIIncExpCodes[0]["ExpExtAcCode"]) ? "" : (string)DrsSIIncExpCodes[0]["ExpExtAcCode"];
                        }
                        else
                        {
                            if (Convert.ToInt32(drAcc["Type"]) == 2)
                            {
                                AccCode = Convert.IsDBNull(DrsSIIncExpCodes[0]["ExpTransAccCode"]) ? "" : (string)DrsSIIncExpCodes[0]["ExpTransAccCode"];
                            }
                            else
                            {
                                AccCode = Convert.IsDBNull(DrsSIIncExpCodes[0]["ExpAccCode"]) ? "" : (string)DrsSIIncExpCodes[0]["ExpAccCode"];
                            }
                        }

                    }
                    else
                    {
                        if ((int)V_DataRow_Paramaters["ReturnVirement"] == 1)
                        {

                            DataRow[] drHotel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "'");

                            if (drHotel.Length > 0)
                            {
                                AccCode = Convert.IsDBNull(drHotel[0]["VirementAccCode"]) ? "" : (string)drHotel[0]["VirementAccCode"];

                            }

                        }
                        else
                        {
                            if (Convert.ToInt32(drAcc["Type"]) == 2)
                            {
                                AccCode = Convert.IsDBNull(DrsSIIncExpCodes[0]["TransReturnAccCode"]) ? "" : (string)DrsSIIncExpCodes[0]["TransReturnAccCode"];
                            }
                            else
                            {
                                AccCode = Convert.IsDBNull(DrsSIIncExpCodes[0]["ExpReturnAcCode"]) ? "" : (string)DrsSIIncExpCodes[0]["ExpReturnAcCode"];

                            }

                        }
                    }
                    if (AccCode != null && AccCode != "")
                    {
                        AccName = GetAccName(AccCode, cmdAccTemp);
                    }

                    // A matched row whose account column is empty stops the method, unlike the
                    // no-match case above.
                    if (Convert.ToString(AccCode).Trim().Length == 0)
                    {
                        ResultMessage rm = new ResultMessage();
                        rm.ficheNo = "0";
                        rm.resType = 7;
                        rm.resDescription = "Tanım Kontrol";
                        rm.message = @"Gelir Gider  Hesap Kodu Bulunamadı..." + Convert.ToString(Hotel) + " Dvz Cinsi :" + Convert.ToString(Currency);
                        omess.Add(rm);
                        V_Error = true;
                        return ErrLog;
                    }

                    // CostCenter comes from CostAcCode only when UseIncExpCost is 1. The merge
                    // step later uses it as a grouping key for accounts starting with 74.
                    if ((int)V_DataRow_Paramaters["UseIncExpCost"] == 1)
                    {
                        CostCenter = Convert.IsDBNull(DrsSIIncExpCodes[0]["CostAcCode"]) ? 0 : (int)DrsSIIncExpCodes[0]["CostAcCode"];
                    }
                    else
                    {
                        CostCenter = 0;
                    }

                }

                // The expense remark follows the same scheme as the hotel entry, using
                // RemarkIncExp and RemarkRtnIncExp. The appended name is the hotel entry's
                // AccName, not the expense account's name.
                string remarkadd = V_DataRow_Paramaters["RemarkIncExp"].ToString();
                if (Convert.ToBoolean(P_TransferCost))
                {
                    remarkadd = V_DataRow_Paramaters["RemarkTransfer"].ToString();
                }

                if ((int)drAcc["Return"] == 0)
                {
                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                    {
                        Explain = InvoiceNo.ToString() + " " + remarkadd;
                    }
                    else
                    {

                        Explain = remarkadd;
                    }
                }
                else
                {
                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                    {
                        Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkRtnIncExp"].ToString();
                    }
                    else
                    {

                        Explain = V_DataRow_Paramaters["RemarkRtnIncExp"].ToString();
                    }



                }
                if ((int)V_DataRow_Paramaters["CurrentAccCodeAdd"] == 1)
                {
                    Explain = Explain + @" - " + (string)drAcc["AccName"];
                }

                // The expense entry carries the hotel entry's VAT, converted to foreign currency
                // according to V_CurrCalcType. A return moves the net amount to the credit side.
                Vat = (decimal)drAcc["Vat"];
                if (V_CurrCalcType == 0)
                {
                    VatCurr = Vat / Rate;
                }
                else
                {
                    VatCurr = Vat * Rate;
                }
                if ((int)drAcc["Return"] == 1)
                {

                    ReturnFlag = 1;
                    Credit = Debit;
                    Debit = 0;
                    CreditCurr = DebitCurr;
                    DebitCurr = 0;
                }




                // RowId 0 and OrderNo 1 mark the expense entry. Code3 comes from the copied hotel
                // entry. AdvPercision is whatever value an earlier EB or advance block left, or 0.
                RowId = 0;
                OrderNo = 1;

                do_InsertNewRow_AccFiche(V_TransferType_Buying, RowId, Company, dt_date, AccCode, AccName, Explain, Debit, Credit, Currency, Rate, DebitCurr, CreditCurr, Hotel, Operator, InvoiceNo, CInDate, COutDate, VatRatio, Vat, VatCurr, ReturnFlag, Region, Style, CostCenter, 0, 0, 0, 0, DebitAdvance, CreditAdvance, AdvanceRate, 1, 0, 2, Grup, Convert.ToString(drAcc["Code3"]), "N", Region, 0, 0, OrderNo, AdvPercision);
                // No VAT entry is posted for a return when ReturnVirement is 1, nor when VatRatio
                // is 0.
                if ((int)V_DataRow_Paramaters["ReturnVirement"] != 1 || (int)drAcc["Return"] != 1)
                {

                    if (VatRatio != 0)
                    {
                        AccCode = "";
                        AccName = "";
                        string RemAccCode = "";
                        if ((int)drAcc["Return"] == 0)
                        {

                            // The VAT account comes from V_DataTable_VatRatioParam: Buying, or
                            // BuyingReturn for returns. The [0] index throws when no row has this
                            // ratio.
                            RemAccCode = V_DataTable_VatRatioParam.Select(" Vat = " + VatRatio.ToString())[0]["Buying"].ToString();

                        }
                        else
                        {
                            RemAccCode = V_DataTable_VatRatioParam.Select(" Vat = " + VatRatio.ToString())[0]["BuyingReturn"].ToString();
                        }
                        if (RemAccCode != null && RemAccCode != "")
                        {
                            AccName = GetAccName(RemAccCode, cmdAccTemp);
                        }



                        AccCode = RemAccCode;
                        // The VAT entry debits the VAT, e.g. 180 local and 6 foreign at Rate 30
                        // with V_CurrCalcType 0. TransferVatCurrType 1 instead posts it in
                        // V_SysCurrencyCode at rate 1, with foreign amounts equal to local ones.
                        // Currency and Rate stay changed until they are reloaded further down.
                        Debit = Vat;
                        if (V_CurrCalcType == 0)
                        {
                            DebitCurr = Debit / Rate;
                        }
                        else
                        {
                            DebitCurr = Debit * Rate;
                        }
                        if ((int)drAcc["Return"] == 0)
                        {
                            if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                            {
                                Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkVat"].ToString();
                            }
                            else
                            {

                                Explain = V_DataRow_Paramaters["RemarkVat"].ToString();
                            }
                        }
                        else
                        {
                            if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                            {
                                Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkRtnVat"].ToString();
                            }
                            else
                            {

                                Explain = V_DataRow_Paramaters["RemarkRtnVat"].ToString();
                            }



                        }
                        if ((int)V_DataRow_Paramaters["CurrentAccCodeAdd"] == 1)
                        {
                            Explain = Explain + @" - " + (string)drAcc["AccName"];
                        }
                        if ((int)V_DataRow_Paramaters["TransferVatCurrType"] == 1)
                        {
                            Currency = V_SysCurrencyCode;
                            Rate = 1;
                            DebitCurr = Debit;
                            CreditCurr = Credit;
                        }
                        // Vat is zeroed because this entry is itself the VAT posting. A return
                        // moves the amount to the credit side.
                        Vat = 0;
                        VatCurr = 0;
                        if ((int)drAcc["Return"] == 1)
                        {

                            ReturnFlag = 1;
                            Credit = Debit;
                            Debit = 0;
                            CreditCurr = DebitCurr;
                            DebitCurr = 0;
                        }


                        // RowId 1 and OrderNo 0 mark the VAT entry. It gets no cost center and an
                        // empty Code3.
                        RowId = 1;
                        OrderNo = 0;
                        do_InsertNewRow_AccFiche(V_TransferType_Buying, RowId, Company, dt_date, AccCode, AccName, Explain, Debit, Credit, Currency, Rate, DebitCurr, CreditCurr, Hotel, Operator, InvoiceNo, CInDate, COutDate, VatRatio, Vat, VatCurr, ReturnFlag, Region, Style, 0, 0, 0, 0, 0, DebitAdvance, CreditAdvance, AdvanceRate, 1, 0, 3, Grup, "", "N", Region, 0, 0, OrderNo, AdvPercision);
                    }
                }

                //EB Sejour
                if ((int)V_DataRow_Paramaters["ReturnVirement"] != 1 || (int)drAcc["Return"] != 1)
                {
                    // The transfers apply only to non-return rows outside transfer-cost runs. The
                    // hotel must use EB (UseHotelEb 1 with a nonzero LocalAmountEb), or the
                    // entry's EbType must be 2 or 3. At most one block below runs per row: EbType
                    // 1, or AksEarly 'Y' with EbType 3, picks the EB transfer; EbType 2, or
                    // AksEarly 'N' with EbType 3, picks the advance transfer.
                    if ((int)drAcc["Return"] == 0 && Convert.ToBoolean(P_TransferCost) == false)
                    {
                        if (((int)V_DataRow_Paramaters["UseHotelEb"] == 1 && (decimal)drAcc["LocalAmountEb"] != 0) || (int)drAcc["EbType"] == 2 || (int)drAcc["EbType"] == 3)
                        {
                            // perEB replaces AdvPercision in the advance block when it is
                            // positive. The EB block sets it to 100 minus the pay percent.
                            decimal perEB = 0;


                            if ((int)drAcc["EbType"] == 1 && (int)drAcc["OrderNo"] == 2 || (Convert.ToString(drAcc["AksEarly"]) == "Y" && (int)drAcc["OrderNo"] == 2 && (int)drAcc["EbType"] == 3))
                            {
                                ReturnFlag = 0;
                                AccCode = "";
                                AccName = "";
                                Explain = "";
                                Hotel = (string)drAcc["Hotel"];
                                Operator = (string)drAcc["Operator"];
                                Currency = (string)drAcc["Currency"];
                                // The EB transfer credits the hotel's EBAcCode with the
                                // pay-percent share of the EB amounts. The pay percent is the
                                // paypercent value from the SQL. A hotel without a definition, or
                                // with an empty EBAcCode, stops the method.
                                DataRow[] drHotel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "'");
                                if (drHotel.Length > 0)
                                {
                                    AccCode = Convert.IsDBNull(drHotel[0]["EBAcCode"]) ? "" : (string)drHotel[0]["EBAcCode"];
                                    if (AccCode != null && AccCode != "")
                                    {
                                        AccName = GetAccName(AccCode, cmdAccTemp);
                                    }

                                    EBSejour = (int)drHotel[0]["EBSejour"];
                                    AdvPercision = Convert.ToDecimal(drAcc["paypercent"]);
                                    if (Convert.ToString(drAcc["AksEarly"]) == "Y" && (int)drAcc["EbType"] == 3)
                                    {
                                        perEB = 100 - AdvPercision;
                                    }

                                }

                                if (Convert.ToString(AccCode).Trim().Length == 0)
                                {
                                    ResultMessage rm = new ResultMessage();
                                    rm.ficheNo = "0";
                                    rm.resType = 7;
                                    rm.resDescription = "Tanım Kontrol";
                                    rm.message = @"Otel Hesap Kodu Bulunamadı..." + Convert.ToString(Hotel) + " Dvz Cinsi :" + Convert.ToString(Currency);
                                    omess.Add(rm);
                                    V_Error = true;
                                    return ErrLog;
                                }

                                // Rate is reloaded from the hotel entry because the VAT step may
                                // have set it to 1.
                                Rate = Convert.ToDecimal(drAcc["Rate"]);



                                if ((int)drAcc["Return"] == 0)
                                {
                                    // LocalAmountEb 2400 and AmountEb 80 with paypercent 25 give
                                    // Credit 600 and CreditCurr 20.
                                    Credit = Convert.ToDecimal(drAcc["LocalAmountEb"]) * AdvPercision / 100;
                                    CreditCurr = Convert.ToDecimal(drAcc["AmountEb"]) * AdvPercision / 100;
                                    Debit = 0;
                                    DebitCurr = 0;

                                }
                                else
                                {
                                    Debit = Convert.ToDecimal(drAcc["LocalAmountEb"]) * AdvPercision / 100;
                                    DebitCurr = Convert.ToDecimal(drAcc["AmountEb"]) * AdvPercision / 100;
                                    Credit = 0;
                                    CreditCurr = 0;
                                }

                                if (drAcc.Table.Columns.IndexOf("Region") != -1)
                                {
                                    Region = (string)drAcc["Region"];
                                }
                                else
                                {
                                    Region = "";
                                }
                                Style = (string)drAcc["Style"];
                                InvoiceNo = (string)drAcc["InvoiceNo"];
                                CInDate = (DateTime)drAcc["CInDate"];
                                COutDate = (DateTime)drAcc["COutDate"];


                                // Every branch builds the same remark: invoice number, the
                                // percentage, the operator and a fixed suffix. RemarkAddFicheNo
                                // and the return state do not change it.
                                if ((int)drAcc["Return"] == 0)
                                {
                                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                    {
                                        Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                    }
                                    else
                                    {

                                        Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                    }
                                }
                                else
                                {
                                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                    {
                                        Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                    }
                                    else
                                    {

                                        Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                    }
                                }
                                if ((int)V_DataRow_Paramaters["CurrentAccCodeAdd"] == 1)
                                {
                                    Explain = Explain + @" - " + (string)drAcc["AccName"];
                                }

                                // The hotel entry's Vat is carried on this transfer too, converted
                                // according to V_CurrCalcType.
                                Vat = (decimal)drAcc["Vat"];
                                if (V_CurrCalcType == 0)
                                {
                                    VatCurr = Vat / Rate;
                                }
                                else
                                {
                                    VatCurr = Vat * Rate;
                                }
                                if ((int)drAcc["Return"] == 1)
                                {

                                    ReturnFlag = 1;
                                    Credit = Debit;
                                    Debit = 0;
                                    CreditCurr = DebitCurr;
                                    DebitCurr = 0;
                                }

                                RowId = 0;
                                OrderNo = 1;

                                // balance sums the CreditCurr of entries already in AccFiche on
                                // this account. Amounts posted to it earlier in the same run
                                // therefore reduce what is left for this transfer.
                                decimal balance = Convert.IsDBNull(AccFiche.Compute("Sum(CreditCurr)", "AccCode = '" + AccCode + "'")) ? 0 : Convert.ToDecimal(AccFiche.Compute("Sum(CreditCurr)", "AccCode = '" + AccCode + "'"));
                                decimal balanceSis = 0;
                                bool fichedate = false;
                                bool bfirst = true;

                                // balanceSis is the account's ledger balance in foreign currency,
                                // CurrDebit minus CurrCredit. If fiche dates exist on or after the
                                // invoice date, the running balance is taken at each of them and
                                // the lowest is kept. Otherwise the balance as of the latest
                                // earlier fiche date is used, and with no history it stays 0.
                                cmd.CommandText = @" select AccountingOwner.FicheDate   From AccountingOwner with (nolock) Inner Join AccountingTrans with (nolock) on AccountingOwner.RecId=AccountingTrans.AccOwnerId Where AccountingOwner.FicheDate>=@FicheDate  and AccountingTrans.AccountingCode =@AccountingCode and ISNULL(AccountingOwner.Deleted,0)=0 and ISNULL(AccountingTrans.Deleted,0)=0  Group by FicheDate";
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = dt_date;
                                cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                DataTable dt = GenericDataAccess.ExecuteSelectCommand(cmd);
                                if (dt.Rows.Count > 0)
                                {
                                    foreach (DataRow drft in dt.Rows)
                                    {
                                        cmd.CommandText = " Select Sum(Isnull(CurrDebit,0))-Sum(Isnull(CurrCredit,0))  as Balance From AccountingTrans with (nolock) Inner Join AccountingOwner with (nolock) On AccountingOwner.RecId = AccountingTrans.AccOwnerId  Where AccountingCode=@AccountingCode and Isnull(AccountingTrans.Deleted,0)=0 and Isnull(AccountingOwner.Deleted,0)=0 and AccountingOwner.FicheDate<=@FicheDate ";
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = (DateTime)drft["FicheDate"];
                                        cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                        DataTable dtBalance = GenericDataAccess.ExecuteSelectCommand(cmd);
                                        // Running balances of 500, 320 and 410 on three later
                                        // fiche dates give balanceSis 320.
                                        if (bfirst == true)
                                        {
                                            balanceSis = Convert.ToDecimal(dtBalance.Rows[0]["Balance"]);
                                            bfirst = false;
                                        }
                                        else
                                        {
                                            if (Convert.ToDecimal(dtBalance.Rows[0]["Balance"]) < balanceSis)
                                            {
                                                balanceSis = Convert.ToDecimal(dtBalance.Rows[0]["Balance"]);

                                            }
                                        }
                                        fichedate = true;
                                    }


                                }
                                else
                                {

                                    cmd.CommandText = " select Max(AccountingOwner.FicheDate) as FicheDate   From AccountingOwner with (nolock) Inner Join AccountingTrans with (nolock) on AccountingOwner.RecId=AccountingTrans.AccOwnerId Where AccountingOwner.FicheDate<@FicheDate  and AccountingTrans.AccountingCode =@AccountingCode and ISNULL(AccountingOwner.Deleted,0)=0 and ISNULL(AccountingTrans.Deleted,0)=0 ";
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = dt_date;
                                    cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                    dt = GenericDataAccess.ExecuteSelectCommand(cmd);
                                    if (dt.Rows.Count > 0)
                                    {
                                        if (!Convert.IsDBNull(dt.Rows[0]["FicheDate"]))
                                        {
                                            cmd.CommandText = " Select Sum(Isnull(CurrDebit,0))-Sum(Isnull(CurrCredit,0))  as Balance From AccountingTrans Inner Join AccountingOwner On AccountingOwner.RecId = AccountingTrans.AccOwnerId  Where AccountingCode=@AccountingCode and Isnull(AccountingTrans.Deleted,0)=0 and Isnull(AccountingOwner.Deleted,0)=0 and AccountingOwner.FicheDate<=@FicheDate ";
                                            cmd.Parameters.Clear();
                                            cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = Convert.ToDateTime(dt.Rows[0]["FicheDate"]);
                                            cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                            DataTable dtBalance = GenericDataAccess.ExecuteSelectCommand(cmd);
                                            if (dtBalance.Rows.Count > 0)
                                            {
                                                balanceSis = Convert.ToDecimal(dtBalance.Rows[0]["Balance"]);
                                            }
                                        }
                                    }

                                }
                                // The transfer is capped at what the account can cover. With
                                // balanceSis 300, balance 100 and CreditCurr 500, the total of 600
                                // exceeds 300, so CreditCurr becomes 200 and Credit becomes 200
                                // times Rate. The " Eksik Virman Yapılacak" warning is logged once
                                // per account, and only when balanceSis is positive.
                                if (balanceSis < CreditCurr + DebitCurr + balance)
                                {

                                    if (!ErrLog.Contains(AccCode + " Eksik Virman Yapılacak"))
                                    {
                                        if (balanceSis > 0)
                                        {
                                            ErrLog += AccCode + " Eksik Virman Yapılacak";
                                            ErrLog += System.Environment.NewLine;
                                        }
                                    }
                                    if (CreditCurr > 0)
                                    {
                                        CreditCurr = balanceSis - balance;
                                        Credit = CreditCurr * Rate;
                                    }
                                    if (DebitCurr > 0)
                                    {
                                        DebitCurr = balanceSis - balance;
                                        Debit = DebitCurr * Rate;
                                    }

                                }
                                // When nothing is left, because balanceSis does not exceed
                                // balance, no entry is posted and the " Bakiye Yetersiz" warning
                                // is logged. Otherwise the EB entry is posted, followed by a
                                // counter entry on the hotel's AccountingCode.
                                if (CreditCurr > 0 || DebitCurr > 0)
                                {
                                    do_InsertNewRow_AccFiche(V_TransferType_Buying, RowId, Company, dt_date, AccCode, AccName, Explain, Debit, Credit, Currency, Rate, DebitCurr, CreditCurr, Hotel, Operator, InvoiceNo, CInDate, COutDate, VatRatio, Vat, VatCurr, ReturnFlag, Region, Style, CostCenter, 0, 0, 0, 0, DebitAdvance, CreditAdvance, AdvanceRate, 0, 0, 4, Grup, "", "N", Region, 0, 0, OrderNo, AdvPercision);
                                    ReturnFlag = 0;
                                    AccCode = "";
                                    AccName = "";
                                    Explain = "";
                                    drHotel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "'");
                                    if (drHotel.Length > 0)
                                    {
                                        AccCode = Convert.IsDBNull(drHotel[0]["AccountingCode"]) ? "" : (string)drHotel[0]["AccountingCode"];
                                        if (AccCode != null && AccCode != "")
                                        {
                                            AccName = GetAccName(AccCode, cmdAccTemp);
                                        }

                                        EBSejour = (int)drHotel[0]["EBSejour"];

                                    }

                                    // The counter entry needs the hotel's AccountingCode. An empty
                                    // code stops the method after the EB entry has already been
                                    // posted.
                                    if (Convert.ToString(AccCode).Trim().Length == 0)
                                    {
                                        ResultMessage rm = new ResultMessage();
                                        rm.ficheNo = "0";
                                        rm.resType = 7;
                                        rm.resDescription = "Tanım Kontrol";
                                        rm.message = @"Gelir Gider  Hesap Kodu Bulunamadı..." + Convert.ToString(Hotel) + " Dvz Cinsi :" + Convert.ToString(Currency);
                                        omess.Add(rm);
                                        V_Error = true;
                                        return ErrLog;
                                    }
                                    if (Credit < 0)
                                    {

                                        ReturnFlag = 1;
                                        Debit = Credit * -1;
                                        Credit = 0;
                                        DebitCurr = CreditCurr * -1;
                                        CreditCurr = 0;

                                        Vat = Vat * -1;
                                        VatCurr = VatCurr * -1;
                                    }


                                    if (ReturnFlag == 0)
                                    {
                                        if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                        {
                                            Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                        }
                                        else
                                        {

                                            Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                        }
                                    }
                                    else
                                    {
                                        if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                        {
                                            Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                        }
                                        else
                                        {

                                            Explain = InvoiceNo.ToString() + " Nl Ft %" + Convert.ToString(AdvPercision) + " " + Operator + " eb virmanı";
                                        }
                                    }
                                    if ((int)V_DataRow_Paramaters["CurrentAccCodeAdd"] == 1)
                                    {
                                        Explain = Explain + @" - " + (string)drAcc["AccName"];
                                    }

                                    RowId = 1;
                                    // The counter entry passes Credit and CreditCurr in the
                                    // positions where the EB entry passed Debit and DebitCurr, and
                                    // the reverse, so it mirrors the EB entry. It also carries the
                                    // hotel entry's EB amounts and EBSejour.
                                    do_InsertNewRow_AccFiche(V_TransferType_Buying, RowId, Company, dt_date, AccCode, AccName, Explain, Credit, Debit, Currency, Rate, CreditCurr, DebitCurr, Hotel, Operator, InvoiceNo, CInDate, COutDate, VatRatio, Vat, VatCurr, ReturnFlag, Region, Style, CostCenter, 0, (decimal)drAcc["AmountEb"], (decimal)drAcc["LocalAmountEb"], EBSejour, DebitAdvance, CreditAdvance, AdvanceRate, 0, 0, 5, Grup, "", "N", Region, 0, 0, OrderNo, AdvPercision);
                                }
                                else
                                {
                                    if (!ErrLog.Contains(AccCode + " Bakiye Yetersiz"))
                                    {
                                        ErrLog += AccCode + " Bakiye Yetersiz";
                                        ErrLog += System.Environment.NewLine;
                                    }
                                }

                            }


                            // The advance transfer credits the hotel's AdvanceAcCode with the
                            // AdvancePercision share of the EB amounts. It then applies the same
                            // balance cap and counter entry as the EB transfer.
                            if ((int)drAcc["EbType"] == 2 && (int)drAcc["OrderNo"] == 2 || (Convert.ToString(drAcc["AksEarly"]) == "N" && (int)drAcc["EbType"] == 3))
                            {
                                ReturnFlag = 0;
                                AccCode = "";
                                AccName = "";
                                Explain = "";
                                Hotel = (string)drAcc["Hotel"];
                                Operator = (string)drAcc["Operator"];
                                Currency = (string)drAcc["Currency"];
                                DataRow[] drHotel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "'");
                                if (drHotel.Length > 0)
                                {
                                    AccCode = Convert.IsDBNull(drHotel[0]["AdvanceAcCode"]) ? "" : (string)drHotel[0]["AdvanceAcCode"];

                                    if (AccCode != null && AccCode != "")
                                    {
                                        AccName = GetAccName(AccCode, cmdAccTemp);
                                    }

                                    EBSejour = (int)drHotel[0]["EBSejour"];
                                    // AdvancePercision is cast straight to decimal, so the hotel
                                    // row must hold a non-null decimal value there.
                                    AdvPercision = (decimal)drHotel[0]["AdvancePercision"];
                                }

                                if (Convert.ToString(AccCode).Trim().Length == 0)
                                {
                                    ResultMessage rm = new ResultMessage();
                                    rm.ficheNo = "0";
                                    rm.resType = 7;
                                    rm.resDescription = "Tanım Kontrol";
                                    rm.message = @"Otel Hesap Kodu Bulunamadı..." + Convert.ToString(Hotel) + " Dvz Cinsi :" + Convert.ToString(Currency);
                                    omess.Add(rm);
                                    V_Error = true;
                                    return ErrLog;
                                }
                                // drHotel is known to have a row here, because an empty AccCode
                                // has already returned. For AksEarly 'N' with EbType 3, perEB
                                // takes the same AdvancePercision value.
                                if (Convert.ToString(drAcc["AksEarly"]) == "N" && (int)drAcc["EbType"] == 3)
                                {
                                    perEB = (decimal)drHotel[0]["AdvancePercision"];
                                }
                                Rate = Convert.ToDecimal(drAcc["Rate"]);
                                if (perEB > 0)
                                {
                                    AdvPercision = perEB;
                                }




                                // AdvancePercision 30 on LocalAmountEb 2400 and AmountEb 80 gives
                                // Credit 720 and CreditCurr 24.
                                if ((int)drAcc["Return"] == 0)
                                {
                                    Credit = Convert.ToDecimal(drAcc["LocalAmountEb"]) * AdvPercision / 100;
                                    CreditCurr = Convert.ToDecimal(drAcc["AmountEb"]) * AdvPercision / 100;
                                    Debit = 0;
                                    DebitCurr = 0;

                                }
                                else
                                {
                                    Debit = Convert.ToDecimal(drAcc["LocalAmountEb"]) * AdvPercision / 100;
                                    DebitCurr = Convert.ToDecimal(drAcc["AmountEb"]) * AdvPercision / 100;
                                    Credit = 0;
                                    CreditCurr = 0;
                                }

                                if (drAcc.Table.Columns.IndexOf("Region") != -1)
                                {
                                    Region = (string)drAcc["Region"];
                                }
                                else
                                {
                                    Region = "";
                                }
                                Style = (string)drAcc["Style"];
                                InvoiceNo = (string)drAcc["InvoiceNo"];
                                CInDate = (DateTime)drAcc["CInDate"];
                                COutDate = (DateTime)drAcc["COutDate"];


                                // The advance remark uses RemarkAdvance for normal and return rows
                                // alike.
                                if ((int)drAcc["Return"] == 0)
                                {
                                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                    {
                                        Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                    }
                                    else
                                    {

                                        Explain = V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                    }
                                }
                                else
                                {
                                    if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                    {
                                        Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                    }
                                    else
                                    {

                                        Explain = V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                    }



                                }
                                if ((int)V_DataRow_Paramaters["CurrentAccCodeAdd"] == 1)
                                {
                                    Explain = Explain + @" - " + (string)drAcc["AccName"];
                                }

                                Vat = (decimal)drAcc["Vat"];
                                if (V_CurrCalcType == 0)
                                {
                                    VatCurr = Vat / Rate;
                                }
                                else
                                {
                                    VatCurr = Vat * Rate;
                                }
                                if ((int)drAcc["Return"] == 1)
                                {

                                    ReturnFlag = 1;
                                    Credit = Debit;
                                    Debit = 0;
                                    CreditCurr = DebitCurr;
                                    DebitCurr = 0;
                                }

                                RowId = 0;
                                OrderNo = 1;
                                // Same balance calculation and cap as in the EB transfer, this
                                // time on AdvanceAcCode.
                                decimal balance = Convert.IsDBNull(AccFiche.Compute("Sum(CreditCurr)", "AccCode = '" + AccCode + "'")) ? 0 : Convert.ToDecimal(AccFiche.Compute("Sum(CreditCurr)", "AccCode = '" + AccCode + "'"));
                                decimal balanceSis = 0;
                                bool fichedate = false;
                                bool bfirst = true;

                                cmd.CommandText = @" select AccountingOwner.FicheDate   From AccountingOwner with (nolock) Inner Join AccountingTrans with (nolock) on AccountingOwner.RecId=AccountingTrans.AccOwnerId Where AccountingOwner.FicheDate>=@FicheDate  and AccountingTrans.AccountingCode =@AccountingCode and ISNULL(AccountingOwner.Deleted,0)=0 and ISNULL(AccountingTrans.Deleted,0)=0  Group by FicheDate";
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = dt_date;
                                cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                DataTable dt = GenericDataAccess.ExecuteSelectCommand(cmd);
                                if (dt.Rows.Count > 0)
                                {
                                    foreach (DataRow drft in dt.Rows)
                                    {
                                        cmd.CommandText = " Select Sum(Isnull(CurrDebit,0))-Sum(Isnull(CurrCredit,0))  as Balance From AccountingTrans with (nolock) Inner Join AccountingOwner with (nolock) On AccountingOwner.RecId = AccountingTrans.AccOwnerId  Where AccountingCode=@AccountingCode and Isnull(AccountingTrans.Deleted,0)=0 and Isnull(AccountingOwner.Deleted,0)=0 and AccountingOwner.FicheDate<=@FicheDate ";
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = (DateTime)drft["FicheDate"];
                                        cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                        DataTable dtBalance = GenericDataAccess.ExecuteSelectCommand(cmd);
                                        if (bfirst == true)
                                        {
                                            balanceSis = Convert.ToDecimal(dtBalance.Rows[0]["Balance"]);
                                            bfirst = false;
                                        }
                                        else
                                        {
                                            if (Convert.ToDecimal(dtBalance.Rows[0]["Balance"]) < balanceSis)
                                            {
                                                balanceSis = Convert.ToDecimal(dtBalance.Rows[0]["Balance"]);

                                            }
                                        }
                                        fichedate = true;
                                    }


                                }
                                else
                                {

                                    cmd.CommandText = " select Max(AccountingOwner.FicheDate) as FicheDate   From AccountingOwner with (nolock) Inner Join AccountingTrans with (nolock) on AccountingOwner.RecId=AccountingTrans.AccOwnerId Where AccountingOwner.FicheDate<@FicheDate  and AccountingTrans.AccountingCode =@AccountingCode and ISNULL(AccountingOwner.Deleted,0)=0 and ISNULL(AccountingTrans.Deleted,0)=0 ";
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = dt_date;
                                    cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                    dt = GenericDataAccess.ExecuteSelectCommand(cmd);
                                    if (dt.Rows.Count > 0)
                                    {
                                        if (!Convert.IsDBNull(dt.Rows[0]["FicheDate"]))
                                        {
                                            cmd.CommandText = " Select Sum(Isnull(CurrDebit,0))-Sum(Isnull(CurrCredit,0))  as Balance From AccountingTrans with (nolock) Inner Join AccountingOwner with (nolock) On AccountingOwner.RecId = AccountingTrans.AccOwnerId  Where AccountingCode=@AccountingCode and Isnull(AccountingTrans.Deleted,0)=0 and Isnull(AccountingOwner.Deleted,0)=0 and AccountingOwner.FicheDate<=@FicheDate ";
                                            cmd.Parameters.Clear();
                                            cmd.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = Convert.ToDateTime(dt.Rows[0]["FicheDate"]);
                                            cmd.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccCode;
                                            DataTable dtBalance = GenericDataAccess.ExecuteSelectCommand(cmd);
                                            if (dtBalance.Rows.Count > 0)
                                            {
                                                balanceSis = Convert.ToDecimal(dtBalance.Rows[0]["Balance"]);
                                            }
                                        }
                                    }

                                }
                                if (balanceSis < CreditCurr + DebitCurr + balance)
                                {

                                    if (!ErrLog.Contains(AccCode + " Eksik Virman Yapılacak"))
                                    {
                                        if (balanceSis > 0)
                                        {
                                            ErrLog += AccCode + " Eksik Virman Yapılacak";
                                            ErrLog += System.Environment.NewLine;
                                        }
                                    }
                                    if (CreditCurr > 0)
                                    {
                                        CreditCurr = balanceSis - balance;
                                        Credit = CreditCurr * Rate;
                                    }
                                    if (DebitCurr > 0)
                                    {
                                        DebitCurr = balanceSis - balance;
                                        Debit = DebitCurr * Rate;
                                    }

                                }
                                if (CreditCurr > 0 || DebitCurr > 0)
                                {
                                    do_InsertNewRow_AccFiche(V_TransferType_Buying, RowId, Company, dt_date, AccCode, AccName, Explain, Debit, Credit, Currency, Rate, DebitCurr, CreditCurr, Hotel, Operator, InvoiceNo, CInDate, COutDate, VatRatio, Vat, VatCurr, ReturnFlag, Region, Style, CostCenter, 0, 0, 0, 0, DebitAdvance, CreditAdvance, AdvanceRate, 0, 0, 6, Grup, "", "N", Region, 0, 0, OrderNo, AdvPercision);
                                    ReturnFlag = 0;
                                    AccCode = "";
                                    AccName = "";
                                    Explain = "";
                                    drHotel = DataSetAcc.Tables["SIHotelCodes"].Select("SejourHotelCode ='" + Hotel.Replace("'", "''") + "' And Curr='" + Currency + "'");
                                    if (drHotel.Length > 0)
                                    {
                                        AccCode = Convert.IsDBNull(drHotel[0]["AccountingCode"]) ? "" : (string)drHotel[0]["AccountingCode"];
                                        if (AccCode != null && AccCode != "")
                                        {
                                            AccName = GetAccName(AccCode, cmdAccTemp);
                                        }

                                        EBSejour = (int)drHotel[0]["EBSejour"];

                                    }

                                    if (Convert.ToString(AccCode).Trim().Length == 0)
                                    {
                                        ResultMessage rm = new ResultMessage();
                                        rm.ficheNo = "0";
                                        rm.resType = 7;
                                        rm.resDescription = "Tanım Kontrol";
                                        rm.message = @"Gelir Gider  Hesap Kodu Bulunamadı..." + Convert.ToString(Hotel) + " Dvz Cinsi :" + Convert.ToString(Currency);
                                        omess.Add(rm);
                                        V_Error = true;
                                        return ErrLog;
                                    }
                                    if (Credit < 0)
                                    {

                                        ReturnFlag = 1;
                                        Debit = Credit * -1;
                                        Credit = 0;
                                        DebitCurr = CreditCurr * -1;
                                        CreditCurr = 0;

                                        Vat = Vat * -1;
                                        VatCurr = VatCurr * -1;
                                    }


                                    if (ReturnFlag == 0)
                                    {
                                        if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                        {
                                            Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                        }
                                        else
                                        {

                                            Explain = V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                        }
                                    }
                                    else
                                    {
                                        if ((int)V_DataRow_Paramaters["RemarkAddFicheNo"] == 1)
                                        {
                                            Explain = InvoiceNo.ToString() + " " + V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                        }
                                        else
                                        {

                                            Explain = V_DataRow_Paramaters["RemarkAdvance"].ToString();
                                        }



                                    }
                                    if ((int)V_DataRow_Paramaters["CurrentAccCodeAdd"] == 1)
                                    {
                                        Explain = Explain + @" - " + (string)drAcc["AccName"];
                                    }



                                    RowId = 1;
                                    OrderNo = 0;
                                    // This call passes 3 in the RowId position and OrderNo 0. The
                                    // RowId variable set just above is not used by it.
                                    do_InsertNewRow_AccFiche(V_TransferType_Buying, 3, Company, dt_date, AccCode, AccName, Explain, Credit, Debit, Currency, Rate, CreditCurr, DebitCurr, Hotel, Operator, InvoiceNo, CInDate, COutDate, VatRatio, Vat, VatCurr, ReturnFlag, Region, Style, CostCenter, 0, (decimal)drAcc["AmountEb"], (decimal)drAcc["LocalAmountEb"], EBSejour, DebitAdvance, CreditAdvance, AdvanceRate, 0, 0, 7, Grup, "", "N", Region, 0, 0, OrderNo, AdvPercision);
                                }
                                else
                                {
                                    if (!ErrLog.Contains(AccCode + " Bakiye Yetersiz"))
                                    {
                                        ErrLog += AccCode + " Bakiye Yetersiz";
                                        ErrLog += System.Environment.NewLine;
                                    }
                                }
                            }
                        }
                    }
                }



                // Only the copy's Code3 is cleared here; the AccFiche rows are not touched.
                drAcc["Code3"] = "";
            }


            // CompanyNameAdd 1 appends the company to every remark and cuts the remark to 250
            // characters.
            if ((int)V_DataRow_Paramaters["CompanyNameAdd"] == 1)
            {
                foreach (DataRow dRow in AccFiche.Rows)
                {
                    dRow["Remark"] = dRow["Remark"] + " " + P_V_Company;
                    if (dRow["Remark"].ToString().Length > 250)
                    {
                        dRow["Remark"] = dRow["Remark"].ToString().Substring(0, 250);

                    }


                }
            }

            // BuyToSaleTransfer mirrors buying entries as selling entries, but only when invoice
            // rows remain and their LocalAmount total is positive. Select returns a fixed array,
            // so the rows added inside the loop are not visited again.
            if ((int)V_DataRow_Paramaters["BuyToSaleTransfer"] == 1 && V_DataTable_NotTransfered.Rows.Count > 0 && Convert.ToDouble(V_DataTable_NotTransfered.Compute("Sum(LocalAmount)", "")) > 0)
            {
                if ((int)V_DataRow_Paramaters["TransferDocBType"] == 0)
                {
                    V_TransferType_Selling = "BuyingToSale Invoice";
                }
                else
                {
                    V_TransferType_Selling = "BuyingToSale Fiche";
                }
                // ExpColumns and IncColumns are paired by index. An entry whose account equals
                // ExpColumns[i] on a matching code row gets that row's IncColumns[i], and the
                // search stops at the first nonempty result.
                string[] ExpColumns = { "ExpAccCode", "ExpTransAccCode", "ExpExtAcCode", "ExpReturnAcCode", "TransReturnAccCode" };
                string[] IncColumns = { "IncAccCode", "IncTransAccCode", "IncExtAcCode", "IncReturnAcCode", "IncTransReturnAccCode" };
                foreach (DataRow drBuy in AccFiche.Select("TransferType='" + V_TransferType_Buying + "' And RowId < 4"))
                {
                    Operator = (string)drBuy["Operator"];
                    Currency = (string)drBuy["Currency"];
                    AccCode = "";
                    // OrderNo 2 entries take the operator's AccountingCode from SIOperatorCodes.
                    // OrderNo 0 entries take the paired Inc column. Every other OrderNo takes the
                    // Selling or SellingReturn account of its VatRatio row, and that lookup throws
                    // when the ratio has no row.
                    if ((int)drBuy["OrderNo"] == 2)
                    {
                        DataRow[] OperatorRows = DataSetAcc.Tables["SIOperatorCodes"].Select("SejourOperatorCode ='" + Operator + "' And Curr='" + Currency + "'");
                        AccCode = OperatorRows.Length == 0 ? "" : Convert.ToString(OperatorRows[0]["AccountingCode"]);
                    }
                    else if ((int)drBuy["OrderNo"] == 0)
                    {
                        for (int i = 0; i < ExpColumns.Length && AccCode == ""; i++)
                        {
                            DrsSIIncExpCodes = DataSetAcc.Tables["SIIncExpCodes"].Select(Get_SIIncExpFilter(Operator, (string)drBuy["Hotel"], Currency, (string)drBuy["Region"]) + " And " + ExpColumns[i] + "='" + drBuy["AccCode"] + "'");
                            AccCode = DrsSIIncExpCodes.Length == 0 ? "" : Convert.ToString(DrsSIIncExpCodes[0][IncColumns[i]]);
                        }
                    }
                    else
                    {
                        AccCode = V_DataTable_VatRatioParam.Select(" Vat = " + drBuy["VatRatio"])[0][(int)drBuy["Return"] == 0 ? "Selling" : "SellingReturn"].ToString();
                    }
                    // An empty target account stops the method through do_AddTanimKontrol,
                    // possibly after some mirror rows were already added.
                    if (AccCode.Trim().Length == 0)
                    {
                        do_AddTanimKontrol(((int)drBuy["OrderNo"] == 2 ? "Cari Hesap Kodu Bulunamadı..." : "Gelir Gider  Hesap Kodu Bulunamadı...") + Operator + " Dvz Cinsi :" + Currency);
                        return ErrLog;
                    }
                    // The mirror copies every column, then swaps debit and credit in both
                    // currencies under the selling TransferType and the new account. A buying
                    // Credit of 1180 becomes a selling Debit of 1180.
                    DataRow drSale = AccFiche.Rows.Add(drBuy.ItemArray);
                    drSale["TransferType"] = V_TransferType_Selling;
                    drSale["AccCode"] = AccCode;
                    drSale["Debit"] = drBuy["Credit"];
                    drSale["Credit"] = drBuy["Debit"];
                    drSale["DebitCurr"] = drBuy["CreditCurr"];
                    drSale["CreditCurr"] = drBuy["DebitCurr"];
                }
            }

            // IncExpLocCurrUse 1 together with BuyToSaleTransfer 1 restates OrderNo 0 entries in
            // TL at rate 1, copying local amounts into the foreign columns. Entries whose account
            // starts with 159 are left as they are.
            if ((int)V_DataRow_Paramaters["IncExpLocCurrUse"] == 1)
            {
                foreach (DataRow dRow in AccFiche.Rows)
                {
                    if ((int)V_DataRow_Paramaters["BuyToSaleTransfer"] == 1 && (int)dRow["OrderNo"] == 0 && Convert.ToString(dRow["AccCode"]).Trim().StartsWith("159") == false)
                    {
                        dRow["Currency"] = "TL";
                        dRow["Rate"] = 1;
                        dRow["DebitCurr"] = (decimal)dRow["Debit"];
                        dRow["CreditCurr"] = (decimal)dRow["Credit"];
                    }
                }
            }

            // A nonempty CompanyCode on the hotel definition for an entry's hotel and currency
            // overrides that entry's company. Entries with an empty hotel keep the company they
            // were posted with.
            foreach (DataRow dRowq in AccFiche.Rows)
            {
                string RowHotel = (string)dRowq["Hotel"];
                string RowCurrency = (string)dRowq["Currency"];
                if (RowHotel != "")
                {
                    DataRow[] drHotel = DataSetAcc.Tables["SIHotelCodes"].Select(" CompanyCode <> '' And SejourHotelCode ='" + RowHotel.Replace("'", "''") + "' And Curr='" + RowCurrency + "'");
                    if (drHotel.Length > 0)
                    {
                        string Comp = (string)drHotel[0]["CompanyCode"];
                        if (Comp.Trim() != "")
                        {
                            dRowq["Company"] = drHotel[0]["CompanyCode"];
                        }
                    }
                }
            }

            // drlFiche is a sorted snapshot of the current rows. The merge removes rows from
            // AccFiche while walking it, and removed rows become Detached, which is why each step
            // first skips Deleted or Detached rows.
            DataRow[] drlFiche = AccFiche.Select("", "FicheDate,InvoiceNo,Hotel,AccCode", DataViewRowState.CurrentRows);

            // Transfer-cost runs merge entries by fiche date, invoice number and account. Other
            // runs also include the hotel in that key.
            if (P_TransferCost == 1)
            {
                drlFiche = AccFiche.Select("", "FicheDate,InvoiceNo,AccCode", DataViewRowState.CurrentRows);
                for (int t = 0; t < drlFiche.Length; t++)
                {
                    if (drlFiche[t].RowState == DataRowState.Deleted || drlFiche[t].RowState == DataRowState.Detached) continue;
                    // By default, an entry groups with same-key entries on the debit side. For
                    // accounts starting with 32, a credit entry groups with same-key credits
                    // instead, so the two sides merge separately. Other accounts merge both sides
                    // together, except OrderNo 1 entries, which merge only with OrderNo 1 entries
                    // whose RowId is not 1.
                    DataRow[] lotel = AccFiche.Select("FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' and AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "' and Debit>0");
                    if (Convert.ToString(drlFiche[t]["AccCode"]).Trim().StartsWith("32"))
                    {
                        if (Convert.ToDecimal(drlFiche[t]["Credit"]) > 0)
                        {
                            lotel = AccFiche.Select("FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' and AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "' and Credit>0");

                        }
                    }
                    else
                    {
                        lotel = AccFiche.Select("FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' And AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "'");
                        if ((int)drlFiche[t]["OrderNo"] == 1)
                        {
                            lotel = AccFiche.Select("AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "' And FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' And OrderNo=1 and RowId<> 1");

                        }


                    }



                    decimal iDebit = 0;
                    int iCode12 = 0;
                    decimal iCredit = 0;
                    decimal iDebitCurr = 0;
                    decimal iCreditCurr = 0;

                    decimal iVatTL = 0;
                    decimal iVatCurr = 0;

                    // The first entry of the group receives the summed Debit, Credit, both foreign
                    // amounts and Code12, and the others are removed. Vat is summed only when the
                    // account's first three digits exceed 599; otherwise the last entry's Vat is
                    // kept. Vat 18 and 9 give 27 on a 770 account but 9 on a 320 account. The
                    // account must start with three digits, or Substring or ToInt32 throws.
                    if (lotel.Length > 1)
                    {
                        for (int i = 0; i < lotel.Length; i++)
                        {
                            iCode12 += Convert.ToInt32(lotel[i]["Code12"]);
                            iDebit = iDebit + Convert.ToDecimal(lotel[i]["Debit"]);
                            iCredit = iCredit + Convert.ToDecimal(lotel[i]["Credit"]);
                            iDebitCurr = iDebitCurr + Convert.ToDecimal(lotel[i]["DebitCurr"]);
                            iCreditCurr = iCreditCurr + Convert.ToDecimal(lotel[i]["CreditCurr"]);

                            if (Convert.ToString(drlFiche[t]["AccCode"]).Trim().Length > 0)
                            {
                                if (Convert.ToInt32(Convert.ToString(drlFiche[t]["AccCode"]).Trim().Substring(0, 3)) > 599)
                                {
                                    iVatTL = iVatTL + Convert.ToDecimal(lotel[i]["Vat"]);
                                    iVatCurr = iVatCurr + Convert.ToDecimal(lotel[i]["VatCurr"]);

                                }
                                else
                                {
                                    iVatTL = Convert.ToDecimal(lotel[i]["Vat"]);
                                    iVatCurr = Convert.ToDecimal(lotel[i]["VatCurr"]);
                                }

                            }
                        }

                        lotel[0]["Debit"] = iDebit;
                        lotel[0]["Credit"] = iCredit;
                        lotel[0]["DebitCurr"] = iDebitCurr;
                        lotel[0]["CreditCurr"] = iCreditCurr;


                        lotel[0]["Vat"] = iVatTL;
                        lotel[0]["VatCurr"] = iVatCurr;

                        lotel[0]["Code12"] = iCode12;
                        for (int i = 1; i < lotel.Length; i++)
                        {
                            AccFiche.Rows.Remove(lotel[i]);
                        }
                    }
                }
            }
            else
            {
                for (int t = 0; t < drlFiche.Length; t++)
                {
                    if (drlFiche[t].RowState == DataRowState.Deleted || drlFiche[t].RowState == DataRowState.Detached) continue;
                    DataRow[] lotel = AccFiche.Select("FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' And Hotel = '" + Convert.ToString(drlFiche[t]["Hotel"]).Replace("'", "''") + "' and AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "' and Debit>0");
                    if (Convert.ToString(drlFiche[t]["AccCode"]).Trim().StartsWith("32"))
                    {
                        if (Convert.ToDecimal(drlFiche[t]["Credit"]) > 0)
                        {
                            lotel = AccFiche.Select("FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' And Hotel = '" + Convert.ToString(drlFiche[t]["Hotel"]).Replace("'", "''") + "' and AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "' and Credit>0");

                        }
                    }
                    else
                    {
                        lotel = AccFiche.Select("FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' And Hotel = '" + Convert.ToString(drlFiche[t]["Hotel"]).Replace("'", "''") + "' and AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "'");
                        if ((int)drlFiche[t]["OrderNo"] == 1)
                        {
                            lotel = AccFiche.Select("AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "' And FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' And Hotel = '" + Convert.ToString(drlFiche[t]["Hotel"]).Replace("'", "''") + "' And OrderNo=1 and RowId<> 1");

                        }

                        // With UseIncExpCost 1, OrderNo 0 entries on accounts starting with 74
                        // merge only with entries of the same CostCenter, so each cost center
                        // keeps its own line.
                        if ((int)V_DataRow_Paramaters["UseIncExpCost"] == 1)
                        {
                            if (Convert.ToString(drlFiche[t]["AccCode"]).Trim().StartsWith("74") && (int)drlFiche[t]["OrderNo"] == 0)
                            {
                                lotel = AccFiche.Select("AccCode = '" + Convert.ToString(drlFiche[t]["AccCode"]) + "' And FicheDate = '" + (DateTime)drlFiche[t]["FicheDate"] + "' And InvoiceNo = '" + (string)drlFiche[t]["InvoiceNo"] + "' And Hotel = '" + Convert.ToString(drlFiche[t]["Hotel"]).Replace("'", "''") + "' And OrderNo=0 and AccCode LIKE '74%' and CostCenter=" + (int)drlFiche[t]["CostCenter"]);

                            }
                        }

                    }



                    decimal iDebit = 0;
                    int iCode12 = 0;
                    decimal iCredit = 0;
                    decimal iDebitCurr = 0;
                    decimal iCreditCurr = 0;

                    decimal iVatTL = 0;
                    decimal iVatCurr = 0;

                    // Same summing and Vat rule as in the transfer-cost branch.
                    if (lotel.Length > 1)
                    {
                        for (int i = 0; i < lotel.Length; i++)
                        {
                            iCode12 += Convert.ToInt32(lotel[i]["Code12"]);
                            iDebit = iDebit + Convert.ToDecimal(lotel[i]["Debit"]);
                            iCredit = iCredit + Convert.ToDecimal(lotel[i]["Credit"]);
                            iDebitCurr = iDebitCurr + Convert.ToDecimal(lotel[i]["DebitCurr"]);
                            iCreditCurr = iCreditCurr + Convert.ToDecimal(lotel[i]["CreditCurr"]);

                            if (Convert.ToString(drlFiche[t]["AccCode"]).Trim().Length > 0)
                            {
                                if (Convert.ToInt32(Convert.ToString(drlFiche[t]["AccCode"]).Trim().Substring(0, 3)) > 599)
                                {
                                    iVatTL = iVatTL + Convert.ToDecimal(lotel[i]["Vat"]);
                                    iVatCurr = iVatCurr + Convert.ToDecimal(lotel[i]["VatCurr"]);

                                }
                                else
                                {
                                    iVatTL = Convert.ToDecimal(lotel[i]["Vat"]);
                                    iVatCurr = Convert.ToDecimal(lotel[i]["VatCurr"]);
                                }

                            }
                        }

                        lotel[0]["Debit"] = iDebit;
                        lotel[0]["Credit"] = iCredit;
                        lotel[0]["DebitCurr"] = iDebitCurr;
                        lotel[0]["CreditCurr"] = iCreditCurr;


                        lotel[0]["Vat"] = iVatTL;
                        lotel[0]["VatCurr"] = iVatCurr;

                        lotel[0]["Code12"] = iCode12;
                        for (int i = 1; i < lotel.Length; i++)
                        {
                            AccFiche.Rows.Remove(lotel[i]);
                        }
                    }
                }
            }

            // The returned text holds only the balance warnings. Definition errors are reported
            // through omess and V_Error.
            return ErrLog;
        }
        #endregion
        #endregion
    }
}
