/*
 * Defines a DataSet with one typed table, AccountingTrans, whose rows get strongly typed get and
 * set properties over its 34 columns. Callers create a row with NewAccountingTransRow, set its
 * properties and add it to the table themselves. The row-type overrides make every row the table
 * creates an AccountingTransRow.
 */
using System;
using System.Data;

namespace JallaVo
{
    public class RenlatorDataSet : DataSet
    {
        private AccountingTransDataTable tableAccountingTrans;

        public RenlatorDataSet()
        {
            DataSetName = "RenlatorDataSet";
            tableAccountingTrans = new AccountingTransDataTable();
            Tables.Add(tableAccountingTrans);
        }

        public AccountingTransDataTable AccountingTrans
        {
            get { return tableAccountingTrans; }
        }

        public class AccountingTransDataTable : TypedTableBase<AccountingTransRow>
        {
            public AccountingTransDataTable()
            {
                TableName = "AccountingTrans";
                // Columns are added by type group, so their ordinals run ints, then decimals,
                // strings and dates, and anything reading ItemArray or columns by index must
                // follow that order. For example, Debit is ordinal 5, right after the five int
                // columns.
                foreach (String name in new String[] { "AccOwnerId", "RowNo", "ActionType", "Cost", "VatRatio" })
                    Columns.Add(name, typeof(int));
                foreach (String name in new String[] { "Debit", "Credit", "CurrDebit", "CurrCredit", "Rate", "Ammount", "UnitPrice", "CurrUnitPrice", "VatSum", "VatCurrSum", "Code12" })
                    Columns.Add(name, typeof(decimal));
                foreach (String name in new String[] { "AccountingCode", "Company", "Curr", "DocumentNo", "Remark1", "Remark2", "Code1", "Code2", "Code3", "Code4", "Code5", "Code6", "Code7", "Code8", "Code9" })
                    Columns.Add(name, typeof(String));
                foreach (String name in new String[] { "DueDate", "CheckinDate", "CheckoutDate" })
                    Columns.Add(name, typeof(DateTime));
            }

            /// <summary>
            /// NewRow builds the row through NewRowFromBuilder, which is why this cast succeeds.
            /// The row stays detached until it is added with Rows.Add, and every column holds
            /// DBNull until set, because no column has a default value.
            /// </summary>
            public AccountingTransRow NewAccountingTransRow()
            {
                return (AccountingTransRow)NewRow();
            }

            /// <summary>
            /// Tells the table which row class to use when it creates row arrays.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(AccountingTransRow);
            }

            /// <summary>
            /// Called by NewRow and when rows are loaded from a data source, so each row this table
            /// creates is an AccountingTransRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new AccountingTransRow(builder);
            }
        }

        public class AccountingTransRow : DataRow
        {
            internal AccountingTransRow(DataRowBuilder rb) : base(rb) { }

            /// <summary>
            /// Getters unbox the stored value, so reading a column that was never set throws
            /// InvalidCastException on its DBNull. Setters store the value in the column of the
            /// matching type.
            /// </summary>
            public int AccOwnerId { get { return (int)this["AccOwnerId"]; } set { this["AccOwnerId"] = value; } }
            public int RowNo { get { return (int)this["RowNo"]; } set { this["RowNo"] = value; } }
            public int ActionType { get { return (int)this["ActionType"]; } set { this["ActionType"] = value; } }
            public int Cost { get { return (int)this["Cost"]; } set { this["Cost"] = value; } }
            public int VatRatio { get { return (int)this["VatRatio"]; } set { this["VatRatio"] = value; } }
            public decimal Debit { get { return (decimal)this["Debit"]; } set { this["Debit"] = value; } }
            public decimal Credit { get { return (decimal)this["Credit"]; } set { this["Credit"] = value; } }
            public decimal CurrDebit { get { return (decimal)this["CurrDebit"]; } set { this["CurrDebit"] = value; } }
            public decimal CurrCredit { get { return (decimal)this["CurrCredit"]; } set { this["CurrCredit"] = value; } }
            public decimal Rate { get { return (decimal)this["Rate"]; } set { this["Rate"] = value; } }
            public decimal Ammount { get { return (decimal)this["Ammount"]; } set { this["Ammount"] = value; } }
            public decimal UnitPrice { get { return (decimal)this["UnitPrice"]; } set { this["UnitPrice"] = value; } }
            public decimal CurrUnitPrice { get { return (decimal)this["CurrUnitPrice"]; } set { this["CurrUnitPrice"] = value; } }
            public decimal VatSum { get { return (decimal)this["VatSum"]; } set { this["VatSum"] = value; } }
            public decimal VatCurrSum { get { return (decimal)this["VatCurrSum"]; } set { this["VatCurrSum"] = value; } }
            public decimal Code12 { get { return (decimal)this["Code12"]; } set { this["Code12"] = value; } }
            /// <summary>
            /// String getters also throw on DBNull instead of returning null, so a code left unset
            /// must be assigned, for example an empty string, before anything reads it.
            /// </summary>
            public String AccountingCode { get { return (String)this["AccountingCode"]; } set { this["AccountingCode"] = value; } }
            public String Company { get { return (String)this["Company"]; } set { this["Company"] = value; } }
            public String Curr { get { return (String)this["Curr"]; } set { this["Curr"] = value; } }
            public String DocumentNo { get { return (String)this["DocumentNo"]; } set { this["DocumentNo"] = value; } }
            public String Remark1 { get { return (String)this["Remark1"]; } set { this["Remark1"] = value; } }
            public String Remark2 { get { return (String)this["Remark2"]; } set { this["Remark2"] = value; } }
            public String Code1 { get { return (String)this["Code1"]; } set { this["Code1"] = value; } }
            public String Code2 { get { return (String)this["Code2"]; } set { this["Code2"] = value; } }
            public String Code3 { get { return (String)this["Code3"]; } set { this["Code3"] = value; } }
            public String Code4 { get { return (String)this["Code4"]; } set { this["Code4"] = value; } }
            public String Code5 { get { return (String)this["Code5"]; } set { this["Code5"] = value; } }
            public String Code6 { get { return (String)this["Code6"]; } set { this["Code6"] = value; } }
            public String Code7 { get { return (String)this["Code7"]; } set { this["Code7"] = value; } }
            public String Code8 { get { return (String)this["Code8"]; } set { this["Code8"] = value; } }
            public String Code9 { get { return (String)this["Code9"]; } set { this["Code9"] = value; } }
            /// <summary>
            /// Date columns likewise need a value before they are read, and because the setters
            /// take a non-nullable DateTime, these properties offer no way to mark a date as
            /// absent.
            /// </summary>
            public DateTime DueDate { get { return (DateTime)this["DueDate"]; } set { this["DueDate"] = value; } }
            public DateTime CheckinDate { get { return (DateTime)this["CheckinDate"]; } set { this["CheckinDate"] = value; } }
            public DateTime CheckoutDate { get { return (DateTime)this["CheckoutDate"]; } set { this["CheckoutDate"] = value; } }
        }
    }
}
