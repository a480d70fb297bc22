/*
 * A recordset with no rows: EOF is true from the start, Open does nothing, and reading, writing or
 * moving throws InvalidOperationException.
 */
using System;

namespace Welsaria.Peldenor.Core.Model
{
    sealed class EmptyRecordset : Recordset
    {
        /// <summary>
        /// Having no connection string does no harm, because Open never calls CreateCommand and
        /// base Close finds no connection to close.
        /// </summary>
        public EmptyRecordset()
            : base(null, null)
        {
        }

        public override bool EOF => true;

        public override void MoveNext()
        {
            throw new InvalidOperationException("The recordset is empty");
        }

        public override void Open(string sql)
        {

        }

        protected override object GetColumnValue(string columnName)
        {
            throw new InvalidOperationException("The recordset is empty");
        }

        protected override void SetColumnValue(string columnName, object value)
        {
            throw new InvalidOperationException("The recordset is empty");
        }
    }
}
