using System;
using System.Collections;
using System.Windows.Forms;

namespace Peldenor.Core.WinForms
{
	/// <summary>
	/// Sorts tree nodes alphabetically by their text, ignoring case.
	/// </summary>
	internal class AlphaTreeViewNodeSorter : IComparer
	{
		public int Compare(object x, object y)
		{
			return string.Compare(((TreeNode)x).Text, ((TreeNode)y).Text, StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
