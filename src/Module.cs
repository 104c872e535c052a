/*
 * Wraps Windows shell COM calls that build a Send To menu and drop a file on a chosen entry, plus
 * byte-string routines with a 16-byte inline buffer. A CSendToMenu or CSendToMailRecipient block
 * holds the desktop IShellFolder in pointer slot 0 and the shell IMalloc in slot 1, and a
 * recipient also keeps a drop target in slot 2. The initializers fill those slots before loading;
 * ParseItemId and BindToObject go through slot 0, FreeObject through slot 1, and DisposeSendToMenu
 * releases both. Loading walks the Send To folder and hands each entry's name, icon and absolute
 * ID list to a SendToMenuItem, and SendFile later binds such an ID list to a drop target and drops
 * a data object for the file on it. The string routines keep the length at offset 20 and the
 * capacity at offset 24, and switch between inline and heap storage as the capacity crosses 15;
 * the plain and debug variants differ in which heap they use.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using std;

internal unsafe partial class Module
{
	#region externs

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void ReleaseLockit(std._Lockit* lockit);

	[System.Runtime.CompilerServices.SpecialName]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern std._Lockit* AcquireLockit(std._Lockit* lockit, int kind);

	/// <summary>
	/// SHELL32
	/// </summary>
	[DllImport("SHELL32.DLL", EntryPoint = "SHGetDesktopFolder")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int GetDesktopFolder(IShellFolder** desktopFolder);

	[DllImport("SHELL32.DLL", EntryPoint = "SHGetMalloc")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int GetShellMalloc(IMalloc** shellMalloc);

	/// <summary>
	/// Called with CSIDL 9 for the Send To folder; the ID list it returns is freed through
	/// FreeObject.
	/// </summary>
	[DllImport("SHELL32.DLL", EntryPoint = "SHGetSpecialFolderLocation")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int GetSpecialFolderLocation(HWND__* owner, int folder, _ITEMIDLIST** itemIdList);

	/// <summary>
	/// KERNEL32
	/// </summary>
	[DllImport("KERNEL32.DLL", EntryPoint = "lstrcpynA")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern sbyte* CopyCharacters(sbyte* destination, sbyte* source, int maxLength);

	/// <summary>
	/// Called with code page 0 and a length of -1, so the conversion runs through the terminator
	/// into at most 260 bytes.
	/// </summary>
	[DllImport("KERNEL32.DLL", EntryPoint = "WideCharToMultiByte")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int ConvertWideToMultiByte(uint codePage, uint flags, ushort* wideText, int wideLength, sbyte* multiByteText, int multiByteLength, sbyte* defaultChar, int* usedDefaultChar);

	[DllImport("SHELL32.DLL", EntryPoint = "SHGetFileInfoA")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern uint GetShellFileInfo(sbyte* path, uint fileAttributes, _SHFILEINFOA* fileInfo, uint fileInfoSize, uint flags);

	/// <summary>
	/// malloc and free back the plain string buffers and the freeing step of the scalar deleting
	/// destructor.
	/// </summary>
	[DllImport("msvcrt.dll", EntryPoint = "malloc")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void* AllocateHeapMemory(uint size);

	[DllImport("msvcrt.dll", EntryPoint = "free")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void FreeHeapMemory(void* memory);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int CompareStrings(sbyte* first, sbyte* second);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern sbyte* FindSubstring(sbyte* text, sbyte* search);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void ThrowOutOfRange(std._String_base* stringBase);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void* MoveMemory(void* destination, void* source, uint count);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void* CopyMemory(void* destination, void* source, uint count);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void ThrowLengthError(std._String_base* stringBase);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void FillMemory(void* memory, int value);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void ThrowException(void* exceptionObject, _s__ThrowInfo* throwInfo);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int CompareMemory(void* first, void* second);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int GetLastError();

	[System.Security.SuppressUnmanagedCodeSecurity]
	public static int ReleaseObject(void* instance)
	{
		// IUnknown::Release is the third entry of every COM vtable.
		int returnValue = ((delegate* unmanaged[Stdcall]<void*, int>)(*(void***)instance)[2])(instance);
		return returnValue;
	}

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int InvokeCallback(void* target, void* argument, int code, void* context);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void* AllocateDebugHeap(uint size, std._DebugHeapTag_t* tag, sbyte* file, int line);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void FreeDebugHeap(void* memory);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int ValidateHeapBlock(void* block, uint size, void* context);

	#endregion

	/// <summary>
	/// Means "to the end". Counts are clamped to the remaining length, so this value never reaches
	/// a copy.
	/// </summary>
	public static readonly uint CharStringNpos = uint.MaxValue;
	public static readonly uint DebugStringNpos = uint.MaxValue;

	/// <summary>
	/// Copied into locals before use, so that their addresses can be passed as interface IDs.
	/// </summary>
	private static readonly System.Guid ShellFolderInterfaceId = new System.Guid("000214E6-0000-0000-C000-000000000046");
	private static readonly System.Guid DataObjectInterfaceId = new System.Guid("0000010E-0000-0000-C000-000000000046");
	private static readonly System.Guid DropTargetInterfaceId = new System.Guid("00000122-0000-0000-C000-000000000046");

	public static void CopyByte(sbyte* destination, sbyte* source)
	{
		*destination = *source;
	}

	/// <summary>
	/// Erase passes this overlapping ranges when it shifts a tail left.
	/// </summary>
	public static sbyte* MoveBlock(sbyte* destination, sbyte* source, uint count)
	{
		void* returnValue = MoveMemory(destination, source, count);
		return (sbyte*)returnValue;
	}

	/// <summary>
	/// Used only in GrowBuffer, where the destination is a freshly allocated block separate from
	/// the source.
	/// </summary>
	public static sbyte* CopyBlock(sbyte* destination, sbyte* source, uint count)
	{
		void* returnValue = CopyMemory(destination, source, count);
		return (sbyte*)returnValue;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static CharTraits* Assign(CharTraits* target, CharTraits* source)
	{
		// Copies nothing and returns target.
		return target;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static std._DebugHeapString* AssignDebugString(std._DebugHeapString* target, std._DebugHeapString* source)
	{
		// Copies the whole string by delegating to the DebugCharString assignment.
		Assign((DebugCharString*)target, (DebugCharString*)source);
		return target;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static DebugCharString* Assign(DebugCharString* target, DebugCharString* source)
	{
		// Offset 0 with DebugStringNpos copies the entire source, since the count is clamped to
		// its length.
		AssignSubstring(target, source, 0u, DebugStringNpos);
		return target;
	}

	/// <summary>
	/// _Timevec::operator=
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public static std._Timevec* MoveAssignTimevec(std._Timevec* target, std._Timevec* source)
	{
		MoveTimevec(target, source);
		return target;
	}

	/// <summary>
	/// Transfers the first int from source to target and zeroes it in source, so only target holds
	/// it afterwards.
	/// </summary>
	public static std._Timevec* MoveTimevec(std._Timevec* target, std._Timevec* source)
	{
		*(int*)target = *(int*)source;
		*(int*)source = 0;
		std._Timevec* returnValue = target;
		return returnValue;
	}

	/// <summary>
	/// Shares source's implementation: the pointer at offset 0 is copied and its reference count
	/// raised, so both locales keep it alive.
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public static std.locale* AssignLocale(std.locale* target, std.locale* source)
	{
		*(int*)target = *(int*)source;
		IncrementLocaleReference(*(int*)target);
		return target;
	}

	/// <summary>
	/// locale::_Locimp::_Incref()
	/// </summary>
	public static void IncrementLocaleReference(int implementation)
	{
		// The reference count follows the vtable pointer, at offset 4 of the implementation.
		++*(int*)((byte*)implementation + 4);
	}

	/// <summary>
	/// CSendToMenu::CSendToMenu(SendToMenuItem)
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public static CydeNix.CSendToMenu* InitializeSendToMenu(CydeNix.CSendToMenu* menu, CydeNix.SendToMenuItem item)
	{
		// The shell allocator sits in the second pointer slot; on failure it is zeroed so later
		// frees see null rather than garbage.
		if (GetShellMalloc((IMalloc**)((byte*)menu + sizeof(void*))) < 0)
		{
			*(void**)((byte*)menu + sizeof(void*)) = null;
		}

		// The desktop folder goes in slot 0, which ParseItemId and BindToObject test for null
		// before any call.
		if (GetDesktopFolder((IShellFolder**)menu) < 0)
		{
			*(void**)menu = null;
		}

		// Loading comes last because it parses, binds and frees through both slots set above.
		LoadCSendToMenu(menu, item);
		return menu;
	}

	/// <summary>
	/// CSendToMenu::Load(SendToMenuItem)
	/// </summary>
	public static void LoadCSendToMenu(CydeNix.CSendToMenu* menu, CydeNix.SendToMenuItem item)
	{
		// Adds each Send To entry to item with its display name, small icon bitmap and absolute ID
		// list; every child ID and the folder ID are freed through the shell allocator, and the
		// enumerator and folder are released.
		_ITEMIDLIST* folderId = null;
		IShellFolder* folder = null;
		IEnumIDList* enumerator = null;
		System.Guid folderInterfaceId = ShellFolderInterfaceId;

		// 9 is CSIDL_SENDTO; without that folder the menu stays empty.
		if (GetSpecialFolderLocation(null, 9, &folderId) < 0)
		{
			return;
		}

		// folderId is absolute, so the desktop folder binds it to an IShellFolder for the Send To
		// folder itself; if that fails, only folderId is freed.
		if (BindToObject(menu, folderId, (_GUID*)&folderInterfaceId, (void**)&folder) >= 0)
		{
			// Slot 11 is GetDisplayNameOf; it is read once and reused for both names of every
			// entry.
			void** folderTable = *(void***)folder;
			delegate* unmanaged[Stdcall]<IShellFolder*, _ITEMIDLIST*, uint, _STRRET*, int> getDisplayNameOf = (delegate* unmanaged[Stdcall]<IShellFolder*, _ITEMIDLIST*, uint, _STRRET*, int>)folderTable[11];

			// 0x60 lists folders and non-folders alike; S_FALSE (1) means there is nothing to list.
			if (((delegate* unmanaged[Stdcall]<IShellFolder*, HWND__*, uint, IEnumIDList**, int>)folderTable[4])(folder, null, 0x60u, &enumerator) == 0)
			{
				// Slot 3 of IEnumIDList is Next; asked for one item at a time, it returns S_OK (0)
				// while it fetched one.
				delegate* unmanaged[Stdcall]<IEnumIDList*, uint, _ITEMIDLIST**, uint*, int> next = (delegate* unmanaged[Stdcall]<IEnumIDList*, uint, _ITEMIDLIST**, uint*, int>)(*(void***)enumerator)[3];
				_ITEMIDLIST* childId = null;
				uint fetched = 0u;
				// strRet, and the name pointer into it, are reused by both display-name reads, so
				// each read overwrites the previous text.
				_STRRET strRet;
				_SHFILEINFOA fileInfo;
				// ReadDisplayName leaves the ANSI name in the STRRET union.
				sbyte* name = (sbyte*)((byte*)&strRet + 4);

				while (next(enumerator, 1u, &childId, &fetched) == 0)
				{
					// The parsing name (0x8000) is the full path, which gives the icon and the absolute
					// ID list that a click hands on.
					getDisplayNameOf(folder, childId, 0x8000u, &strRet);
					ReadDisplayName(menu, &strRet, childId);
					// 0x101 is SHGFI_ICON | SHGFI_SMALLICON.
					GetShellFileInfo(name, 0u, &fileInfo, (uint)sizeof(_SHFILEINFOA), 0x101u);
					// The icon is copied into a managed bitmap that the item keeps.
					System.Drawing.Bitmap bitmap = System.Drawing.Icon.FromHandle((System.IntPtr)fileInfo.hIcon).ToBitmap();
					_ITEMIDLIST* itemId;
					// The ANSI path is widened into a pinned UTF-16 string because ParseItemId
					// takes a wide path. This, like the icon lookup, must happen before the second
					// name read overwrites name.
					fixed (char* path = new string(name))
					{
						// The result is absolute from the desktop, or null when the path does not
						// parse; it goes to AddItem and is not freed here.
						itemId = ParseItemId(menu, (ushort*)path);
					}

					// The normal name (0) is the entry's text.
					getDisplayNameOf(folder, childId, 0u, &strRet);
					ReadDisplayName(menu, &strRet, childId);
					// childId is relative and only needed for the two name reads, so it is freed
					// once the entry is added.
					item.AddItem(new string(name), bitmap, itemId);
					FreeObject(menu, childId);
				}
				// The enumerator, then the folder, then folderId are given up in reverse order of
				// acquisition.
				ReleaseObject(enumerator);
			}
			ReleaseObject(folder);
		}
		// Reached whether the bind succeeded or not.
		FreeObject(menu, folderId);
	}

	public static void ReadDisplayName(CydeNix.CSendToMenu* menu, _STRRET* strRet, _ITEMIDLIST* itemIdList)
	{
		// Leaves the name as ANSI text at offset 4 of strRet, whatever form GetDisplayNameOf
		// returned. A type other than 0 or 1, such as STRRET_CSTR (2), already holds the text
		// there and is left alone.
		ushort* wideName;
		uint type = (uint)*(int*)strRet;
		switch (type)
		{
			case 0:
				// STRRET_WSTR: the union holds a pointer to a wide string from the shell. The
				// pointer is read out before the conversion overwrites those same bytes, and the
				// string is then freed with the shell allocator.
				wideName = (ushort*)*(int*)((byte*)strRet + 4);
				ConvertWideToMultiByte(0u, 0u, wideName, -1, (sbyte*)((byte*)strRet + 4), 260, null, null);
				FreeObject(menu, wideName);
				break;
			case 1:
				// STRRET_OFFSET: the union holds a byte offset into itemIdList where the ANSI name
				// sits; at most 260 bytes, including the terminator, are copied out.
				CopyCharacters((sbyte*)((byte*)strRet + 4), (sbyte*)((byte*)itemIdList + *(int*)((byte*)strRet + 4)), 260);
				break;
		}
	}

	public static _ITEMIDLIST* GetNextItemId(CydeNix.CSendToMenu* menu, _ITEMIDLIST* itemIdList)
	{
		// The first ushort of an ID list is the size in bytes of its first item, counting those
		// two bytes, so adding it steps over the item. An item of size 20 at p gives the next one
		// at p + 20, and a size of 0 marks the end.
		_ITEMIDLIST* returnValue = (_ITEMIDLIST*)((byte*)itemIdList + *(ushort*)itemIdList);
		return returnValue;
	}

	public static int GetItemInterface(CydeNix.CSendToMenu* menu, ushort* path, _GUID* interfaceId, void** result)
	{
		*result = null;
		_ITEMIDLIST* itemID = ParseItemId(menu, path);
		int returnValue;
		if (itemID == null)
		{
			// E_FAIL
			returnValue = -2147467259;
		}
		else
		{
			int saveResult = BindToObject(menu, itemID, interfaceId, result);
			// The parsed ID list is freed whether or not the bind succeeded, and the bind's result
			// code is returned.
			FreeObject(menu, itemID);
			returnValue = saveResult;
		}
		return returnValue;
	}

	/// <summary>
	/// CSendToMenu::FreeObject(void *): IMalloc::Free through the shell allocator
	/// </summary>
	public static void FreeObject(CydeNix.CSendToMenu* menu, void* memory)
	{
		// The allocator lives in slot 1; when it is null, nothing is freed.
		IMalloc* shellMalloc = *(IMalloc**)((byte*)menu + sizeof(void*));
		if (shellMalloc != null)
		{
			((delegate* unmanaged[Stdcall]<IMalloc*, void*, void>)(*(void***)shellMalloc)[5])(shellMalloc, memory);
		}
	}

	/// <summary>
	/// CSendToMenu::ParseItemId(const unsigned short *): the absolute ID list of a path, or null
	/// </summary>
	public static _ITEMIDLIST* ParseItemId(CydeNix.CSendToMenu* menu, ushort* path)
	{
		_ITEMIDLIST* returnValue = null;
		IShellFolder* desktopFolder = *(IShellFolder**)menu;
		// Slot 3 is ParseDisplayName, called with no window, bind context, eaten count or
		// attributes. A failing call may still have written the output, so it is reset to null;
		// with no desktop folder the result stays null.
		if (desktopFolder != null && ((delegate* unmanaged[Stdcall]<IShellFolder*, HWND__*, void*, ushort*, uint*, _ITEMIDLIST**, uint*, int>)(*(void***)desktopFolder)[3])(desktopFolder, null, null, path, null, &returnValue, null) < 0)
		{
			returnValue = null;
		}
		return returnValue;
	}

	/// <summary>
	/// CSendToMenu::BindToObject(_ITEMIDLIST *, const _GUID &, void **)
	/// </summary>
	public static int BindToObject(CydeNix.CSendToMenu* menu, _ITEMIDLIST* itemId, _GUID* interfaceId, void** result)
	{
		IShellFolder* desktopFolder = *(IShellFolder**)menu;
		// E_FAIL while there is no desktop folder
		int returnValue = -2147467259;
		if (desktopFolder != null)
		{
			// Slot 5 is BindToObject, called with no bind context. The desktop is the root, so
			// itemId must be an absolute ID list.
			returnValue = ((delegate* unmanaged[Stdcall]<IShellFolder*, _ITEMIDLIST*, void*, _GUID*, void**, int>)(*(void***)desktopFolder)[5])(desktopFolder, itemId, null, interfaceId, result);
		}
		return returnValue;
	}

	/// <summary>
	/// CSendToMenu::`scalar deleting destructor'()
	/// </summary>
	public static void* DestroySendToMenu(CydeNix.CSendToMenu* menu, uint flags)
	{
		// Both interfaces are released before any memory is freed.
		DisposeSendToMenu(menu);

		// Bit 0 of flags decides whether the block itself is freed with msvcrt free, so in that
		// case the block must have come from malloc.
		if ((flags & 1u) != 0u)
		{
			FreeHeapMemory(menu);
		}

		CydeNix.CSendToMenu* returnValue = menu;
		return returnValue;
	}

	/// <summary>
	/// CSendToMenu::~CSendToMenu()
	/// </summary>
	public static void DisposeSendToMenu(CydeNix.CSendToMenu* menu)
	{
		// Both slots, the desktop folder and the allocator, are null when their shell call failed.
		for (int slot = 0; slot < 2; ++slot)
		{
			// Slot 0 (the desktop folder) is released before slot 1 (the allocator).
			void* instance = ((void**)menu)[slot];
			if (instance != null)
			{
				ReleaseObject(instance);
			}
		}
	}

	/// <summary>
	/// CSendToMenu::SendFile(const unsigned short *, _ITEMIDLIST *): drops the file on the entry
	/// </summary>
	public static void SendFile(CydeNix.CSendToMenu* menu, ushort* file, _ITEMIDLIST* itemId)
	{
		// The file's ID list is parsed and bound to an IDataObject, the entry's itemId is bound to
		// an IDropTarget, and a drag is simulated on the target. itemId stays owned by the caller
		// and is not freed here.
		void* dataObject = null;
		IDropTarget* dropTarget = null;
		System.Guid dataObjectInterfaceId = DataObjectInterfaceId;
		System.Guid dropTargetInterfaceId = DropTargetInterfaceId;

		// A file that does not parse gives no data object, and nothing is sent.
		if (GetItemInterface(menu, file, (_GUID*)&dataObjectInterfaceId, &dataObject) < 0)
		{
			return;
		}

		// When the entry gives no drop target, only the data object is released.
		if (BindToObject(menu, itemId, (_GUID*)&dropTargetInterfaceId, (void**)&dropTarget) >= 0)
		{
			// Slots 3, 5 and 6 are DragEnter, DragLeave and Drop.
			void** dropTable = *(void***)dropTarget;
			// The drag offers DROPEFFECT_COPY (1) with MK_LBUTTON (1) at the POINTL (0, 0), passed by
			// value as one 8-byte value; the target leaves in effect what it accepts.
			uint effect = 1u;
			((delegate* unmanaged[Stdcall]<IDropTarget*, void*, uint, long, uint*, int>)dropTable[3])(dropTarget, dataObject, 1u, 0L, &effect);
			// A nonzero effect means the target accepts the copy, so the drop goes ahead with the
			// same arguments; otherwise DragLeave ends the drag without dropping.
			if (effect != 0u)
			{
				((delegate* unmanaged[Stdcall]<IDropTarget*, void*, uint, long, uint*, int>)dropTable[6])(dropTarget, dataObject, 1u, 0L, &effect);
			}
			else
			{
				((delegate* unmanaged[Stdcall]<IDropTarget*, int>)dropTable[5])(dropTarget);
			}
			ReleaseObject(dropTarget);
		}
		ReleaseObject(dataObject);
	}

	/// <summary>
	/// CSendToMailRecipient::CSendToMailRecipient(const unsigned short *)
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public static CydeNix.CSendToMailRecipient* InitializeMailRecipient(CydeNix.CSendToMailRecipient* recipient, string name)
	{
		// Same setup as the menu: allocator in the second pointer slot, desktop folder at offset 0,
		// each zeroed when the shell call fails.
		if (GetShellMalloc((IMalloc**)((byte*)recipient + sizeof(void*))) < 0)
		{
			*(void**)((byte*)recipient + sizeof(void*)) = null;
		}

		// The desktop folder goes in slot 0, as in the menu, so the shared ParseItemId and
		// BindToObject work on it.
		if (GetDesktopFolder((IShellFolder**)recipient) < 0)
		{
			*(void**)recipient = null;
		}

		// Runs after both slots are set because it parses and binds through them.
		LoadCSendToMailRecipient(recipient, name);
		return recipient;
	}

	/// <summary>
	/// CSendToMailRecipient::Load(const unsigned short *)
	/// </summary>
	public static void LoadCSendToMailRecipient(CydeNix.CSendToMailRecipient* recipient, string name)
	{
		System.Guid dropTargetInterfaceId = DropTargetInterfaceId;
		// The named entry's drop target fills the third slot, which stays null when the name does
		// not parse.
		fixed (char* path = name)
		{
			// name is pinned as UTF-16 for the parse. GetMailItemInterface clears slot 2 first, so
			// a failed parse or bind leaves it null.
			GetMailItemInterface(recipient, (ushort*)path, (_GUID*)&dropTargetInterfaceId, (void**)((byte*)recipient + sizeof(void*) * 2));
		}
	}

	public static void ReadMailDisplayName(CydeNix.CSendToMailRecipient* recipient, _STRRET* strRet, _ITEMIDLIST* itemIdList)
	{
		// Same conversion as ReadDisplayName, but the wide name is freed through the recipient's
		// allocator slot.
		ushort* wideName;
		uint type = (uint)*(int*)strRet;
		switch (type)
		{
			case 0:
				wideName = (ushort*)*(int*)((byte*)strRet + 4);
				ConvertWideToMultiByte(0u, 0u, wideName, -1, (sbyte*)((byte*)strRet + 4), 260, null, null);
				FreeObject(recipient, wideName);
				break;
			case 1:
				CopyCharacters((sbyte*)((byte*)strRet + 4), (sbyte*)((byte*)itemIdList + *(int*)((byte*)strRet + 4)), 260);
				break;
		}
	}

	public static _ITEMIDLIST* GetNextMailItemId(CydeNix.CSendToMailRecipient* recipient, _ITEMIDLIST* itemIdList)
	{
		// Steps over the first item by its leading ushort size, as GetNextItemId does.
		_ITEMIDLIST* returnValue = (_ITEMIDLIST*)((byte*)itemIdList + *(ushort*)itemIdList);
		return returnValue;
	}

	public static int GetMailItemInterface(CydeNix.CSendToMailRecipient* recipient, ushort* path, _GUID* interfaceId, void** result)
	{
		*result = null;
		// result was cleared above, so on E_FAIL or a failed bind it is left null for the caller;
		// the ID list is freed either way.
		_ITEMIDLIST* itemID = ParseItemId(recipient, path);
		int returnValue;
		if (itemID == null)
		{
			// E_FAIL
			returnValue = -2147467259;
		}
		else
		{
			int saveResult = BindToObject(recipient, itemID, interfaceId, result);
			FreeObject(recipient, itemID);
			returnValue = saveResult;
		}
		return returnValue;
	}

	// The recipient's first two slots are laid out as the menu's, so it shares the menu's code.

	public static void FreeObject(CydeNix.CSendToMailRecipient* recipient, void* memory)
	{
		FreeObject((CydeNix.CSendToMenu*)recipient, memory);
	}

	public static _ITEMIDLIST* ParseItemId(CydeNix.CSendToMailRecipient* recipient, ushort* path)
	{
		_ITEMIDLIST* returnValue = ParseItemId((CydeNix.CSendToMenu*)recipient, path);
		return returnValue;
	}

	public static int BindToObject(CydeNix.CSendToMailRecipient* recipient, _ITEMIDLIST* itemId, _GUID* interfaceId, void** result)
	{
		int returnValue = BindToObject((CydeNix.CSendToMenu*)recipient, itemId, interfaceId, result);
		return returnValue;
	}

	public static uint GetLength(CharString* str)
	{
		// Layout shared by the string routines: bytes 4 to 19 hold either the text inline or, once
		// the capacity at offset 24 reaches 16, a pointer to a heap buffer. The length is at
		// offset 20.
		int returnValue = *(int*)((byte*)str + 20);
		return (uint)returnValue;
	}

	public static void Clear(DebugCharString* str)
	{
		// Frees any heap buffer and leaves an empty inline string with capacity 15.
		SetCapacity(str, true, 0u);
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static DebugCharAllocator* Assign(DebugCharAllocator* target, DebugCharAllocator* source)
	{
		// Delegates to the plain allocator assignment, which copies nothing.
		Assign((CharAllocator*)target, (CharAllocator*)source);
		return target;
	}

	public static CharString* AssignSubstring(CharString* target, CharString* source, uint offset, uint count)
	{
		// An offset equal to the length is allowed and yields an empty copy; any offset past it
		// throws.
		if (GetLength(source) < offset)
		{
			ThrowOutOfRange((std._String_base*)target);
		}

		// Copies min(count, length - offset): a source of length 10 with offset 3 and
		// CharStringNpos gives 7, and count 4 gives 4.
		uint copyCount = GetLength(source) - offset;
		if (count < copyCount)
		{
			copyCount = count;
		}

		// Self-assignment trims in place. The tail is erased before the head so the head erase
		// does not shift the tail's offsets: "abcdefghij" with offset 3 and count 4 becomes
		// "abcdefg", then "defg".
		if (target == source)
		{
			Erase(target, offset + copyCount, CharStringNpos);
			Erase(target, 0u, offset);
		}
		else if (EnsureCapacity(target, copyCount, false))
		{
			// EnsureCapacity returns false only for a zero count, after emptying target, so a copy
			// happens only for a nonzero count.
			MoveBlock(GetBufferPointer(target), GetBuffer(source) + offset, copyCount);
			SetLength(target, copyCount);
		}

		CharString* returnValue = target;
		return returnValue;
	}

	public static void SetCapacity(CharString* str, [MarshalAs(UnmanagedType.U1)] bool built, uint newLength)
	{
		// Only a built string in heap mode (capacity 16 or more) owns a block. Its first newLength
		// characters move into the inline area before the block of capacity + 1 bytes is released;
		// the heap pointer is saved first because the move overwrites it.
		if (built && 16u <= (uint)*(int*)((byte*)str + 24))
		{
			sbyte* heapBuffer = (sbyte*)*(int*)((byte*)str + 4);
			if (0u < newLength)
			{
				MoveBlock((sbyte*)((byte*)str + 4), heapBuffer, newLength);
			}
			ReleaseBuffer((CharAllocator*)str, heapBuffer, (uint)(*(int*)((byte*)str + 24) + 1));
		}
		*(int*)((byte*)str + 24) = 15;
		// Capacity 15 puts the string back in inline mode, so newLength must be 15 or less here;
		// SetLength then writes the terminator inline.
		SetLength(str, newLength);
	}

	public static sbyte* GetBuffer(CharString* str)
	{
		sbyte* returnValue;
		// Picks heap or inline storage by capacity, with the same test as GetBufferPointer.
		if (16u <= (uint)*(int*)((byte*)str + 24))
		{
			returnValue = (sbyte*)*(int*)((byte*)str + 4);
		}
		else
		{
			returnValue = (sbyte*)((byte*)str + 4);
		}
		return returnValue;
	}

	public static void SetLength(CharString* str, uint newLength)
	{
		// The length at offset 20 is followed by a terminator in the buffer.
		*(int*)((byte*)str + 20) = (int)newLength;
		GetBufferPointer(str)[newLength] = 0;
	}

	public static void GrowBuffer(CharString* str, uint newLength, uint keepLength)
	{
		// The capacity rounds the request up to 16n - 1, and the heap block holds one more byte for
		// the terminator; the kept characters move over before the old buffer is released.
		uint capacity = newLength | 15u;
		// For newLength 20 the capacity is 20 | 15 = 31 and the block is 32 bytes; 16 also gives
		// 31, and 32 gives 47.
		sbyte* buffer = AllocateBuffer((CharAllocator*)str, capacity + 1u);
		if (0u < keepLength)
		{
			CopyBlock(buffer, GetBufferPointer(str), keepLength);
		}
		// Frees the old heap block, if any, and resets to inline mode just before the new pointer
		// and capacity overwrite that state.
		SetCapacity(str, true, 0u);
		*(int*)((byte*)str + 4) = (int)buffer;
		*(int*)((byte*)str + 24) = (int)capacity;
		SetLength(str, keepLength);
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static CharStringValue* Assign(CharStringValue* target, CharAllocator* source)
	{
		Assign((CharAllocator*)target, source);
		return target;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static CharAllocator* Assign(CharAllocator* target, CharAllocator* source)
	{
		return target;
	}

	/// <summary>
	/// Same clamping and self-assignment order as the CharString overload, with DebugStringNpos as
	/// the open end.
	/// </summary>
	public static DebugCharString* AssignSubstring(DebugCharString* target, DebugCharString* source, uint offset, uint count)
	{
		if (GetLength(source) < offset)
		{
			ThrowOutOfRange((std._String_base*)target);
		}

		uint copyCount = GetLength(source) - offset;
		if (count < copyCount)
		{
			copyCount = count;
		}

		if (target == source)
		{
			Erase(target, offset + copyCount, DebugStringNpos);
			Erase(target, 0u, offset);
		}
		else if (EnsureCapacity(target, copyCount, false))
		{
			MoveBlock(GetBufferPointer(target), GetBuffer(source) + offset, copyCount);
			SetLength(target, copyCount);
		}

		DebugCharString* returnValue = target;
		return returnValue;
	}

	public static void SetCapacity(DebugCharString* str, [MarshalAs(UnmanagedType.U1)] bool built, uint newLength)
	{
		// As in the CharString overload, but the old block goes back through the debug release
		// path.
		if (built && 16u <= (uint)*(int*)((byte*)str + 24))
		{
			sbyte* heapBuffer = (sbyte*)*(int*)((byte*)str + 4);
			if (0u < newLength)
			{
				MoveBlock((sbyte*)((byte*)str + 4), heapBuffer, newLength);
			}
			ReleaseBuffer((DebugCharAllocator*)str, heapBuffer, (uint)(*(int*)((byte*)str + 24) + 1));
		}
		*(int*)((byte*)str + 24) = 15;
		SetLength(str, newLength);
	}

	public static sbyte* GetBuffer(DebugCharString* str)
	{
		sbyte* returnValue;
		if (16u <= (uint)*(int*)((byte*)str + 24))
		{
			returnValue = (sbyte*)*(int*)((byte*)str + 4);
		}
		else
		{
			returnValue = (sbyte*)((byte*)str + 4);
		}
		return returnValue;
	}

	public static void SetLength(DebugCharString* str, uint newLength)
	{
		*(int*)((byte*)str + 20) = (int)newLength;
		GetBufferPointer(str)[newLength] = 0;
	}

	public static void GrowBuffer(DebugCharString* str, uint newLength, uint keepLength)
	{
		// As for CharString, but the block comes from the debug heap that ReleaseBuffer frees to.
		uint capacity = newLength | 15u;
		sbyte* buffer = (sbyte*)AllocateDebugHeap(capacity + 1u, null, null, 0);
		if (0u < keepLength)
		{
			CopyBlock(buffer, GetBufferPointer(str), keepLength);
		}
		SetCapacity(str, true, 0u);
		*(int*)((byte*)str + 4) = (int)buffer;
		*(int*)((byte*)str + 24) = (int)capacity;
		SetLength(str, keepLength);
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static DebugCharStringValue* Assign(DebugCharStringValue* target, DebugCharAllocator* source)
	{
		Assign((DebugCharAllocator*)target, source);
		return target;
	}

	public static CharString* Erase(CharString* str, uint offset, uint count)
	{
		// An offset past the length throws; an offset equal to the length erases nothing.
		if ((uint)*(int*)((byte*)str + 20) < offset)
		{
			ThrowOutOfRange((std._String_base*)str);
		}
		// count is clamped to what lies after offset, so CharStringNpos erases to the end: length
		// 10 with offset 7 gives a count of 3.
		if ((uint)(*(int*)((byte*)str + 20) - (int)offset) < count)
		{
			count = (uint)*(int*)((byte*)str + 20) - offset;
		}

		if (0u < count)
		{
			// The tail after the erased range shifts left over it, in place, with overlapping
			// ranges: "abcdefghij" with offset 2 and count 3 moves "fghij" to offset 2, giving
			// "abfghij" of length 7.
			MoveBlock(GetBufferPointer(str) + offset, GetBufferPointer(str) + offset + count, (uint)*(int*)((byte*)str + 20) - offset - count);
			uint newLength = (uint)*(int*)((byte*)str + 20) - count;
			SetLength(str, newLength);
		}

		CharString* returnValue = str;
		return returnValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool EnsureCapacity(CharString* str, uint newLength, [MarshalAs(UnmanagedType.U1)] bool trim)
	{
		// Requests beyond GetMaxLength throw before any buffer change.
		if (GetMaxLength(str) < newLength)
		{
			ThrowLengthError((std._String_base*)str);
		}

		// Growing keeps the current length's characters, so existing text survives the
		// reallocation.
		if ((uint)*(int*)((byte*)str + 24) < newLength)
		{
			GrowBuffer(str, newLength, (uint)*(int*)((byte*)str + 20));
		}
		else if (trim && newLength < 16u)
		{
			// With trim, a request that fits inline drops back from the heap, keeping
			// min(newLength, length) characters.
			uint keepLength;
			if (newLength < (uint)*(int*)((byte*)str + 20))
			{
				keepLength = newLength;
			}
			else
			{
				keepLength = (uint)*(int*)((byte*)str + 20);
			}
			SetCapacity(str, true, keepLength);
		}
		else if (newLength == 0u)
		{
			// A zero request on a string that already fits only empties it.
			SetLength(str, 0u);
		}

		// True tells the caller to copy newLength characters; the result is false only for a zero
		// request.
		return 0u < newLength;
	}

	public static sbyte* GetBufferPointer(CharString* str)
	{
		sbyte* returnValue;
		if (16u <= (uint)*(int*)((byte*)str + 24))
		{
			returnValue = (sbyte*)*(int*)((byte*)str + 4);
		}
		else
		{
			returnValue = (sbyte*)((byte*)str + 4);
		}
		return returnValue;
	}

	public static void ReleaseBuffer(CharAllocator* allocator, sbyte* buffer, uint count)
	{
		// Frees with msvcrt free, matching the malloc behind AllocateBytes.
		FreeHeapMemory(buffer);
	}

	/// <summary>
	/// Same clamping and shift as the CharString overload.
	/// </summary>
	public static DebugCharString* Erase(DebugCharString* str, uint offset, uint count)
	{
		if ((uint)*(int*)((byte*)str + 20) < offset)
		{
			ThrowOutOfRange((std._String_base*)str);
		}
		if ((uint)(*(int*)((byte*)str + 20) - (int)offset) < count)
		{
			count = (uint)*(int*)((byte*)str + 20) - offset;
		}

		if (0u < count)
		{
			MoveBlock(GetBufferPointer(str) + offset, GetBufferPointer(str) + offset + count, (uint)*(int*)((byte*)str + 20) - offset - count);
			uint newLength = (uint)*(int*)((byte*)str + 20) - count;
			SetLength(str, newLength);
		}

		DebugCharString* returnValue = str;
		return returnValue;
	}

	public static uint GetLength(DebugCharString* str)
	{
		int returnValue = *(int*)((byte*)str + 20);
		return (uint)returnValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool EnsureCapacity(DebugCharString* str, uint newLength, [MarshalAs(UnmanagedType.U1)] bool trim)
	{
		if (GetMaxLength(str) < newLength)
		{
			ThrowLengthError((std._String_base*)str);
		}

		if ((uint)*(int*)((byte*)str + 24) < newLength)
		{
			GrowBuffer(str, newLength, (uint)*(int*)((byte*)str + 20));
		}
		else if (trim && newLength < 16u)
		{
			uint keepLength;
			if (newLength < (uint)*(int*)((byte*)str + 20))
			{
				keepLength = newLength;
			}
			else
			{
				keepLength = (uint)*(int*)((byte*)str + 20);
			}
			SetCapacity(str, true, keepLength);
		}
		else if (newLength == 0u)
		{
			SetLength(str, 0u);
		}

		return 0u < newLength;
	}

	public static sbyte* GetBufferPointer(DebugCharString* str)
	{
		sbyte* returnValue;
		if (16u <= (uint)*(int*)((byte*)str + 24))
		{
			returnValue = (sbyte*)*(int*)((byte*)str + 4);
		}
		else
		{
			returnValue = (sbyte*)((byte*)str + 4);
		}
		return returnValue;
	}

	public static void ReleaseBuffer(DebugCharAllocator* allocator, sbyte* buffer, uint count)
	{
		// Debug buffers go back through FreeDebugHeap, matching the AllocateDebugHeap call in
		// GrowBuffer.
		FreeMemoryIfNotNull(buffer);
	}

	public static uint GetMaxLength(CharString* str)
	{
		// One character is held back for the terminator: the allocator's uint.MaxValue gives
		// 4294967294, and a maximum of 0 or 1 would still allow 1.
		uint maxSize = GetMaxSize((CharAllocator*)str);
		int returnValue;
		if (maxSize <= 1u)
		{
			returnValue = 1;
		}
		else
		{
			returnValue = (int)maxSize - 1;
		}
		return (uint)returnValue;
	}

	public static uint GetMaxLength(DebugCharString* str)
	{
		// The debug string uses the plain allocator's limit, so both share the same maximum.
		uint maxSize = GetMaxSize((CharAllocator*)str);
		int returnValue;
		if (maxSize <= 1u)
		{
			returnValue = 1;
		}
		else
		{
			returnValue = (int)maxSize - 1;
		}
		return (uint)returnValue;
	}

	public static sbyte* AllocateBuffer(CharAllocator* allocator, uint count)
	{
		// Goes to malloc through AllocateBytes, and ReleaseBuffer frees it with free.
		sbyte* returnValue = AllocateBytes(count, null);
		return returnValue;
	}

	public static uint GetMaxSize(CharAllocator* allocator)
	{
		// Always returns uint.MaxValue, since this constant is never zero.
		uint maxSize = uint.MaxValue;
		uint returnValue;
		if (0u < maxSize)
		{
			returnValue = maxSize;
		}
		else
		{
			returnValue = 1u;
		}
		return returnValue;
	}

	public static void FreeMemoryIfNotNull(void* memory)
	{
		// A null pointer is skipped, so callers need no null check of their own.
		if (memory != null)
		{
			FreeDebugHeap(memory);
		}
	}

	public static sbyte* AllocateBytes(uint count, sbyte* hint)
	{
		// count is in bytes, one per character including the terminator.
		void* returnValue = AllocateHeapMemory(count);
		return (sbyte*)returnValue;
	}
}
