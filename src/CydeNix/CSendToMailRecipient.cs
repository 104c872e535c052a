// Module reaches the slots through byte offsets, as native code does, never by name.
#pragma warning disable 0649

namespace CydeNix
{
	/// <summary>
	/// The same two slots as CSendToMenu, then the drop target of the named Send To entry.
	/// </summary>
	public unsafe struct CSendToMailRecipient
	{
		internal IShellFolder* m_pDesktopFolder;
		internal IMalloc* m_pMalloc;
		internal IDropTarget* m_pDropTarget;
	}
}
