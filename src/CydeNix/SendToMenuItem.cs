/*
 * Measures, draws and dispatches clicks for the Send To children, and lets this submenu stand in
 * for another menu item. Measuring and drawing read each child's icon from m_pItems by the child's
 * index, so that list must stay in step with MenuItems. A click raises this item's Click with a
 * SendToClickEventArgs so handlers can set a file name, then passes that name and the entry's ID
 * list to the native menu. Replace and Restore swap this item into another item's place and back
 * again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CydeNix
{
	public unsafe partial class SendToMenuItem : MenuItem
	{
		protected void CustomMeasureItem(Object sender, MeasureItemEventArgs e)
		{
			SendToItemInfo ti;

			SizeF szBaseS = e.Graphics.MeasureString(this.MenuItems[e.Index].Text, SystemInformation.MenuFont);
			Size szBase = szBaseS.ToSize();

			ti = (SendToItemInfo)m_pItems[e.Index];
			// Height is the largest of text, icon and system menu height. Width adds one gap
			// before the icon and one between icon and text: text 60x15, icon 16x16 and gap 4 give
			// width 60+16+8 = 84.
			e.ItemHeight = Math.Max(szBase.Height, ti.Icon.Height);
			e.ItemHeight = Math.Max(e.ItemHeight, SystemInformation.MenuHeight);
			e.ItemWidth = szBase.Width + ti.Icon.Width + m_iHorGap * 2;
		}
		protected void CustomDrawItem(Object sender, DrawItemEventArgs e)
		{
			Color clr;
			SendToItemInfo ti;
			String sName;
			SolidBrush sbrForeColor;
			Point ptOrigin;

			e.DrawBackground();
			if ((e.State & DrawItemState.Focus) != 0)
			{
				e.DrawFocusRectangle();
			}

			if ((e.State & DrawItemState.Disabled) != 0)
			{
				clr = SystemColors.GrayText;
			}
			else if ((e.State & DrawItemState.Selected) != 0)
			{
				clr = SystemColors.HighlightText;
			}
			else
			{
				clr = SystemColors.MenuText;
			}

			sbrForeColor = new SolidBrush(clr);

			ti = (SendToItemInfo)m_pItems[e.Index];

			// Centres the icon one pixel low: bounds height 22 and icon height 16 give offset
			// (22-16)/2+1 = 4.
			ptOrigin = new Point(e.Bounds.X + m_iHorGap,
				e.Bounds.Y + (e.Bounds.Height - ti.Icon.Height) / 2 + 1);
			e.Graphics.DrawImageUnscaled(ti.Icon, ptOrigin);

			sName = this.MenuItems[e.Index].Text;
			SizeF szBaseS = e.Graphics.MeasureString(sName, SystemInformation.MenuFont);
			Size szBase = szBaseS.ToSize();

			// Text starts after gap, icon and a second gap, matching the width measured in
			// CustomMeasureItem.
			RectangleF rctText = new RectangleF(e.Bounds.X + ti.Icon.Width + m_iHorGap * 2,
				e.Bounds.Y + (e.Bounds.Height - szBase.Height) / 2 + 1,
				e.Bounds.Width, e.Bounds.Height);
			e.Graphics.DrawString(sName, e.Font, sbrForeColor, rctText);
			sbrForeColor.Dispose();
		}
		protected void CustomClickItem(Object sender, EventArgs e)
		{
			SendToClickEventArgs sce;
			MenuItem mi;
			UInt16* pszFile;
			SendToItemInfo ti;

			mi = sender as MenuItem;
			if (mi != null)
			{
				ti = (SendToItemInfo)m_pItems[mi.Index];

				sce = new SendToClickEventArgs();
				// Handlers, including one attached by Replace, run before the send and can fill in
				// FileName.
				OnClick(sce);

				// The name is copied to COM task memory as UTF-16, and that block is freed right
				// after the native call returns.
				// No name gives a null block, as the .NET Framework's StringToCoTaskMemUni does and
				// Mono's does not.
				IntPtr ptr = sce.FileName == null ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(sce.FileName);
				pszFile = (UInt16*)ptr.ToPointer();
				Module.SendFile(m_pWrap, pszFile, ti.Pidl);
				Marshal.FreeCoTaskMem((IntPtr)pszFile);
			}
		}

		public Boolean EnableBitmap
		{
			[return: MarshalAs(UnmanagedType.U1)]get
			{
				return m_bEnableBitmap;
			}
			[param: MarshalAs(UnmanagedType.U1)]set
			{
				if (value != m_bEnableBitmap)
				{
					m_bEnableBitmap = value;
					// Only existing children are updated here; later ones pick up m_bEnableBitmap
					// in AddItem.
					for (Int32 iIndex = 0; iIndex < this.MenuItems.Count; ++iIndex)
					{
						this.MenuItems[iIndex].OwnerDraw = m_bEnableBitmap;
					}
				}
			}
		}

		public void Replace(MenuItem menuItem, EventHandler eventHandler)
		{
			if (menuItem == null || eventHandler == null)
			{
				throw new ArgumentNullException();
			}

			// Undoes any earlier replacement first, so at most one replaced item is held.
			Restore();

			// The replaced item must have a parent. Setting Index below moves this item into that
			// item's slot, pushing it down one.
			menuItem.Parent.MenuItems.Add(this);

			this.BarBreak = menuItem.BarBreak;
			this.Break = menuItem.Break;
			this.DefaultItem = menuItem.DefaultItem;
			this.Enabled = menuItem.Enabled;
			this.Index = menuItem.Index;
			this.MdiList = menuItem.MdiList;
			this.MergeOrder = menuItem.MergeOrder;
			this.MergeType = menuItem.MergeType;
			this.Shortcut = menuItem.Shortcut;
			this.ShowShortcut = menuItem.ShowShortcut;
			this.Text = menuItem.Text;
			this.Visible = menuItem.Visible;

			m_pReplacedClickEventHandler = eventHandler;
			this.Click += eventHandler;

			m_pReplacedItem = menuItem;
			// Removed only after its Index was copied, so this item keeps its position.
			menuItem.Parent.MenuItems.Remove(menuItem);
		}
		public void Restore()
		{
			if (m_pReplacedItem != null)
			{
				this.Click -= m_pReplacedClickEventHandler;
				m_pReplacedClickEventHandler = null;

				// The held item is appended, then moved to this item's slot before this item is
				// removed, so it returns to where it was.
				this.Parent.MenuItems.Add(m_pReplacedItem);

				m_pReplacedItem.Index = this.Index;
				this.Parent.MenuItems.Remove(this);

				m_pReplacedItem = null;
			}
		}
	}
}
