/*
 * Represents a result with no rows: it reports EOF from the start, Open does nothing, and any
 * move, read or write throws InvalidOperationException. Having no connection, Close has nothing to
 * release.
 */
using System;

namespace Welsaria.Peldenor.Core.Model
{
	internal sealed class EmptyRecordset : Recordset
	{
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
