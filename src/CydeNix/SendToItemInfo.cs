/*
 * Pairs a shell item ID list pointer with its bitmap icon.
 */
using System.Drawing;

namespace CydeNix
{
	internal unsafe class SendToItemInfo
	{
		public _ITEMIDLIST* Pidl;
		public Bitmap Icon;
	}
}
