using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace CydeNix
{
	public unsafe partial class SendToMenuItem : MenuItem
	{
		protected readonly Int32 m_iHorGap;
		protected ArrayList m_pItems;
		protected CSendToMenu* m_pWrap;
		protected Boolean m_bEnableBitmap;
		protected MenuItem m_pReplacedItem;
		protected EventHandler m_pReplacedClickEventHandler;

		/// <summary>
		/// Each target adds one info record and one child item at the same time, which keeps the
		/// two lists aligned by index.
		/// </summary>
		internal void AddItem(String sText, Bitmap bmp, _ITEMIDLIST* pidl)
		{
			MenuItem mi;
			SendToItemInfo ti = null;

			mi = null;
			ti = new SendToItemInfo { Icon = bmp, Pidl = pidl };
			m_pItems.Add(ti);
			mi = new MenuItem(sText);
			// Owner drawing follows EnableBitmap, and the draw and measure handlers run only when
			// it is on.
			mi.OwnerDraw = m_bEnableBitmap;
			mi.DrawItem += new DrawItemEventHandler(CustomDrawItem);
			mi.MeasureItem += new MeasureItemEventHandler(CustomMeasureItem);
			mi.Click += new EventHandler(CustomClickItem);
			this.MenuItems.Add(mi);
		}
	}
}
