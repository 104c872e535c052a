// Module reaches the slots through byte offsets, as native code does, never by name.
#pragma warning disable 0649

namespace CydeNix
{
	/// <summary>
	/// The native side of SendToMenuItem: the desktop IShellFolder, then the shell IMalloc.
	/// </summary>
	public unsafe struct CSendToMenu
	{
		internal IShellFolder* m_pDesktopFolder;
		internal IMalloc* m_pMalloc;
	}
}
