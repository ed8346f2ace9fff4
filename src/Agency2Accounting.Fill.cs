/*
 * Loads accounting lookup data and agency buying-invoice data into the static state of
 * Agency2Accounting. do_Fill_TableAdapter rebuilds DataSetAcc from four typed table adapters on
 * P_ConnStr, refreshes the parameter and VAT ratio tables, copies AccFiche and reads two settings
 * from Parameter. set_V_DataTable_VatRatioParam turns the five-slot VatRatioParam row into a
 * row-per-rate lookup table. FillBuyingBack queries the agency database for locked buying invoices
 * matching P_Hotel, P_InvoiceNo and P_InvoiceDate, and splits them into not-transferred and
 * transferred tables.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Linq;

namespace JallaVo
{
    public static partial class Agency2Accounting
    {
        /// <summary>
        /// Rebuilds all accounting lookup state from the database given by P_ConnStr, then sets
        /// V_CurrCalcType and Eledger.
        /// </summary>
        static void do_Fill_TableAdapter()
        {
            // Clearing first lets the method run again: adding a second table with the same name
            // to DataSetAcc would throw.
            DataSetAcc.Tables.Clear();

            AccDataSet.SIHotelCodesDataTable tableSIHotelCodes = new AccDataSet.SIHotelCodesDataTable();
            DataSetAcc.Tables.Add(tableSIHotelCodes);
            AccDataSetTableAdapters.SIHotelCodesTableAdapter adapterSIHotelCodes = new AccDataSetTableAdapters.SIHotelCodesTableAdapter();
            // A failure while setting the connection string is swallowed here and for
            // SAIParameters, so Fill still runs. For SIOperatorCodes and SIIncExpCodes the same
            // failure propagates.
            try
            {
                adapterSIHotelCodes.Connection.ConnectionString = P_ConnStr;
            }
            catch { }
            // The lookup by table name returns the instance added just above, so the cast to the
            // typed table succeeds.
            adapterSIHotelCodes.Fill((AccDataSet.SIHotelCodesDataTable)DataSetAcc.Tables["SIHotelCodes"]);


            AccDataSet.SAIParametersDataTable tableSAIParameters = new AccDataSet.SAIParametersDataTable();
            DataSetAcc.Tables.Add(tableSAIParameters);
            AccDataSetTableAdapters.SAIParametersTableAdapter adapterSAIParameters = new AccDataSetTableAdapters.SAIParametersTableAdapter();
            try
            {
                adapterSAIParameters.Connection.ConnectionString = P_ConnStr;
            }
            catch { }
            // This adapter's Fill takes an extra argument, here the literal "BuyingSale", on top
            // of the target table.
            adapterSAIParameters.Fill((AccDataSet.SAIParametersDataTable)DataSetAcc.Tables["SAIParameters"],"BuyingSale");

            AccDataSet.SIOperatorCodesDataTable tableSIOperatorCodes = new AccDataSet.SIOperatorCodesDataTable();
            DataSetAcc.Tables.Add(tableSIOperatorCodes);
            AccDataSetTableAdapters.SIOperatorCodesTableAdapter adapterSIOperatorCodes = new AccDataSetTableAdapters.SIOperatorCodesTableAdapter();
            adapterSIOperatorCodes.Connection.ConnectionString = P_ConnStr;
            adapterSIOperatorCodes.Fill((AccDataSet.SIOperatorCodesDataTable)DataSetAcc.Tables["SIOperatorCodes"]);

            AccDataSet.SIIncExpCodesDataTable tableSIIncExpCodes = new AccDataSet.SIIncExpCodesDataTable();
            DataSetAcc.Tables.Add(tableSIIncExpCodes);
            AccDataSetTableAdapters.SIIncExpCodesTableAdapter adapterSIIncExpCodes = new AccDataSetTableAdapters.SIIncExpCodesTableAdapter();
            adapterSIIncExpCodes.Connection.ConnectionString = P_ConnStr;
            adapterSIIncExpCodes.Fill((AccDataSet.SIIncExpCodesDataTable)DataSetAcc.Tables["SIIncExpCodes"]);

            

            set_V_DataRow_Paramaters();
            set_V_DataTable_VatRatioParam();

           
            // Copy gives AccFiche its own rows, so later edits do not change accdataset.AccFiche.
            AccFiche = accdataset.AccFiche.Copy();

            System.Data.SqlClient.SqlCommand cmdparam = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            // IsNull maps missing values to 0 so Convert.ToInt32 succeeds. Reading Rows[0]
            // requires the Parameter table to hold at least one row.
            cmdparam.CommandText = "Select top 1 IsNull(CurrCalcType,0) as CurrCalcType,IsNull(Eledger,0) as Eledger from Parameter";
            DataTable tablecurrtype = GenericDataAccess.ExecuteSelectCommand(cmdparam);
            V_CurrCalcType = Convert.ToInt32(tablecurrtype.Rows[0]["CurrCalcType"]);
            Eledger = Convert.ToInt32(tablecurrtype.Rows[0]["Eledger"]);
        }

        /// <summary>
        /// Builds V_DataTable_VatRatioParam with columns Vat, Buying, BuyingReturn, Selling and
        /// SellingReturn from the single VatRatioParam row, which stores five numbered slots side
        /// by side.
        /// </summary>
        public static void set_V_DataTable_VatRatioParam()
        {
            System.Data.SqlClient.SqlCommand cmdParam = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            cmdParam.CommandText = "Select top 1 * from VatRatioParam";
            DataTable table = GenericDataAccess.ExecuteSelectCommand(cmdParam);

            DataTable tableRez = new DataTable();
            tableRez.Columns.Add("Vat", System.Type.GetType("System.Int32"));
            tableRez.Columns.Add("Buying", System.Type.GetType("System.String"));
            tableRez.Columns.Add("BuyingReturn", System.Type.GetType("System.String"));
            tableRez.Columns.Add("Selling", System.Type.GetType("System.String"));
            tableRez.Columns.Add("SellingReturn", System.Type.GetType("System.String"));
            // If VatRatioParam is empty, no slot rows are added and the result holds only the
            // trailing zero row.
            if (table.Rows.Count > 0)
            {
                // A slot becomes a row only when its RatioN is nonzero. For example, with Ratio1 =
                // 8, Ratio2 = 18 and the rest 0, the table gets rows for 8 and 18 with their
                // account codes, followed by the zero row.
                if (Convert.ToInt32(table.Rows[0]["Ratio1"]) != 0)
                    tableRez.Rows.Add(Convert.ToInt32(table.Rows[0]["Ratio1"]), (string)table.Rows[0]["Buying1"], (string)table.Rows[0]["BuyingReturn1"], (string)table.Rows[0]["Selling1"], (string)table.Rows[0]["SellingReturn1"]);
                if (Convert.ToInt32(table.Rows[0]["Ratio2"]) != 0)
                    tableRez.Rows.Add(Convert.ToInt32(table.Rows[0]["Ratio2"]), (string)table.Rows[0]["Buying2"], (string)table.Rows[0]["BuyingReturn2"], (string)table.Rows[0]["Selling2"], (string)table.Rows[0]["SellingReturn2"]);
                if (Convert.ToInt32(table.Rows[0]["Ratio3"]) != 0)
                    tableRez.Rows.Add(Convert.ToInt32(table.Rows[0]["Ratio3"]), (string)table.Rows[0]["Buying3"], (string)table.Rows[0]["BuyingReturn3"], (string)table.Rows[0]["Selling3"], (string)table.Rows[0]["SellingReturn3"]);
                if (Convert.ToInt32(table.Rows[0]["Ratio4"]) != 0)
                    tableRez.Rows.Add(Convert.ToInt32(table.Rows[0]["Ratio4"]), (string)table.Rows[0]["Buying4"], (string)table.Rows[0]["BuyingReturn4"], (string)table.Rows[0]["Selling4"], (string)table.Rows[0]["SellingReturn4"]);
                if (Convert.ToInt32(table.Rows[0]["Ratio5"]) != 0)
                    tableRez.Rows.Add(Convert.ToInt32(table.Rows[0]["Ratio5"]), (string)table.Rows[0]["Buying5"], (string)table.Rows[0]["BuyingReturn5"], (string)table.Rows[0]["Selling5"], (string)table.Rows[0]["SellingReturn5"]);
            }
            // A zero-rate row with empty codes is always appended, so a lookup for VAT 0 finds a
            // row.
            tableRez.Rows.Add(0, "", "", "", "");
            V_DataTable_VatRatioParam = tableRez.Copy();
        
        }
        /// <summary>
        /// Reads locked buying invoices (ServiceType 1, BuySale 0) from the agency database for one
        /// hotel, invoice number and date. It fills V_DataTable_NotTransfered (AccInt 0) and
        /// V_DataTable_Transfered (AccInt 1).
        /// </summary>
        static void FillBuyingBack()
        {
            System.Data.SqlClient.SqlCommand cmd = GenericDataAccess.SqlCreateCommand(P_AgencyConnStr);
            cmd.Parameters.Clear();
            System.Data.SqlClient.SqlCommand cmdParam = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            // The outermost query Y sums Yet and amounts per contract and invoice. This collapses
            // the per-reservation-detail rows of X, which differ only in their summed values.
            cmd.CommandText = " select   ContRecId, Sum(Yet) as Yet, Sum(AmountEB) as AmountEB, Sum(LocalAmountEB) as LocalAmountEB,   TransferType, Hotel, CInDate, Grup1, COutDate, Operator, Currency, Max(Rate) as Rate,   InvoiceNo, Sum(LocalAmount) as LocalAmount, Sum(Amount) as Amount,   InvoiceDate, Transfer, AccFicheNo, Region, Type, PayPercent,AksEarly  from (    ";
            // X groups by reservation detail and takes hotel and operator from the Buy columns
            // when BuyInvoiceHotel is 1. The wrapper adds AksEarly ('Y' when a daily detail uses a
            // buying packet of type 1, else 'N') and that packet's PayPercent, or 0. There is no
            // WHERE clause: the filters appended below extend the ON condition of the last INNER
            // JOIN, which filters the same way.
            cmd.CommandText += "select X.*,  ISNULL                           ((SELECT     TOP (1) CASE WHEN isnull(p.PacketType, 0) = 1 THEN 'Y' ELSE 'N' END AS T                               FROM         ResDailyDetail AS rdd LEFT OUTER JOIN                                                     Packet AS p ON p.RecId = rdd.PacketId                               WHERE     (rdd.ResDetailId = RdRecId ) AND (p.PacketType = 1)  and p.BuySale = 0              ), 'N') AS [AksEarly]  ,                          Isnull((SELECT     TOP (1) isnull(p.PayPercent,0)                              FROM         ResDailyDetail AS rdd LEFT OUTER JOIN                                                    Packet AS p ON p.RecId = rdd.PacketId                             WHERE     (rdd.ResDetailId = RdRecId ) AND (p.PacketType = 1) and p.BuySale = 0              ),0) AS paypercent                               from                              (  SELECT     ReservationDetail.RecId as RdRecId,Contract.RecId as ContRecId,Max(InvoiceCalcControl.RecId) as RecId,SUM(ReservationDetail.Adult) AS Yet, 0.00 AS AmountEB, 0.00 AS LocalAmountEB, 'Buying Invoice' AS TransferType,  Hotel.HotelCode as Hotel,  min(ReservationDetail.CheckinDate) AS CInDate, ' ' AS Grup1,Max(ReservationDetail.CheckOutDate) AS COutDate, Operator.OperatorCode AS Operator,  Currency.CurencyCode AS Currency, max(InvoiceMatch.Rate) as Rate, InvoiceMatch.InvoiceNo, SUM(InvoiceMatch.LocalAmount) AS LocalAmount,                        SUM(InvoiceMatch.CurrAmount) AS Amount, InvoiceMatch.InvoiceDate, InvoiceMatch.AccInt AS Transfer, InvoiceMatch.AccIntNo AS AccFicheNo, SubRegion.code as Region,InvoiceMatch.Type   FROM         Hotel INNER JOIN                        ReservationDetail ON Hotel.RecId = Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end  INNER JOIN  Contract on ReservationDetail.BuyInvContractId = Contract.RecId INNER JOIN                        InvoiceCalcControl ON ReservationDetail.RecId = InvoiceCalcControl.ResDetailId INNER JOIN                    Reservation ON ReservationDetail.ReservationId = Reservation.RecId INNER JOIN                        Operator ON Operator.RecId = Case When ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyOperatorId else  Reservation.OperatorId end INNER JOIN                        InvoiceMatch ON InvoiceCalcControl.RecId = InvoiceMatch.InvoiceControlId INNER JOIN                        Currency ON InvoiceMatch.CurrencyId = Currency.RecId INNER JOIN                        Region ON Hotel.Region = Region.RecId AND Hotel.TransferRegion = Region.RecId INNER JOIN                        SubRegion ON Region.SubRegionId = SubRegion.RecId  AND (InvoiceCalcControl.ServiceType = 1) AND (InvoiceCalcControl.BuySale = 0) ";

           // The filter values travel as SQL parameters, not as concatenated text.
           cmd.CommandText += " And Hotel.HotelCode = @Hotel "; //HOTEL Code
            cmd.Parameters.Add("Hotel", SqlDbType.VarChar).Value = P_Hotel;
            cmd.CommandText += " And InvoiceMatch.InvoiceNo = @InvoiceNo "; //Invoice No
            cmd.Parameters.Add("InvoiceNo", SqlDbType.VarChar).Value = P_InvoiceNo;
            cmd.CommandText += " And InvoiceMatch.InvoiceDate = @InvoiceDate "; //Invoice Date
            cmd.Parameters.Add("InvoiceDate", SqlDbType.DateTime).Value = P_InvoiceDate;
            // P_TransferCost equal to 1 selects only invoice match lines of Type 2. Any other
            // value excludes them, and a null Type counts as 0.
            if (P_TransferCost == 1)//Transfer Maliyeti
            {
                cmd.CommandText += " And Isnull(InvoiceMatch.Type,0)=2 ";
            }
            else
            {
                cmd.CommandText += " And Isnull(InvoiceMatch.Type,0)<>2 ";
            }
            // The same text and parameters serve both queries; only @AccInt changes between the
            // two executions.
            cmd.CommandText += " and InvoiceCalcControl.Lock =1  and Isnull(InvoiceMatch.AccInt,0)=@AccInt  GROUP BY  Hotel.HotelCode, Operator.OperatorCode,Currency.CurencyCode   ,InvoiceMatch.InvoiceNo,InvoiceMatch.InvoiceDate,SubRegion.Code,InvoiceMatch.AccInt,InvoiceMatch.AccIntno,InvoiceMatch.Type   ,Case When  ReservationDetail.BuyInvoiceHotel = 1 then ReservationDetail.BuyHotelId else ReservationDetail.HotelId end              ,Contract.RecId,  ReservationDetail.BuyInvContractId   ,ReservationDetail.RecId             ) as X  ) as Y  Group by  ContRecId,   TransferType, Hotel, CInDate, Grup1, COutDate, Operator, Currency,   InvoiceNo,   InvoiceDate, Transfer, AccFicheNo, Region, Type,PayPercent,AksEarly ";
            cmd.Parameters.Add("AccInt", SqlDbType.Int).Value = 0;
            V_DataTable_NotTransfered = GenericDataAccess.ExecuteSelectCommand(cmd);
            // The loaded columns are made writable before the rows below are changed.
            V_DataTable_NotTransfered.Columns["Rate"].ReadOnly = false;
            V_DataTable_NotTransfered.Columns["AksEarly"].ReadOnly = false;
            foreach (DataRow row in V_DataTable_NotTransfered.Rows)
            {
                // Rate is recomputed as LocalAmount / Amount, replacing the SQL Max(Rate). For
                // example, 3000 / 100 gives 30. A zero Amount is replaced by 1, so LocalAmount 50
                // with Amount 0 gives 50 instead of a division error.
                row["Rate"] = (Convert.ToDecimal(row["LocalAmount"]) / Convert.ToDecimal(Convert.ToDecimal(row["Amount"]) == 0 ? 1 : row["Amount"]));

                // The currency code "YTL" is reported as "TL".
                if ((string)row["Currency"] == "YTL")
                    row["Currency"] = "TL";

            }
            // Reruns the same command for transferred invoices. Unlike the not-transferred rows,
            // these rows keep the SQL rate and currency code as returned.
            cmd.Parameters["AccInt"].Value = 1;
            V_DataTable_Transfered = GenericDataAccess.ExecuteSelectCommand(cmd);
            V_DataTable_Transfered.Columns["Rate"].ReadOnly = false;


        }

    }
}
