/*
 * Builds an in-memory DataSet with two tables. AccFiche gets its columns from a name list and a
 * matching one-letter type code string. NotTransferedSale is a typed table whose rows expose three
 * read-only properties. The nested SI and SAI table classes only fix a table name, and the table
 * adapters fill them, so the query result supplies their columns.
 */
using System;
using System.Data;

namespace JallaVo
{
    public class AccDataSet : DataSet
    {
        private DataTable tableAccFiche;
        private NotTransferedSaleDataTable tableNotTransferedSale;

        public AccDataSet()
        {
            DataSetName = "AccDataSet";
            tableAccFiche = new DataTable("AccFiche");
            String[] names = { "TransferType", "OrderNo", "Company", "FicheDate", "AccCode", "AccName", "Remark", "Debit", "Credit", "Currency", "Rate", "DebitCurr", "CreditCurr", "Hotel", "Operator", "InvoiceNo", "CInDate", "COutDate", "AccOwnerId", "AccTransId", "VatRatio", "Vat", "VatCurr", "Return", "Region", "Style", "CostCenter", "ReturnJump", "AmountEb", "LocalAmountEb", "EbType", "Extra", "Transfer", "Handling", "FormType", "AddServices", "RowId", "Grup1", "Code3", "AksEarly", "Code9", "Code12", "Type", "InvoiceType", "WriteOrder", "PayPercent" };
            // There is one code per name at the same index: S is string, D is DateTime, d is
            // decimal, and anything else is int. For example, index 3 is 'D', so FicheDate becomes
            // a DateTime column. A string shorter than the name list would throw
            // IndexOutOfRangeException in the loop.
            String types = "SiSDSSSddSdddSSSDDiiiddiSSiiddidddidiSSSSiiiid";
            for (int i = 0; i < names.Length; i++)
            {
                tableAccFiche.Columns.Add(names[i], types[i] == 'S' ? typeof(String) : types[i] == 'D' ? typeof(DateTime) : types[i] == 'd' ? typeof(decimal) : typeof(int));
            }
            Tables.Add(tableAccFiche);
            // This table starts with no columns, so Tarih, InvoiceNo and OperatorCode must be
            // added, for example by a fill, before the row properties can read them; a missing
            // column name throws ArgumentException.
            tableNotTransferedSale = new NotTransferedSaleDataTable();
            Tables.Add(tableNotTransferedSale);
        }

        public DataTable AccFiche
        {
            get { return tableAccFiche; }
        }

        public NotTransferedSaleDataTable NotTransferedSale
        {
            get { return tableNotTransferedSale; }
        }

        public class SIHotelCodesDataTable : DataTable
        {
            public SIHotelCodesDataTable() : base("SIHotelCodes") { }
        }

        public class SAIParametersDataTable : DataTable
        {
            public SAIParametersDataTable() : base("SAIParameters") { }
        }

        public class SIOperatorCodesDataTable : DataTable
        {
            public SIOperatorCodesDataTable() : base("SIOperatorCodes") { }
        }

        public class SIIncExpCodesDataTable : DataTable
        {
            public SIIncExpCodesDataTable() : base("SIIncExpCodes") { }
        }

        public class NotTransferedSaleDataTable : TypedTableBase<NotTransferedSaleRow>
        {
            public NotTransferedSaleDataTable()
            {
                TableName = "NotTransferedSale";
            }

            protected override Type GetRowType()
            {
                return typeof(NotTransferedSaleRow);
            }

            /// <summary>
            /// Makes NewRow and loaded rows NotTransferedSaleRow instances, so the typed
            /// enumeration of the table can cast each row.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new NotTransferedSaleRow(builder);
            }
        }

        public class NotTransferedSaleRow : DataRow
        {
            internal NotTransferedSaleRow(DataRowBuilder rb) : base(rb) { }

            public DateTime Tarih
            {
                // This is an unboxing cast, so a DBNull value throws InvalidCastException instead
                // of giving a default.
                get { return (DateTime)this["Tarih"]; }
            }

            public String InvoiceNo
            {
                get { return (String)this["InvoiceNo"]; }
            }

            public String OperatorCode
            {
                get { return (String)this["OperatorCode"]; }
            }
        }
    }
}
