/*
 * Each test builds a temporary Send To folder holding a subfolder, an empty text file and an
 * executable shell script, points SENDTO at it, and checks SendToMenuItem against it. The tests
 * cover loading the entries, switching owner draw, measuring and drawing rows, native disposal,
 * clicks that deliver a file, and Replace and Restore. ProbeMenuItem lets them call the protected
 * drawing handlers directly. Clicks run through Replace, whose handler supplies the file name in
 * SendToClickEventArgs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CydeNix;
using Xunit;

// SENDTO is process-wide, so the tests that set it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeNix.Tests
{
	/// <summary>
	/// Reaches the protected drawing handlers and the native menu, as a subclass may.
	/// </summary>
	public unsafe class ProbeMenuItem : SendToMenuItem
	{
		/// <summary>
		/// Both forward to the protected handlers with the item itself as sender, and the event's
		/// index picks the child row.
		/// </summary>
		public void Measure(MeasureItemEventArgs e) { CustomMeasureItem(this, e); }
		public void Draw(DrawItemEventArgs e) { CustomDrawItem(this, e); }
		/// <summary>
		/// Reads true once m_pWrap has been set to null, which the disposal test checks.
		/// </summary>
		public Boolean Released { get { return m_pWrap == null; } }
	}

	/// <summary>
	/// Each test gets a Send To folder named in SENDTO: a folder, a plain file and a script entry.
	/// </summary>
	public class SendToMenuItemTests : IDisposable
	{
		/// <summary>
		/// A fresh GUID in "N" form (32 hex digits, no dashes) gives every test its own tree, and
		/// Dispose deletes it whole.
		/// </summary>
		private readonly String m_strRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private readonly String m_strArchive;
		private readonly String m_strReceived;
		private readonly String m_strFile;

		/// <summary>
		/// Creating Archive also creates SendTo, which must exist before Notes.txt and Print are
		/// written into it. SENDTO is set last, once the folder is complete.
		/// </summary>
		public SendToMenuItemTests()
		{
			String sSendTo = Path.Combine(m_strRoot, "SendTo");
			m_strArchive = Path.Combine(sSendTo, "Archive");
			m_strReceived = Path.Combine(m_strRoot, "received.txt");
			m_strFile = Path.Combine(m_strRoot, "report.txt");
			Directory.CreateDirectory(m_strArchive);
			File.WriteAllText(Path.Combine(sSendTo, "Notes.txt"), "");
			// printf %s writes the first argument with no trailing newline, so the click test can
			// compare the output exactly with the sent path.
			File.WriteAllText(Path.Combine(sSendTo, "Print"), "#!/bin/sh\nprintf %s \"$1\" > '" + m_strReceived + "'\n");
			// Waiting for chmod makes sure the script is executable before any test clicks it.
			Process.Start("chmod", "+x '" + Path.Combine(sSendTo, "Print") + "'").WaitForExit();
			File.WriteAllText(m_strFile, "quarterly figures");
			Environment.SetEnvironmentVariable("SENDTO", sSendTo);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("SENDTO", null);
			Directory.Delete(m_strRoot, true);
		}

		private static String[] Texts(Menu menu)
		{
			return menu.MenuItems.Cast<MenuItem>().Select(mi => mi.Text).ToArray();
		}

		[Fact]
		public void LoadListsEveryEntryInNameOrderOwnerDrawn()
		{
			using (SendToMenuItem item = new SendToMenuItem())
			{
				// Later tests rely on this order: index 0 is the folder, 1 the plain file, 2 the
				// script.
				Assert.Equal(new[] { "Archive", "Notes.txt", "Print" }, Texts(item));
				Assert.All(item.MenuItems.Cast<MenuItem>(), mi => Assert.True(mi.OwnerDraw));
			}

			// Without a Send To folder the menu stays empty.
			Environment.SetEnvironmentVariable("SENDTO", null);
			using (SendToMenuItem item = new SendToMenuItem())
			{
				Assert.Empty(item.MenuItems);
			}
		}

		[Fact]
		public void EnableBitmapSwitchesOwnerDrawOfEveryChild()
		{
			using (SendToMenuItem item = new SendToMenuItem())
			{
				item.EnableBitmap = false;
				Assert.All(item.MenuItems.Cast<MenuItem>(), mi => Assert.False(mi.OwnerDraw));
				item.EnableBitmap = true;
				Assert.All(item.MenuItems.Cast<MenuItem>(), mi => Assert.True(mi.OwnerDraw));
			}
		}

		[Fact]
		public void MeasureSizesEachRowForGapIconGapAndText()
		{
			using (ProbeMenuItem item = new ProbeMenuItem())
			using (Bitmap bmp = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				for (Int32 iIndex = 0; iIndex < item.MenuItems.Count; ++iIndex)
				{
					// For example, text 40 wide and 15 high with a menu height of 19 gives a width
					// of 40 + 16 + 8 = 64 and a height of max(max(15, 16), 19) = 19.
					Size szText = g.MeasureString(item.MenuItems[iIndex].Text, SystemInformation.MenuFont).ToSize();
					MeasureItemEventArgs e = new MeasureItemEventArgs(g, iIndex, 0);
					item.Measure(e);
					// Each entry has its own 16 pixel icon, with a 4 pixel gap on either side.
					Assert.Equal(szText.Width + 16 + 2 * 4, e.ItemWidth);
					Assert.Equal(Math.Max(Math.Max(szText.Height, 16), SystemInformation.MenuHeight), e.ItemHeight);
				}
			}
		}

		[Fact]
		public void DrawPutsTheIconAfterTheFirstGap()
		{
			using (ProbeMenuItem item = new ProbeMenuItem())
			using (Bitmap bmp = new Bitmap(120, 24))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				// Pixel (2,12) lies in the first 4 pixel gap, so it must keep the white back
				// colour. Pixel (12,13) lies inside the 16 pixel icon that starts at x = 4, so it
				// must differ.
				item.Draw(new DrawItemEventArgs(g, SystemInformation.MenuFont, new Rectangle(0, 0, 120, 24), 0, DrawItemState.None, Color.Black, Color.White));
				Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(2, 12).ToArgb());
				Assert.NotEqual(Color.White.ToArgb(), bmp.GetPixel(4 + 8, 5 + 8).ToArgb());
			}
		}

		[Fact]
		public void DisposeReleasesTheNativeMenuOnce()
		{
			// The second Dispose must not throw.
			ProbeMenuItem item = new ProbeMenuItem();
			item.Dispose();
			Assert.True(item.Released);
			item.Dispose();
		}

		/// <summary>
		/// The placeholder lives in a throwaway menu, and the handler hands back whatever name it
		/// is given, null included.
		/// </summary>
		private SendToMenuItem Replaced(String sFileName)
		{
			MainMenu menu = new MainMenu();
			MenuItem placeholder = menu.MenuItems.Add("File").MenuItems.Add("Send To");
			SendToMenuItem item = new SendToMenuItem();
			item.Replace(placeholder, (sender, e) => ((SendToClickEventArgs)e).FileName = sFileName);
			return item;
		}

		[Fact]
		public void ClickSendsTheFileToAFolderAndToAProgram()
		{
			using (SendToMenuItem item = Replaced(m_strFile))
			{
				// Dropping on the folder entry copies the file in under its own name. The script
				// entry receives the file's path.
				item.MenuItems[0].PerformClick();
				Assert.Equal("quarterly figures", File.ReadAllText(Path.Combine(m_strArchive, "report.txt")));
				item.MenuItems[2].PerformClick();
				Assert.Equal(m_strFile, File.ReadAllText(m_strReceived));
			}
		}

		[Fact]
		public void ClickSendsNothingWithoutAFileOrATarget()
		{
			// Neither a null name nor a path to a missing file may leave anything in the folder or
			// run the script.
			foreach (String sFileName in new[] { null, Path.Combine(m_strRoot, "missing.txt") })
			{
				using (SendToMenuItem item = Replaced(sFileName))
				{
					item.MenuItems[0].PerformClick();
					item.MenuItems[2].PerformClick();
				}
			}
			Assert.Empty(Directory.GetFileSystemEntries(m_strArchive));
			Assert.False(File.Exists(m_strReceived));

			// A plain file entry accepts no drop, and keeps what it held.
			using (SendToMenuItem item = Replaced(m_strFile))
			{
				item.MenuItems[1].PerformClick();
			}
			Assert.Equal("", File.ReadAllText(Path.Combine(Path.GetDirectoryName(m_strArchive), "Notes.txt")));
		}

		[Fact]
		public void ReplaceTakesThePlaceholdersPlaceAndRestoreGivesItBack()
		{
			MainMenu menu = new MainMenu();
			MenuItem file = menu.MenuItems.Add("File");
			MenuItem placeholder = file.MenuItems.Add("Send To");
			placeholder.Enabled = false;
			Int32 iClicks = 0;
			EventHandler handler = (sender, e) => ++iClicks;

			using (SendToMenuItem item = new SendToMenuItem())
			{
				// Replace requires both the placeholder and the handler.
				Assert.Throws<ArgumentNullException>(() => item.Replace(null, handler));
				Assert.Throws<ArgumentNullException>(() => item.Replace(placeholder, null));

				// The item takes the placeholder's slot, text and disabled state, and a child
				// click reaches the handler.
				item.Replace(placeholder, handler);
				Assert.Equal(new[] { item }, file.MenuItems.Cast<MenuItem>());
				Assert.Equal("Send To", item.Text);
				Assert.False(item.Enabled);
				item.MenuItems[0].PerformClick();
				Assert.Equal(1, iClicks);

				// Restore puts the placeholder back and detaches the handler, so the next click
				// leaves the count at 1.
				item.Restore();
				Assert.Equal(new[] { placeholder }, file.MenuItems.Cast<MenuItem>());
				item.MenuItems[0].PerformClick();
				Assert.Equal(1, iClicks);
			}
		}
	}
}
