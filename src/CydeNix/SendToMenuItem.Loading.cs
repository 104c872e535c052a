/*
 * Builds a Send To submenu whose entries come from a native menu object. The constructor allocates
 * that object and initializes it with this item, and it calls AddItem once per entry with text,
 * bitmap and item ID list.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace CydeNix
{
	public unsafe partial class SendToMenuItem : MenuItem
	{
		protected readonly Int32 m_iHorGap;
		/// <summary>
		/// Kept parallel to MenuItems: entry i describes child item i, and handlers look entries up
		/// by that index.
		/// </summary>
		protected ArrayList m_pItems;
		protected CSendToMenu* m_pWrap;
		protected Boolean m_bEnableBitmap;
		protected MenuItem m_pReplacedItem;
		protected EventHandler m_pReplacedClickEventHandler;

		public SendToMenuItem()
		{
			m_iHorGap = 4;
			m_pItems = new ArrayList();
			// Icons are what the item loads, so owner drawing starts on.
			m_bEnableBitmap = true;
			// The native menu loads the Send To entries, calling back AddItem for each one.
			m_pWrap = (CSendToMenu*)Module.AllocateHeapMemory((UInt32)sizeof(CSendToMenu));
			Module.InitializeSendToMenu(m_pWrap, this);
		}

		protected override void Dispose(Boolean disposing)
		{
			if (m_pWrap != null)
			{
				// Nulling the pointer afterwards makes a second Dispose skip the native teardown.
				Module.DestroySendToMenu(m_pWrap, 1u);
				m_pWrap = null;
			}
			base.Dispose(disposing);
		}

		internal void AddItem(String sText, Bitmap bmp, _ITEMIDLIST* pidl)
		{
			MenuItem mi;
			SendToItemInfo ti;

			ti = new SendToItemInfo { Icon = bmp, Pidl = pidl };
			m_pItems.Add(ti);
			mi = new MenuItem(sText);
			// Children added later follow the current EnableBitmap setting.
			mi.OwnerDraw = m_bEnableBitmap;
			mi.DrawItem += new DrawItemEventHandler(CustomDrawItem);
			mi.MeasureItem += new MeasureItemEventHandler(CustomMeasureItem);
			mi.Click += new EventHandler(CustomClickItem);
			this.MenuItems.Add(mi);
		}
	}
}
