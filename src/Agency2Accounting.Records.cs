/*
 * Helpers of a static partial class that write accounting records to SQL Server and run the
 * lookups that writing needs. The three do_Insert methods each add one row with a parameterised
 * INSERT plus SELECT SCOPE_IDENTITY() on the caller's connection and transaction, and return the
 * new identity so the caller can pass it into the owner-id parameters of later inserts. The caller
 * must open the connection, begin the transaction, and commit or roll back.
 * do_InsertNewRow_AccFiche fills the in-memory AccFiche table by column position. GetAccName,
 * IsPeriodLocked and Get_EInvoiceNo are lookups, and they share the static members P_ConnStr,
 * V_DataRow_Paramaters and AccFiche.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace JallaVo
{
    public static partial class Agency2Accounting
    {
        #region Method

        /// <summary>
        /// Caches the first 'BuyingSale' row of SAIParameters in V_DataRow_Paramaters, so it must
        /// run before any code reads that field. Rows[0] throws IndexOutOfRangeException when no
        /// row matches. With several matches, TOP 1 without ORDER BY keeps whichever row the server
        /// returns first.
        /// </summary>
        private static void set_V_DataRow_Paramaters()
        {
            SqlCommand oCommand = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            oCommand.CommandText = "Select top 1 * from SAIParameters where ParameterType='BuyingSale'";
            V_DataRow_Paramaters = GenericDataAccess.ExecuteSelectCommand(oCommand).Rows[0];
        }

        private static void SetData()
        {
        }

        #region Do_Insert


        /// <summary>
        /// Inserts one AccountingOwner row and returns its identity. The INSERT and
        /// SCOPE_IDENTITY() run in one batch, so the id is this statement's own and not one raised
        /// by a trigger or another session. The RecordDate and DeleteDate arguments are not sent:
        /// the row gets the local clock and SQL NULL instead.
        /// </summary>
        private static int do_Insert_AccountingOwner(SqlConnection Pr_SqlConnection, SqlTransaction Pr_SqlTransaction, DateTime FicheDate, int Type, int Voucher, string Company, string Code1, string Code2, string Code3, string Remark, int Deleted, decimal Total, DateTime RecordDate, string RecordUser, DateTime? DeleteDate, string DeleteUser, string SecCode, string ControlUser, int TopicNo, string ChangeUser, DateTime ChangeDate, int SourceId, string DocumentNo)
        {
            int NewRowID;
            string cmdText;
            cmdText = " insert into AccountingOwner "
           + " (FicheDate,Type,Voucher,Company,Code1,Code2,Code3,Remark,Deleted,Total,RecordDate,RecordUser " +
           " ,DeleteDate,DeleteUser,SecCode,ControlUser,TopicNo,ChangeUser,ChangeDate,SourceId,DocumentNo) " +
            " Values " +
            " (@FicheDate, @Type, @Voucher, @Company, @Code1, @Code2, @Code3, @Remark, @Deleted, @Total, @RecordDate, @RecordUser " +
           " ,@DeleteDate, @DeleteUser, @SecCode, @ControlUser, @TopicNo, @ChangeUser, @ChangeDate,@SourceId,@DocumentNo) " +
            " SELECT SCOPE_IDENTITY()";

            // CreateCommand already binds the connection. Setting Transaction is still required,
            // because SqlClient throws InvalidOperationException for a command without it while
            // the connection has a pending local transaction. Running under Pr_SqlTransaction lets
            // this row roll back with the caller's other writes.
            SqlCommand oCommand = Pr_SqlConnection.CreateCommand();
            oCommand.Connection = Pr_SqlConnection;
            oCommand.Transaction = Pr_SqlTransaction;
            oCommand.CommandText = cmdText;
            oCommand.Parameters.Clear();
            // SqlDbType.DateTime only holds dates from 1753 onward, so passing default(DateTime)
            // here or in any other DateTime parameter fails with a SqlTypeException.
            oCommand.Parameters.Add("FicheDate", SqlDbType.DateTime).Value = FicheDate;
            oCommand.Parameters.Add("Type", SqlDbType.Int).Value = Type;
            oCommand.Parameters.Add("Voucher", SqlDbType.Int).Value = Voucher;
            // String parameters are given no size, so SqlClient sizes each one from its value. A
            // null string is sent as a parameter with no value, and the server rejects it as not
            // supplied; only DBNull.Value means SQL NULL.
            oCommand.Parameters.Add("Company", SqlDbType.VarChar).Value = Company;
            oCommand.Parameters.Add("Code1", SqlDbType.VarChar).Value = Code1;
            oCommand.Parameters.Add("Code2", SqlDbType.VarChar).Value = Code2;
            oCommand.Parameters.Add("Code3", SqlDbType.VarChar).Value = Code3;
            oCommand.Parameters.Add("Remark", SqlDbType.VarChar).Value = Remark;
            oCommand.Parameters.Add("Deleted", SqlDbType.Int).Value = Deleted;
            oCommand.Parameters.Add("Total", SqlDbType.Decimal).Value = Total;
            // Stamped with the local clock at execution time, not with the RecordDate argument.
            oCommand.Parameters.Add("RecordDate", SqlDbType.DateTime).Value = DateTime.Now;
            oCommand.Parameters.Add("RecordUser", SqlDbType.VarChar).Value = RecordUser;
            // Written as SQL NULL whatever DeleteDate holds, because only DBNull.Value becomes
            // NULL in SqlClient.
            oCommand.Parameters.Add("DeleteDate", SqlDbType.DateTime).Value = System.DBNull.Value;
            oCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = DeleteUser;
            oCommand.Parameters.Add("SecCode", SqlDbType.VarChar).Value = SecCode;
            oCommand.Parameters.Add("ControlUser", SqlDbType.VarChar).Value = ControlUser;
            oCommand.Parameters.Add("TopicNo", SqlDbType.Int).Value = TopicNo;
            oCommand.Parameters.Add("ChangeUser", SqlDbType.VarChar).Value = ChangeUser;
            oCommand.Parameters.Add("ChangeDate", SqlDbType.DateTime).Value = ChangeDate;
            oCommand.Parameters.Add("SourceId", SqlDbType.Int).Value = SourceId;
            oCommand.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = DocumentNo;

            // SCOPE_IDENTITY() comes back as a decimal. Convert.ToInt32 narrows it and throws
            // OverflowException past int.MaxValue.
            NewRowID = Convert.ToInt32(oCommand.ExecuteScalar());
            return NewRowID;
        }
        /// <summary>
        /// Inserts one AccountingTrans line under the caller's transaction and returns its
        /// identity. It first resolves the Cost record id to its AccountCost code text, which goes
        /// into the AccCost column. The DeleteDate argument is not in the column list, so it never
        /// reaches the row.
        /// </summary>
        private static int do_Insert_AccountingTrans(SqlConnection Pr_SqlConnection, SqlTransaction Pr_SqlTransaction, int AccOwnerId, int AccCode, string Remark1, string Remark2, decimal Debit, decimal Credit, string Curr, decimal Rate, decimal CurrDebit, decimal CurrCredit, string DocumentNo, int DocumentType, string Code1, string Code2, string Code3, string Code4, string Code5, string Code6, string Code7, string Code8, string Code9, string Code10, decimal Code11, decimal Code12, decimal Code13, int Cost, int Deleted, string Company, DateTime? DeleteDate, string DeleteUser, string AccountingCode, string SecCode, decimal Ammount, decimal UnitPrice, int VatRatio, decimal DiscountRatio, decimal DiscountSum, decimal CurrUnitPrice, int VatInc, decimal VatSum, decimal VatCurrSum, decimal DiscountCurrSum, int ActionType, int CurrentOwnerId, int FormType, int CheckId, string ContraryAccCode, int CheckPosition, DateTime? DueDate, int VatChanged, decimal EntryQuantity, decimal ExitingQuantity, DateTime? CheckinDate, DateTime? CheckoutDate, string Series, string defunit, string paytype, string document, string documenttypecode, DateTime documentdate)
        {
            int NewRowID;
            string cmdText;

            // Stays empty when Cost is zero or negative, or when no AccountCost row has that
            // RecId. For example, Cost 7 with no matching row gives "".
            string AccCost = "";
            if (Cost > 0)
            {
                // Cost is an int, so the concatenated text can only carry digits. This lookup runs
                // on a command built from P_ConnStr rather than Pr_SqlConnection, so it is not
                // part of Pr_SqlTransaction.
                string cmdText2 = "Select AccountCost.code from AccountCost Where RecId = " + Cost;
                SqlCommand oCommand2 = GenericDataAccess.SqlCreateCommand(P_ConnStr);
                oCommand2.CommandText = cmdText2;
                System.Data.DataTable dt2 = GenericDataAccess.ExecuteSelectCommand(oCommand2);
                if (dt2.Rows.Count > 0)
                {
                    // Trim removes padding that a fixed-width code column would otherwise carry
                    // into AccCost.
                    AccCost = Convert.ToString(dt2.Rows[0]["code"]).Trim();
                }
            }

            // VatCutAmount and VatCutAmountCurr are filled with literal zeros rather than
            // parameters. The Unit column takes the defunit argument.
            cmdText = "  Insert Into AccountingTrans " +
"(AccOwnerId,AccCode,Remark1,Remark2,Debit,Credit,Curr,Rate,CurrDebit,CurrCredit,DocumentNo,DocumentType,Code1 " +
",Code2,Code3,Code4,Code5,Code6,Code7,Code8,Code9,Code10,Code11,Code12,Code13,Cost,Deleted,Company " +
",DeleteUser,AccountingCode,SecCode,Ammount,UnitPrice,VatRatio,DiscountRatio,DiscountSum,CurrUnitPrice " +
",VatInc,VatSum,VatCurrSum,DiscountCurrSum,ActionType,CurrentOwnerId,FormType,CheckId,ContraryAccCode " +
",CheckPosition,DueDate,VatChanged,EntryQuantity,ExitingQuantity,Series,CheckinDate,CheckoutDate,VatCutAmount,VatCutAmountCurr,Unit,AccCost,PayType,Document,DocumentTypeCode,DocumentDate) " +
"VALUES " +
"(@AccOwnerId,@AccCode,@Remark1,@Remark2,@Debit,@Credit,@Curr,@Rate,@CurrDebit,@CurrCredit,@DocumentNo,@DocumentType,@Code1 " +
",@Code2,@Code3,@Code4,@Code5,@Code6,@Code7,@Code8,@Code9,@Code10,@Code11,@Code12,@Code13,@Cost,@Deleted,@Company " +
",@DeleteUser,@AccountingCode,@SecCode,@Ammount,@UnitPrice,@VatRatio,@DiscountRatio,@DiscountSum,@CurrUnitPrice " +
",@VatInc,@VatSum,@VatCurrSum,@DiscountCurrSum,@ActionType,@CurrentOwnerId,@FormType,@CheckId,@ContraryAccCode " +
",@CheckPosition,@DueDate,@VatChanged,@EntryQuantity,@ExitingQuantity,@Series,@CheckinDate,@CheckoutDate,0,0,@Unit,@AccCost,@PayType,@Document,@DocumentTypeCode,@DocumentDate)  " +
" SELECT SCOPE_IDENTITY()";

            SqlCommand oCommand = Pr_SqlConnection.CreateCommand();
            oCommand.Connection = Pr_SqlConnection;
            oCommand.Transaction = Pr_SqlTransaction;
            oCommand.CommandText = cmdText;
            oCommand.Parameters.Clear();
            oCommand.Parameters.Add("AccOwnerId", SqlDbType.Int).Value = AccOwnerId;
            oCommand.Parameters.Add("AccCode", SqlDbType.Int).Value = AccCode;
            oCommand.Parameters.Add("Remark1", SqlDbType.VarChar).Value = Remark1;
            // Parameters are matched by name, so adding Unit out of column order has no effect on
            // where its value lands.
            oCommand.Parameters.Add("Unit", SqlDbType.VarChar).Value = defunit;
            oCommand.Parameters.Add("Remark2", SqlDbType.VarChar).Value = Remark2;
            oCommand.Parameters.Add("Debit", SqlDbType.Decimal).Value = Debit;
            oCommand.Parameters.Add("Credit", SqlDbType.Decimal).Value = Credit;
            oCommand.Parameters.Add("Curr", SqlDbType.VarChar).Value = Curr;
            oCommand.Parameters.Add("Rate", SqlDbType.Decimal).Value = Rate;
            oCommand.Parameters.Add("CurrDebit", SqlDbType.Decimal).Value = CurrDebit;
            oCommand.Parameters.Add("CurrCredit", SqlDbType.Decimal).Value = CurrCredit;
            oCommand.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = DocumentNo;
            oCommand.Parameters.Add("DocumentType", SqlDbType.Int).Value = DocumentType;
            oCommand.Parameters.Add("Code1", SqlDbType.VarChar).Value = Code1;
            oCommand.Parameters.Add("Code2", SqlDbType.VarChar).Value = Code2;
            oCommand.Parameters.Add("Code3", SqlDbType.VarChar).Value = Code3;
            oCommand.Parameters.Add("Code4", SqlDbType.VarChar).Value = Code4;
            oCommand.Parameters.Add("Code5", SqlDbType.VarChar).Value = Code5;
            oCommand.Parameters.Add("Code6", SqlDbType.VarChar).Value = Code6;
            oCommand.Parameters.Add("Code7", SqlDbType.VarChar).Value = Code7;
            oCommand.Parameters.Add("Code8", SqlDbType.VarChar).Value = Code8;
            oCommand.Parameters.Add("Code9", SqlDbType.VarChar).Value = Code9;
            oCommand.Parameters.Add("Code10", SqlDbType.VarChar).Value = Code10;
            oCommand.Parameters.Add("Code11", SqlDbType.Decimal).Value = Code11;
            oCommand.Parameters.Add("Code12", SqlDbType.Decimal).Value = Code12;
            oCommand.Parameters.Add("Code13", SqlDbType.Decimal).Value = Code13;
            oCommand.Parameters.Add("Cost", SqlDbType.Int).Value = Cost;
            oCommand.Parameters.Add("Deleted", SqlDbType.Int).Value = Deleted;
            oCommand.Parameters.Add("Company", SqlDbType.VarChar).Value = Company;

            oCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = DeleteUser;
            oCommand.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccountingCode;
            oCommand.Parameters.Add("SecCode", SqlDbType.VarChar).Value = SecCode;
            oCommand.Parameters.Add("Ammount", SqlDbType.Decimal).Value = Ammount;
            oCommand.Parameters.Add("UnitPrice", SqlDbType.Decimal).Value = UnitPrice;
            // The int ratio is widened to decimal, so 18 is sent as 18m.
            oCommand.Parameters.Add("VatRatio", SqlDbType.Decimal).Value = Convert.ToDecimal(VatRatio);
            oCommand.Parameters.Add("DiscountRatio", SqlDbType.Decimal).Value = DiscountRatio;
            oCommand.Parameters.Add("DiscountSum", SqlDbType.Decimal).Value = DiscountSum;
            oCommand.Parameters.Add("CurrUnitPrice", SqlDbType.Decimal).Value = CurrUnitPrice;
            oCommand.Parameters.Add("VatInc", SqlDbType.Int).Value = VatInc;
            oCommand.Parameters.Add("VatSum", SqlDbType.Decimal).Value = VatSum;
            oCommand.Parameters.Add("VatCurrSum", SqlDbType.Decimal).Value = VatCurrSum;
            oCommand.Parameters.Add("DiscountCurrSum", SqlDbType.Decimal).Value = DiscountCurrSum;
            oCommand.Parameters.Add("ActionType", SqlDbType.Int).Value = ActionType;
            oCommand.Parameters.Add("CurrentOwnerId", SqlDbType.Int).Value = CurrentOwnerId;
            oCommand.Parameters.Add("FormType", SqlDbType.Int).Value = FormType;
            oCommand.Parameters.Add("CheckId", SqlDbType.Int).Value = CheckId;
            oCommand.Parameters.Add("ContraryAccCode", SqlDbType.VarChar).Value = ContraryAccCode;
            oCommand.Parameters.Add("CheckPosition", SqlDbType.Int).Value = CheckPosition;
            // The cast to object boxes the nullable, and an empty DueDate boxes to null, which ??
            // turns into DBNull.Value so the column gets SQL NULL. A set date is sent unchanged.
            oCommand.Parameters.Add("DueDate", SqlDbType.DateTime).Value = (object)DueDate ?? System.DBNull.Value;
            oCommand.Parameters.Add("VatChanged", SqlDbType.Int).Value = VatChanged;
            oCommand.Parameters.Add("EntryQuantity", SqlDbType.Decimal).Value = EntryQuantity;
            oCommand.Parameters.Add("ExitingQuantity", SqlDbType.Decimal).Value = ExitingQuantity;
            oCommand.Parameters.Add("CheckinDate", SqlDbType.DateTime).Value = (object)CheckinDate ?? System.DBNull.Value;
            oCommand.Parameters.Add("CheckoutDate", SqlDbType.DateTime).Value = (object)CheckoutDate ?? System.DBNull.Value;
            oCommand.Parameters.Add("Series", SqlDbType.VarChar).Value = Series;

            oCommand.Parameters.Add("AccCost", SqlDbType.VarChar).Value = AccCost;

            oCommand.Parameters.Add("PayType", SqlDbType.VarChar).Value = paytype;
            oCommand.Parameters.Add("DocumentTypeCode", SqlDbType.VarChar).Value = documenttypecode;
            oCommand.Parameters.Add("Document", SqlDbType.VarChar).Value = document;
            // Unlike DueDate, CheckinDate and CheckoutDate, documentdate is not nullable, so it is
            // always sent as a real date.
            oCommand.Parameters.Add("DocumentDate", SqlDbType.DateTime).Value = documentdate;

            // Same identity read and int narrowing as the owner insert. The returned id belongs to
            // this AccountingTrans row.
            NewRowID = Convert.ToInt32(oCommand.ExecuteScalar());
            return NewRowID;

        }
        /// <summary>
        /// Inserts one CurrentOwner row under the caller's transaction and returns its identity.
        /// PaymentMeans is written as the literal '0', ProfileId takes ProfilType, and Uuid depends
        /// on EInvoice.
        /// </summary>
        private static int do_Insert_CurrentOwner(SqlConnection Pr_SqlConnection, SqlTransaction Pr_SqlTransaction, DateTime OwnerDate, int DocumentType, string DocumentNo, string AccountingCode, string Code1, string Code2, string Code3, string Remark, int Deleted, decimal Total, DateTime RecordDate, string RecordUser, string DeleteUser, string SecCode, string Company, int AccountingOwnerId, string ControlUser, DateTime ChangeDate, string ChangeUser, string Series, int Grouped, string DeleteRemark, int TaxType, string VatCutRatio, decimal TotalCurr, string Curr, int EInvoice, int ProfilType, string documenttypecode, DateTime documentdate)
        {
            int NewRowID;
            string cmdText;

            SqlCommand oCommand = Pr_SqlConnection.CreateCommand();
            oCommand.Connection = Pr_SqlConnection;
            oCommand.Transaction = Pr_SqlTransaction;

            cmdText = " insert into CurrentOwner (OwnerDate,DocumentType,DocumentNo,AccountingCode,Code1,Code2,Code3,Remark,Deleted,Total" +
                            ",RecordDate,RecordUser, DeleteUser,SecCode,Company,AccountingOwnerId,ControlUser,ChangeDate,ChangeUser" +
                            ",Series,Grouped,DeleteRemark,TaxType,VatCutRatio,TotalCurr,Curr,EInvoice,ProfileId,Uuid,DocumentTypeCode,DocumentDate,PaymentMeans) " +
                            " Values " +
                            " (@OwnerDate,@DocumentType,@DocumentNo,@AccountingCode,@Code1,@Code2,@Code3,@Remark,@Deleted,@Total" +
                             ",@RecordDate,@RecordUser, @DeleteUser,@SecCode,@Company,@AccountingOwnerId,@ControlUser,@ChangeDate,@ChangeUser" +
                             ",@Series,@Grouped,@DeleteRemark,@TaxType, @VatCutRatio,@TotalCurr,@Curr,@EInvoice,@ProfileId,@Uuid,@DocumentTypeCode,@DocumentDate,'0') " +
                            " SELECT SCOPE_IDENTITY()";

            oCommand.CommandText = cmdText;
            oCommand.Parameters.Clear();
            oCommand.Parameters.Add("OwnerDate", SqlDbType.DateTime).Value = OwnerDate;
            oCommand.Parameters.Add("DocumentType", SqlDbType.Int).Value = DocumentType;
            oCommand.Parameters.Add("DocumentNo", SqlDbType.VarChar).Value = DocumentNo;
            oCommand.Parameters.Add("AccountingCode", SqlDbType.VarChar).Value = AccountingCode;
            oCommand.Parameters.Add("Code1", SqlDbType.VarChar).Value = Code1;
            oCommand.Parameters.Add("Code2", SqlDbType.VarChar).Value = Code2;
            oCommand.Parameters.Add("Code3", SqlDbType.VarChar).Value = Code3;
            oCommand.Parameters.Add("Remark", SqlDbType.VarChar).Value = Remark;

            // A fresh GUID string is generated only when EInvoice is exactly 1. For EInvoice 0 or
            // 2, Uuid is stored as an empty string, not NULL.
            string guid = "";
            if (EInvoice == 1)
                guid = Guid.NewGuid().ToString();

            oCommand.Parameters.Add("Uuid", SqlDbType.VarChar).Value = guid;
            oCommand.Parameters.Add("Deleted", SqlDbType.Int).Value = Deleted;
            oCommand.Parameters.Add("EInvoice", SqlDbType.Int).Value = EInvoice;
            oCommand.Parameters.Add("ProfileId", SqlDbType.Int).Value = ProfilType;
            oCommand.Parameters.Add("Total", SqlDbType.Decimal).Value = Total;
            // Here the caller's RecordDate is stored as given, unlike the AccountingOwner insert,
            // which stamps the current time.
            oCommand.Parameters.Add("RecordDate", SqlDbType.DateTime).Value = RecordDate;
            oCommand.Parameters.Add("RecordUser", SqlDbType.VarChar).Value = RecordUser;
            oCommand.Parameters.Add("DeleteUser", SqlDbType.VarChar).Value = DeleteUser;
            oCommand.Parameters.Add("SecCode", SqlDbType.VarChar).Value = SecCode;
            oCommand.Parameters.Add("Company", SqlDbType.VarChar).Value = Company;
            oCommand.Parameters.Add("AccountingOwnerId", SqlDbType.Int).Value = AccountingOwnerId;
            oCommand.Parameters.Add("ControlUser", SqlDbType.VarChar).Value = ControlUser;
            oCommand.Parameters.Add("ChangeDate", SqlDbType.DateTime).Value = ChangeDate;
            oCommand.Parameters.Add("ChangeUser", SqlDbType.VarChar).Value = ChangeUser;
            oCommand.Parameters.Add("Series", SqlDbType.VarChar).Value = Series;
            oCommand.Parameters.Add("Grouped", SqlDbType.Int).Value = Grouped;
            oCommand.Parameters.Add("DeleteRemark", SqlDbType.VarChar).Value = DeleteRemark;
            oCommand.Parameters.Add("TaxType", SqlDbType.Int).Value = TaxType;
            oCommand.Parameters.Add("VatCutRatio", SqlDbType.VarChar).Value = VatCutRatio;
            oCommand.Parameters.Add("TotalCurr", SqlDbType.Decimal).Value = TotalCurr;
            oCommand.Parameters.Add("Curr", SqlDbType.VarChar).Value = Curr;
            oCommand.Parameters.Add("DocumentTypeCode", SqlDbType.VarChar).Value = documenttypecode;
            oCommand.Parameters.Add("DocumentDate", SqlDbType.DateTime).Value = documentdate;

            NewRowID = Convert.ToInt32(oCommand.ExecuteScalar());
            return NewRowID;
        }
        #endregion
        /// <summary>
        /// Appends one row to the in-memory AccFiche table; nothing reaches the database here.
        /// Values bind by position, so this array order must match AccFiche's column order: 46
        /// values, with two literal zeros after COutDate and Type written twice.
        /// DataRowCollection.Add throws if the array has more items than the table has columns,
        /// gives missing trailing columns their defaults, and throws when a value cannot convert to
        /// its column type.
        /// </summary>
        private static void do_InsertNewRow_AccFiche(string TransferType, int OrderNo, string Company, DateTime FicheDate, string AccCode, string AccName, string Remark, decimal Debit, decimal Credit, string Currency, decimal Rate, decimal DebitCurr, decimal CreditCurr, string Hotel, string Operator, string InvoiceNo, DateTime CInDate, DateTime COutDate, int VatRatio, decimal Vat, decimal VatCurr, int Return, string Region, string Style, int CostCenter, int ReturnJump, decimal AmountEb, decimal LocalAmountEb, int EbType, decimal Extra, decimal Transfer, decimal Handling, int FormType, decimal AddServices, int RowId, string Grup1, string Code3, string AksEarly, string Code9, int Code12, int Type, int WriteNo, decimal PayPercent)
        {
            // Only Debit, Credit, DebitCurr and CreditCurr are rounded, and Math.Round uses
            // banker's rounding, so 2.345 becomes 2.34 and 2.355 becomes 2.36. Vat and VatCurr are
            // stored unrounded.
            AccFiche.Rows.Add(new object[] {TransferType, OrderNo, Company, FicheDate, AccCode, AccName, Remark, Math.Round(Debit, 2), Math.Round(Credit, 2),Currency,  Rate, Math.Round(DebitCurr, 2), Math.Round(CreditCurr, 2), Hotel, Operator, InvoiceNo, CInDate, COutDate, 0, 0, VatRatio, Vat, VatCurr, Return, Region, Style, CostCenter, ReturnJump, AmountEb, LocalAmountEb, EbType, Extra, Transfer,Handling,FormType,AddServices,RowId, Grup1, Code3, AksEarly, Code9, Code12, Type, Type, WriteNo, PayPercent });

        }
        
        /// <summary>
        /// Returns the Remark of the first Accounting row whose Code matches, or "" when none
        /// exists. It reuses the caller's command, replacing its CommandText and parameters, so the
        /// caller must reset both before running the command again.
        /// </summary>
        private static string GetAccName(string V_AccCode, SqlCommand oCommand)
        {

            string V_AccName = "";
            oCommand.CommandText = "Select Top 1 Remark From Accounting Where Code=@Code";
            oCommand.Parameters.Clear();
            oCommand.Parameters.Add("Code", SqlDbType.VarChar).Value = V_AccCode;
            System.Data.DataTable dt = GenericDataAccess.ExecuteSelectCommand(oCommand);
            // Convert.ToString turns a DBNull Remark into "", so a null name and a missing account
            // look the same to the caller.
            if (dt.Rows.Count > 0) V_AccName = Convert.ToString(dt.Rows[0]["Remark"]);
            return V_AccName;

        }

        /// <summary>
        /// True when at least one PeriodLock row for the company has a range that covers the date,
        /// bounds included. It runs on its own command from P_ConnStr, outside any caller
        /// transaction.
        /// </summary>
        private static bool IsPeriodLocked(string Company, DateTime date)
        {
            SqlCommand oCommand = GenericDataAccess.SqlCreateCommand(P_ConnStr);
            oCommand.CommandText = "Select Count(*) From PeriodLock Where Company=@Company and BeginDate<=@Date and EndDate>=@Date";
            oCommand.Parameters.Add("Company", SqlDbType.VarChar).Value = Company;
            // Dropping the time part lets an entry timed late on a range's last day still match an
            // EndDate stored at midnight of that day.
            oCommand.Parameters.Add("Date", SqlDbType.DateTime).Value = date.Date;
            return Convert.ToInt32(GenericDataAccess.ExecuteScalar(oCommand)) > 0;
        }

        /// <summary>
        /// Reserves invoice numbers by adding Step to the LastNo of the EInvoiceSeries row for this
        /// company, EArchive flag and year, then reads the row back to build the number. Both
        /// statements use the caller's command, and so its connection and any transaction it
        /// carries.
        /// </summary>
        private static string Get_EInvoiceNo(SqlCommand oCommand, int EArchive, int Step, string Company, DateTime date)
        {
            // Incrementing before reading means the value read back already includes this call's
            // step.
            oCommand.CommandText = "Update EInvoiceSeries Set LastNo = LastNo + @Step Where Company=@Company and EArchive=@EArchive and InvYear=@InvYear";
            oCommand.Parameters.Clear();
            oCommand.Parameters.Add("Step", SqlDbType.Int).Value = Step;
            oCommand.Parameters.Add("Company", SqlDbType.VarChar).Value = Company;
            oCommand.Parameters.Add("EArchive", SqlDbType.Int).Value = EArchive;
            oCommand.Parameters.Add("InvYear", SqlDbType.Int).Value = date.Year;
            // ExecuteScalar on an UPDATE yields no result; only its side effect on LastNo counts
            // here.
            GenericDataAccess.ExecuteScalar(oCommand);
            // The Step parameter left over from the update is unused by this SELECT, which needs
            // only Company, EArchive and InvYear.
            oCommand.CommandText = "Select Series, LastNo From EInvoiceSeries Where Company=@Company and EArchive=@EArchive and InvYear=@InvYear";
            System.Data.DataTable dt = GenericDataAccess.ExecuteSelectCommand(oCommand);
            // Parameters are cleared before the missing-row check, so the command is left empty on
            // both the success path and the throw path.
            oCommand.Parameters.Clear();
            // With no series row, the update above touched nothing, so nothing was reserved before
            // this exception.
            if (dt.Rows.Count == 0) throw new Exception("E-Fatura Seri Tanımı Bulunamadı " + Company + " " + date.Year);
            // The direct casts require Series to be a non-null string column and LastNo an int
            // column; any other type throws InvalidCastException. The number is the series text,
            // then the four-digit year, then LastNo padded to at least nine digits. For example,
            // series "ABC" with LastNo 10 and Step 3 becomes 13, and the result ends in the year
            // followed by "000000013".
            return (string)dt.Rows[0]["Series"] + date.Year + ((int)dt.Rows[0]["LastNo"]).ToString("000000000");
        }
        #endregion
    }


}
