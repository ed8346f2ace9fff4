/*
 * Moves agency invoice totals into an accounting database and reverses such transfers, with one
 * public entry point each for the buying and selling side, forward and back. Each entry point
 * resets the shared static fields through sifirla, then reads the accounting connection settings
 * from the current user's registry and returns at once with a resType 6 message if any setting is
 * empty. It then loads parameters, queries the agency database into the static tables, and runs
 * the transfer or reversal step. Every outcome is reported as a ResultMessage in the shared omess
 * list, and a failed stage stops the stages after it. All state is static and overwritten at the
 * start of every call, so each call's data lasts only until the next call begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;


namespace JallaVo
{
    public static partial class Agency2Accounting
    {

        #region DataRows
        /// <summary>
        /// Parameter row read by FillSellingBack for its UseRegion and UseIncExpHotel flags.
        /// sifirla does not reset it, so it keeps the row from an earlier call until
        /// set_V_DataRow_Paramaters assigns it again.
        /// </summary>
        private static DataRow V_DataRow_Paramaters;
        #endregion

        #region Variables
        /// <summary>
        /// Agency-side connection string, copied from the entry point's argument and used by the
        /// agency query commands.
        /// </summary>
        private static String P_AgencyConnStr;
        /// <summary>
        /// Accounting-side connection string built from registry values by GetConnStringAcc; it
        /// stays empty when the registry check fails.
        /// </summary>
        private static String P_ConnStr;
        /// <summary>
        /// Invoice filter values copied from the entry point's arguments; the fill queries match
        /// rows against them exactly.
        /// </summary>
        private static DateTime P_InvoiceDate;
        private static String P_InvoiceNo;
        private static String P_Hotel;
        /// <summary>
        /// Only BuyingInt sets this; the other entry points leave it at the 0 that sifirla assigns.
        /// </summary>
        private static int P_TransferCost;
        /// <summary>
        /// Company code read from the registry value Prg_Company, not from any argument.
        /// </summary>
        private static String P_V_Company;
        private static String P_Operator;
        private static String V_TransferType_Selling;
        private static String V_TransferType_Buying;
        /// <summary>
        /// Reset to 0 and "TL" by sifirla before each run, so any value set during one call does
        /// not carry into the next.
        /// </summary>
        private static int V_CurrCalcType;
        private static String V_SysCurrencyCode;
        /// <summary>
        /// User code read from the registry value Prg_User as a side effect of GetConnStringAcc.
        /// </summary>
        private static String V_UserCode;
        private static String VP_SejourServer;
        private static String transmessage;
        /// <summary>
        /// Checked by BuyingInt after do_SejourBuying: when true, the balance-check lines are
        /// dropped and the transfer is skipped.
        /// </summary>
        private static bool V_Error;
        private static int Eledger;
        /// <summary>
        /// Chooses the query shape in FillSellingBack: true selects transfer-only invoice rows,
        /// false selects reservation-based rows.
        /// </summary>
        private static bool OnlyTransfer;
        /// <summary>
        /// Result list returned by every public entry point; the helpers append to it, and the
        /// entry points test its count to decide whether to stop.
        /// </summary>
        private static System.Collections.Generic.List<ResultMessage> omess;
        #endregion

        #region DataTables
        /// <summary>
        /// BuyingInt checks the row count of this table after do_SejourBuying to decide between the
        /// "nothing to transfer" message and the transfer.
        /// </summary>
        private static DataTable AccFiche;
        /// <summary>
        /// BuyingBack checks this table's row count after FillBuyingBack to decide whether anything
        /// can be reversed.
        /// </summary>
        private static DataTable V_DataTable_Transfered;
        /// <summary>
        /// Holds the raw selling query result in FillSellingBack before it is copied into
        /// accdataset.NotTransferedSale.
        /// </summary>
        private static DataTable V_DataTable_NotTransfered;
        private static DataTable V_DataTable_VatRatioParam;
        private static DataSet DataSetAcc;
        /// <summary>
        /// Typed data set whose NotTransferedSale table the selling entry points test for rows;
        /// sifirla replaces it, so every call starts with empty tables.
        /// </summary>
        private static AccDataSet accdataset;
        private static RenlatorDataSet sednadataset;
        #endregion


        #region SellingBack

        #region Generated  methods

        /// <summary>
        /// Puts every static field except V_DataRow_Paramaters back to a starting value and gives
        /// each table and data set a new instance. Because omess becomes a new list rather than
        /// being cleared, a list returned by an earlier call is left unchanged. P_InvoiceDate is
        /// set to the current time only until the caller's date overwrites it.
        /// </summary>
        private static void sifirla()
        {
            //Variable

            P_AgencyConnStr = "";
            P_ConnStr = "";
            P_InvoiceDate = DateTime.Now;
            P_InvoiceNo = "";
            P_Hotel = "";
            P_TransferCost = 0;
            P_V_Company = "";
            V_TransferType_Selling = "";
            V_CurrCalcType = 0;
            V_SysCurrencyCode = "TL";
            V_TransferType_Buying = "";
            V_UserCode = "";
            AccFiche = new DataTable();
            V_DataTable_Transfered = new DataTable();
            V_DataTable_NotTransfered = new DataTable();
            V_DataTable_VatRatioParam = new DataTable();
            VP_SejourServer = "";
            DataSetAcc = new DataSet("oAccDataSet");
            accdataset = new AccDataSet();
            sednadataset = new RenlatorDataSet();
            transmessage = "";
            V_Error = false;
            Eledger = 0;
            omess = new System.Collections.Generic.List<ResultMessage>();
            OnlyTransfer = false;
            P_Operator = "";

        }
        /// <summary>
        /// Builds the accounting connection string from values under
        /// Software\DraviZa\AgencyOnlineInt in HKEY_CURRENT_USER. It creates the keys if they are
        /// missing and creates any of the six values that is absent as an empty string, so the
        /// GetValue calls below always find a value. As a side effect it fills V_UserCode and
        /// P_V_Company. On an empty setting it adds a resType 6 message and returns the unchanged
        /// P_ConnStr, which sifirla left empty. Callers detect the failure through omess.Count, not
        /// through the return value.
        /// </summary>
        private static String GetConnStringAcc()
        {
            String s = "";
            RegistryKey rk;
            bool bul = false;
            rk = Registry.CurrentUser;
            // Opens the key with write access, because missing subkeys and values are created
            // under it.
            rk = rk.OpenSubKey(@"Software\", true);
            if (rk.OpenSubKey("DraviZa", true) == null)
            {
                rk.CreateSubKey("DraviZa");
            }
            rk = rk.OpenSubKey("DraviZa", true);

            if (rk.OpenSubKey("AgencyOnlineInt", true) == null)
            {
                rk.CreateSubKey("AgencyOnlineInt");
            }
            rk = rk.OpenSubKey("AgencyOnlineInt", true);

            // The name list is taken once, before any value is added, so each loop below checks
            // only the names that existed when the key was opened.
            String[] strCheck = rk.GetValueNames();

            bul = false;
            // Names are trimmed before comparison, so a value stored as "Server " with a trailing
            // space also counts as present.
            for (int i = 0; i < strCheck.Length; i++)
            {
                if (strCheck[i].Trim() == "Server")
                {
                    bul = true;
                    break;
                }
            }
            if (!bul)
            {
                rk.SetValue("Server", "");
            }

            bul = false;
            for (int i = 0; i < strCheck.Length; i++)
            {
                if (strCheck[i].Trim() == "Database")
                {
                    bul = true;
                    break;
                }
            }
            if (!bul)
            {
                rk.SetValue("Database", "");
            }
            bul = false;
            for (int i = 0; i < strCheck.Length; i++)
            {
                if (strCheck[i].Trim() == "User")
                {
                    bul = true;
                    break;
                }
            }
            if (!bul)
            {
                rk.SetValue("User", "");
            }
            bul = false;
            for (int i = 0; i < strCheck.Length; i++)
            {
                if (strCheck[i].Trim() == "Pass")
                {
                    bul = true;
                    break;
                }
            }
            if (!bul)
            {
                rk.SetValue("Pass", "");
            }
            bul = false;
            for (int i = 0; i < strCheck.Length; i++)
            {
                if (strCheck[i].Trim() == "Prg_User")
                {
                    bul = true;
                    break;
                }
            }
            if (!bul)
            {
                rk.SetValue("Prg_User", "");
            }

            bul = false;
            for (int i = 0; i < strCheck.Length; i++)
            {
                if (strCheck[i].Trim() == "Prg_Company")
                {
                    bul = true;
                    break;
                }
            }
            if (!bul)
            {
                rk.SetValue("Prg_Company", "");
            }

            // Each value is trimmed, so a setting made only of spaces counts as empty in the check
            // below.
            String ServerName = rk.GetValue("Server").ToString().Trim();
            String DBName = rk.GetValue("Database").ToString().Trim();
            String User = rk.GetValue("User").ToString().Trim();
            String Pass = rk.GetValue("Pass").ToString().Trim();
            V_UserCode = rk.GetValue("Prg_User").ToString().Trim();
            P_V_Company = rk.GetValue("Prg_Company").ToString().Trim();
            rk.Close();


            // One empty setting is enough to block the run. For example, filled Server, Database,
            // User, Prg_User and Prg_Company with an empty Pass still produce the registry
            // message, and no connection string is built.
            if (ServerName.Trim().Length == 0
            || DBName.Trim().Length == 0
            || User.Trim().Length == 0
            || Pass.Trim().Length == 0
            || V_UserCode.Trim().Length == 0
            || P_V_Company.Trim().Length == 0
            )
            {
                ResultMessage _resMessage = new ResultMessage();
                _resMessage.ficheNo = "0";
                _resMessage.resType = 6;
                _resMessage.resDescription = "Registry Kontrol";
                _resMessage.message = "Registry Ayarlarını Kontrol Ediniz";
                omess.Add(_resMessage);
            }
            else
            {
                P_ConnStr = get_ConnectionStringAcc(ServerName, DBName, User, Pass);
            }
            // Returns the field, not a local, so a failed check returns whatever P_ConnStr held,
            // which after sifirla is "".
            return P_ConnStr;
        }
        /// <summary>
        /// Concatenates the values into a SQL Server login-style connection string, inserted as-is
        /// without quoting. For example, server "srv", database "db", user "u" and password "p"
        /// give "initial catalog=db;data source=srv;user id=u;password=p;Packet Size=8000".
        /// </summary>
        private static String get_ConnectionStringAcc(String Pr_Server, String Pr_Database, String Pr_User, String Pr_Password)
        {

            String get_ConnectionString = "initial catalog=" + Pr_Database
            + ";data source=" + Pr_Server
            + ";user id=" + Pr_User
            + ";password=" + Pr_Password
            + ";Packet Size=8000";

            return get_ConnectionString;
        }
        #endregion Generated Methods
        /// <summary>
        /// Buying-side transfer. It runs these stages in order: registry settings, parameter load,
        /// record query with balance check, then transfer. A failure in a stage stops the stages
        /// after it. Returns the collected messages. On a failure the list holds a message with
        /// resType 1 (parameter load), 2 (query) or 3 (transfer), and resType 7 when no records are
        /// found.
        /// </summary>
        public static System.Collections.Generic.List<ResultMessage> BuyingInt(String AgencyConnStr, DateTime InvoiceDate, String InvoiceNo, String Hotel, int TransferCost)
        {

            sifirla();
            omess = new System.Collections.Generic.List<ResultMessage>();
            P_AgencyConnStr = AgencyConnStr;
            P_ConnStr = GetConnStringAcc();
            // A non-empty list at this point can only hold the registry message from
            // GetConnStringAcc, so the run ends before any database work.
            if (omess.Count() > 0) return omess;

            P_InvoiceDate = InvoiceDate;
            P_InvoiceNo = InvoiceNo;
            P_Hotel = Hotel;
            P_TransferCost = TransferCost;

            bool bStop = false;
            #region Load Parameters
            try
            {
                do_Fill_TableAdapter();
            }
            catch (System.Exception Ex)
            {
                // Any earlier entries are dropped, so a parameter-load failure returns only this
                // one message.
                omess.Clear();
                ResultMessage resMessage = new ResultMessage();
                resMessage.ficheNo = "0";
                resMessage.resType = 1;
                resMessage.resDescription = "Tanım Yükleme Hatası";
                resMessage.message = "Tanımlar Yüklenirken Bir Hatayla Karşılaşıldı " + Ex.Message;
                omess.Add(resMessage);
                bStop = true;
            }
            #endregion
            #region  DataSet Fill
            if (!bStop)
            {
                try
                {
                    // The returned text holds balance-check lines separated by
                    // Environment.NewLine. Each line becomes a separate resType -1 message. For
                    // example, "A" + NewLine + "B" gives two messages. Empty entries are kept, so
                    // a trailing newline adds an empty message.
                    String CheckMessage = do_SejourBuying();
                    // Balance-check messages are only informational: they do not set bStop, so the
                    // transfer below still runs when AccFiche has rows.
                    if (!V_Error)
                    {
                        if (CheckMessage.Trim().Length > 0)
                        {
                            String[] CheckArray = CheckMessage.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.None);
                            foreach (String Item in CheckArray)
                            {
                                ResultMessage resMessage = new ResultMessage();
                                resMessage.ficheNo = "0";
                                resMessage.resType = -1;
                                resMessage.resDescription = "Bakiye Kontrol";
                                resMessage.message = Item;
                                omess.Add(resMessage);
                            }
                        }
                    }
                }
                catch (System.Exception Ex)
                {

                    ResultMessage resMessage = new ResultMessage();
                    resMessage.ficheNo = "0";
                    resMessage.resType = 2;
                    resMessage.resDescription = "Kayıt Sorgulama Hatası";
                    resMessage.message = "Kayıtlar Getirilirken Bir Hatayla Karşılaşıldı " + Ex.Message;
                    omess.Add(resMessage);
                    bStop = true;
                }
            }
            // V_Error set by do_SejourBuying also skips the transfer, although no message is added
            // here for that case.
            if (!bStop && !V_Error)
            {

                if (AccFiche.Rows.Count == 0)
                {
                    ResultMessage resMessage = new ResultMessage();
                    resMessage.ficheNo = "0";
                    resMessage.resType = 7;
                    resMessage.resDescription = "Kayıt Bulunamadı";
                    resMessage.message = "Aktarılacak Kayıt Bulunamadı";
                    omess.Add(resMessage);
                    bStop = true;
                }
                else
                {
                    try
                    {
                        do_SejourBuyingTransfer();
                    }
                    catch (System.Exception Ex)
                    {
                        ResultMessage resMessage = new ResultMessage();
                        resMessage.ficheNo = "0";
                        resMessage.resType = 3;
                        resMessage.resDescription = "Aktarım Hatası";
                        resMessage.message = "Aktarım İşleminde Bir Hatayla Karşılaşıldı " + Ex.Message;
                        omess.Add(resMessage);
                        bStop = true;
                    }
                }
            }
            #endregion




            return omess;

        }

        private static void readreg()
        {

        }
        /// <summary>
        /// Buying-side reversal. Unlike BuyingInt, it loads no parameter tables and uses no
        /// transfer cost before querying. It reports resType 2 for a query failure, 5 when nothing
        /// is found to reverse and 3 for a reversal failure.
        /// </summary>
        public static System.Collections.Generic.List<ResultMessage> BuyingBack(String AgencyConnStr, DateTime InvoiceDate, String InvoiceNo, String Hotel)
        {

            sifirla();
            omess = new System.Collections.Generic.List<ResultMessage>();
            P_AgencyConnStr = AgencyConnStr;
            P_ConnStr = GetConnStringAcc();
            if (omess.Count() > 0) return omess;

            P_InvoiceDate = InvoiceDate;
            P_InvoiceNo = InvoiceNo;
            P_Hotel = Hotel;
            bool bStop = false;

            #region Service Data

            try
            {
                FillBuyingBack();
            }
            catch (System.Exception Ex)
            {
                ResultMessage resMessage = new ResultMessage();
                resMessage.ficheNo = "0";
                resMessage.resType = 2;
                resMessage.resDescription = "Kayıt Sorgulama Hatası";
                resMessage.message = "Kayıtlar Getirilirken Bir Hatayla Karşılaşıldı " + Ex.Message;
                omess.Add(resMessage);
                bStop = true;
            }
            #endregion
            #region Geri Alma
            if (!bStop)
            {
                try
                {
                    // An empty result is reported but does not set bStop; since no stage follows,
                    // the method simply returns that message.
                    if (V_DataTable_Transfered.Rows.Count == 0)
                    {

                        ResultMessage resMessage = new ResultMessage();
                        resMessage.ficheNo = "0";
                        resMessage.resType = 5;
                        resMessage.resDescription = "Geri Alma ";
                        resMessage.message = "Geri Alınacak Kayıt Bulunamadı ";
                        omess.Add(resMessage);

                    }
                    else
                    {
                        do_Back_SejourBuyingTransfer();
                    }
                }
                catch (System.Exception Ex)
                {
                    ResultMessage resMessage = new ResultMessage();
                    resMessage.ficheNo = "0";
                    resMessage.resType = 3;
                    resMessage.resDescription = "Aktarım Hatası";
                    resMessage.message = "Aktarım İşleminde Bir Hatayla Karşılaşıldı " + Ex.Message;
                    omess.Add(resMessage);
                    bStop = true;
                }
            }
            #endregion
            return omess;

        }
        /// <summary>
        /// Selling-side transfer for one operator's invoice, with onlyTransfer choosing
        /// transfer-only invoices. The stages are parameter load, Do_SejourSelling, then
        /// SejourSellingTransfer. Its resType codes differ from the buying side: query failure is
        /// 3, transfer failure is 4, and "no records" is 2.
        /// </summary>
        public static System.Collections.Generic.List<ResultMessage> SellingInt(String AgencyConnStr, DateTime InvoiceDate, String InvoiceNo, String Operator, Boolean onlyTransfer)
        {
            sifirla();
            omess = new System.Collections.Generic.List<ResultMessage>();
            P_AgencyConnStr = AgencyConnStr;
            P_ConnStr = GetConnStringAcc();
            if (omess.Count() > 0) return omess;
            P_InvoiceDate = InvoiceDate;
            P_InvoiceNo = InvoiceNo;
            P_Operator = Operator;
            OnlyTransfer = onlyTransfer;


            bool bStop = false;
            #region Load Parameters
            try
            {
                do_Fill_TableAdapter();
            }
            catch (System.Exception Ex)
            {
                omess.Clear();
                ResultMessage resMessage = new ResultMessage();
                resMessage.ficheNo = "0";
                resMessage.resType = 1;
                resMessage.resDescription = "Tanım Yükleme Hatası";
                resMessage.message = "Tanımlar Yüklenirken Bir Hatayla Karşılaşıldı " + Ex.Message;
                omess.Add(resMessage);
                bStop = true;
            }
            #endregion

            #region Service Data
            if (!bStop)
            {
                try
                {
                    Do_SejourSelling();
                    // Any message added by Do_SejourSelling counts as a reason to stop, whatever
                    // its resType.
                    if (omess.Count > 0)
                    {
                        bStop = true;
                    }
                    else
                    {
                        // The row check uses accdataset.NotTransferedSale, so the selling query is
                        // expected to fill that typed table.
                        if (accdataset.NotTransferedSale.Rows.Count == 0)
                        {

                            ResultMessage resMessage = new ResultMessage();
                            resMessage.ficheNo = "0";
                            resMessage.resType = 2;
                            resMessage.resDescription = "Kayıt Bulunamadı";
                            resMessage.message = "Aktarılacak Kayıt Bulunamadı ";
                            omess.Add(resMessage);
                            bStop = true;
                        }
                    }
                }
                catch (System.Exception Ex)
                {
                    ResultMessage resMessage = new ResultMessage();
                    resMessage.ficheNo = "0";
                    resMessage.resType = 3;
                    resMessage.resDescription = "Kayıt Sorgulama Hatası";
                    resMessage.message = "Kayıtlar Getirilirken Bir Hatayla Karşılaşıldı " + Ex.Message;
                    omess.Add(resMessage);
                    bStop = true;
                }
            }

            #endregion

            if (!bStop)
            {
                try
                {
                    SejourSellingTransfer();
                }
                catch (System.Exception Ex)
                {
                    ResultMessage resMessage = new ResultMessage();
                    resMessage.ficheNo = "0";
                    resMessage.resType = 4;
                    resMessage.resDescription = "Aktarım Hatası";
                    resMessage.message = "Aktarım İşleminde Bir Hatayla Karşılaşıldı " + Ex.Message;
                    omess.Add(resMessage);
                    bStop = true;
                }

            }
            return omess;
        }
        /// <summary>
        /// Selling-side reversal. Instead of the full parameter load it only sets
        /// V_DataRow_Paramaters, which FillSellingBack needs for its region and hotel flags.
        /// FillSellingBack runs with its default AccInt of 1, so it selects invoice rows already
        /// marked as integrated, and BackSejourSelling then reverses them.
        /// </summary>
        public static System.Collections.Generic.List<ResultMessage> SellingBack(String AgencyConnStr, DateTime InvoiceDate, String InvoiceNo, String Operator, Boolean onlyTransfer)
        {
            sifirla();
            omess = new System.Collections.Generic.List<ResultMessage>();
            P_AgencyConnStr = AgencyConnStr;
            P_ConnStr = GetConnStringAcc();
            if (omess.Count() > 0) return omess;
            P_InvoiceDate = InvoiceDate;
            P_InvoiceNo = InvoiceNo;
            P_Operator = Operator;
            OnlyTransfer = onlyTransfer;
            bool bStop = false;
            // This call is outside any try block, so an exception from it reaches the caller
            // instead of becoming a ResultMessage.
            set_V_DataRow_Paramaters();

            #region Service Data
            try
            {
                FillSellingBack();
                // The list is empty after the registry check passes, so a count above zero here
                // means FillSellingBack reported a problem.
                if (omess.Count > 0)
                {
                    bStop = true;
                }
                else
                {
                    // Although named NotTransferedSale, for this path the table holds the rows
                    // FillSellingBack selected with AccInt = 1.
                    if (accdataset.NotTransferedSale.Rows.Count == 0)
                    {

                        ResultMessage resMessage = new ResultMessage();
                        resMessage.ficheNo = "0";
                        resMessage.resType = 2;
                        resMessage.resDescription = "Kayıt Bulunamadı";
                        resMessage.message = "Geri Alınacak Kayıt Bulunamadı ";
                        omess.Add(resMessage);
                        bStop = true;
                    }
                }
            }
            catch (System.Exception Ex)
            {
                ResultMessage resMessage = new ResultMessage();
                resMessage.ficheNo = "0";
                resMessage.resType = 3;
                resMessage.resDescription = "Kayıt Sorgulama Hatası";
                resMessage.message = "Kayıtlar Getirilirken Bir Hatayla Karşılaşıldı " + Ex.Message;
                omess.Add(resMessage);
                bStop = true;
            }

            #endregion
            #region Geri Alma
            if (!bStop)
            {
                try
                {



                    BackSejourSelling();


                }
                catch (System.Exception Ex)
                {
                    ResultMessage resMessage = new ResultMessage();
                    resMessage.ficheNo = "0";
                    resMessage.resType = 4;
                    resMessage.resDescription = "Aktarım Hatası";
                    resMessage.message = "Aktarım İşleminde Bir Hatayla Karşılaşıldı " + Ex.Message;
                    omess.Add(resMessage);
                    bStop = true;
                }
            }
            #endregion
            return omess;

        }

        #region FillSellingBack

        /// <summary>
        /// Selects selling invoice lines for one operator, invoice number and invoice date, whose
        /// AccInt, with null read as 0, equals the argument. The lines are summed per currency,
        /// rate, stay dates and invoice, and the result is loaded into
        /// accdataset.NotTransferedSale. The OnlyTransfer flag chooses between a transfer-only
        /// query and a reservation-based query.
        /// </summary>
        private static void FillSellingBack(int AccInt = 1)
        {
            SqlCommand cmdAgency = GenericDataAccess.SqlCreateCommand(P_AgencyConnStr);
            SqlCommand cmdAcc = GenericDataAccess.SqlCreateCommand(P_ConnStr);


            if (V_DataTable_NotTransfered != null)
            {
                V_DataTable_NotTransfered.Clear();
            }
            if (V_DataTable_Transfered != null)
            {
                V_DataTable_Transfered.Clear();
            }
            if (V_DataTable_NotTransfered != null)
            {
                V_DataTable_NotTransfered.Clear();
            }
            if (V_DataTable_Transfered != null)
            {
                V_DataTable_Transfered.Clear();
            }

            // The transfer-only branch takes InvoiceMatch rows of Type 2 that are linked to
            // OnlyTransfer records. Region and hotel are always empty strings here, and
            // V_DataRow_Paramaters is not read.
            if (OnlyTransfer)
            {
                cmdAgency.CommandText = "SELECT     InvoiceMatch.Type, Operator.OperatorCode, OnlyTransfer.BeginDate AS CheckinDate, " +
                                          "              OnlyTransfer.EndDate AS CheckOutDate, Currency.CurencyCode,  " +
                                          "               InvoiceMatch.Rate, InvoiceMatch.InvoiceDate AS Tarih, SUM(InvoiceMatch.LocalAmount) AS LocalAmount, " +
                                          "              SUM(InvoiceMatch.CurrAmount) AS CurrAmount,  " +
                                          "               InvoiceMatch.InvoiceNo, Operator.OperatorName AS turopadi,'' AS Region, '' AS Hotel, InvoiceMatch.AccInt, InvoiceMatch.AccIntNo " +
                                          " FROM         OnlyTransfer INNER JOIN " +
                                          "              Operator ON OnlyTransfer.OperatorId = Operator.RecId INNER JOIN " +
                                          "              InvoiceMatch ON OnlyTransfer.RecId = InvoiceMatch.OnlyTransferId INNER JOIN " +
                                          "              Currency ON InvoiceMatch.CurrencyId = Currency.RecId " +
                                          " WHERE     InvoiceMatch.Type=2 ";
                cmdAgency.CommandText += " And Operator.OperatorCode = @Operator ";
                cmdAgency.Parameters.Add("Operator", System.Data.SqlDbType.VarChar).Value = P_Operator;
                cmdAgency.CommandText += " And InvoiceMatch.InvoiceNo =  @InvoiceNo ";
                // A null invoice number is sent as an empty string, so it matches only rows whose
                // InvoiceNo is empty.
                cmdAgency.Parameters.Add("InvoiceNo", System.Data.SqlDbType.VarChar).Value = P_InvoiceNo ?? "";
                cmdAgency.CommandText += " And InvoiceMatch.InvoiceDate = @InvoiceDateFrom ";
                // The date is compared with equality, so a value carrying a time of day matches
                // only rows stored with that exact time.
                cmdAgency.Parameters.Add("InvoiceDateFrom", System.Data.SqlDbType.DateTime).Value = P_InvoiceDate;
                cmdAgency.CommandText += " and Isnull(InvoiceMatch.AccInt,0)=@AccInt " +
                                         " GROUP BY OnlyTransfer.BeginDate, OnlyTransfer.EndDate, InvoiceMatch.Type, Operator.OperatorCode, " +
                                         " OnlyTransfer.BeginDate, OnlyTransfer.EndDate, Currency.CurencyCode,  " +
                                         "  InvoiceMatch.Rate, InvoiceMatch.InvoiceDate, InvoiceMatch.InvoiceNo, " +
                                         " Operator.OperatorName, InvoiceMatch.AccInt, InvoiceMatch.AccIntNo ";
            }
            else
            {

                // The reservation-based branch groups reservation lines. The optional Region and
                // Hotel columns depend on the parameter row.
                cmdAgency.CommandText = " SELECT    InvoiceMatch.Type, Operator.OperatorCode, ReservationDetail.CheckinDate, ReservationDetail.CheckOutDate, Currency.CurencyCode, InvoiceMatch.Rate,  " +
                                  " InvoiceMatch.InvoiceDate AS Tarih, Sum(InvoiceMatch.LocalAmount) as LocalAmount, sum(InvoiceMatch.CurrAmount) as CurrAmount, InvoiceMatch.InvoiceNo, Operator.OperatorName AS turopadi,";
                // The flag is unboxed straight to int, so the column must hold an Int32. Any other
                // type throws InvalidCastException, and a null parameter row throws before the
                // query runs.
                if ((int)V_DataRow_Paramaters["UseRegion"] == 1)
                {
                    cmdAgency.CommandText += " SubRegion.Code AS Region,";
                }
                else
                {
                    cmdAgency.CommandText += " '' AS Region,";
                }


                if ((int)V_DataRow_Paramaters["UseIncExpHotel"] == 1)
                {
                    cmdAgency.CommandText += " HOtel.HotelCode As Hotel, ";
                }
                else
                {
                    cmdAgency.CommandText += " '' as Hotel ,";
                }

                // The operator is resolved through a CASE expression. When
                // ReservationDetail.SaleInvoiceHotel is 1 the sale operator of the line is used,
                // otherwise the operator of the reservation. The operator filter below then
                // applies to that resolved operator.
                cmdAgency.CommandText += " InvoiceMatch.AccInt, InvoiceMatch.AccIntNo " +
                    " FROM         Region with (nolock) INNER JOIN " +
                       "                       Hotel ON Region.RecId = Hotel.Region INNER JOIN " +
                       "                       SubRegion ON Region.SubRegionId = SubRegion.RecId RIGHT OUTER JOIN " +
                       "                       InvoiceMatch INNER JOIN " +
                       "                       InvoiceCalcControl ON InvoiceMatch.InvoiceControlId = InvoiceCalcControl.RecId RIGHT OUTER JOIN " +
                       "                       ReservationDetail ON InvoiceCalcControl.ResDetailId = ReservationDetail.RecId LEFT OUTER JOIN " +
                       "                       Reservation ON ReservationDetail.ReservationId = Reservation.RecId LEFT OUTER JOIN " +
                       "                       Operator ON " +
                       "                        Operator.RecId = CASE WHEN ReservationDetail.SaleInvoiceHotel = 1 THEN ReservationDetail.SaleOperatorId ELSE Reservation.OperatorId " +
                       "                        END ON Hotel.RecId = ReservationDetail.HotelId LEFT OUTER JOIN " +
                       "                       Currency ON InvoiceCalcControl.CurrencyId = Currency.RecId " +
                       " WHERE     (InvoiceCalcControl.BuySale = 1) AND (ReservationDetail.ReservationType <> 3) " +
                       " AND (InvoiceCalcControl.ServiceType IN (1, 2, 3, 4, 5, 6, 7, 8, 9)) " +
                       " AND (InvoiceMatch.Type IN (0,2,3,4) )" +
                       "                       and  (ReservationDetail.Balloon = 0) ";
                cmdAgency.CommandText += " And InvoiceMatch.InvoiceNo =  @InvoiceNo ";
                cmdAgency.Parameters.Add("InvoiceNo", System.Data.SqlDbType.VarChar).Value = P_InvoiceNo ?? "";
                cmdAgency.CommandText += " And InvoiceMatch.InvoiceDate = @InvoiceDateFrom ";
                cmdAgency.Parameters.Add("InvoiceDateFrom", System.Data.SqlDbType.DateTime).Value = P_InvoiceDate;
                cmdAgency.CommandText += " And Operator.OperatorCode = @Operator ";
                cmdAgency.Parameters.Add("Operator", System.Data.SqlDbType.VarChar).Value = P_Operator;

                // Only InvoiceCalcControl rows with Lock = 1 take part, in addition to the fixed
                // BuySale, ReservationType, ServiceType, InvoiceMatch.Type and Balloon filters
                // above.
                cmdAgency.CommandText += " and InvoiceCalcControl.Lock =1" +
                " and Isnull(InvoiceMatch.AccInt,0)=@AccInt ";

                cmdAgency.CommandText += " GROUP BY InvoiceMatch.Type,Operator.OperatorCode,ReservationDetail.CheckinDate,ReservationDetail.CheckOutDate,Currency.CurencyCode," +
                    " InvoiceMatch.Rate,InvoiceMatch.InvoiceDate,InvoiceMatch.InvoiceNo,Operator.OperatorName,InvoiceMatch.AccInt,InvoiceMatch.AccIntNo "; 

                // These GROUP BY additions must mirror the SELECT choices at the matching flag
                // checks above. If a column is selected without being grouped, SQL Server rejects
                // the query, so both checks must change together.
                if ((int)V_DataRow_Paramaters["UseRegion"] == 1)
                {
                    cmdAgency.CommandText += " ,SubRegion.Code";
                }

                if ((int)V_DataRow_Paramaters["UseIncExpHotel"] == 1)
                {
                    cmdAgency.CommandText += " ,Hotel.HotelCode ";
                }
            }

            // Added after the branch because both query texts refer to @AccInt.
            cmdAgency.Parameters.Add("AccInt", System.Data.SqlDbType.Int).Value = AccInt;
            // The table cleared above is replaced by the new result table here.
            V_DataTable_NotTransfered = GenericDataAccess.ExecuteSelectCommand(cmdAgency);
            DataTableReader reader = new DataTableReader(V_DataTable_NotTransfered);
            // DataTable.Load appends the rows to the typed table, or merges them with rows that
            // have the same primary key. Because sifirla creates a fresh AccDataSet, the table
            // starts empty on each call.
            accdataset.NotTransferedSale.Load(reader);
        }

        #endregion

        #endregion
    }
}
