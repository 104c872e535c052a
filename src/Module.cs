using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CharTraits = std.a;
using CharString = std.b;
using CharAllocator = std.k;
using DebugCharAllocator = std.l;
using DebugCharString = std.m;
using CharStringValue = std.s;
using DebugCharStringValue = std.t;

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

	[DllImport("KERNEL32.DLL", EntryPoint = "WideCharToMultiByte")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int ConvertWideToMultiByte(uint codePage, uint flags, ushort* wideText, int wideLength, sbyte* multiByteText, int multiByteLength, sbyte* defaultChar, int* usedDefaultChar);

	[DllImport("SHELL32.DLL", EntryPoint = "SHGetFileInfoA")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern uint GetShellFileInfo(sbyte* path, uint fileAttributes, _SHFILEINFOA* fileInfo, uint fileInfoSize, uint flags);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void* AllocateHeapMemory(uint size);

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
	public static extern void ThrowLengthError(std._String_base* stringBase);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void* MoveMemory(void* destination, void* source, uint count);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void* CopyMemory(void* destination, void* source, uint count);

	[System.Security.SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern void ThrowOutOfRange(std._String_base* stringBase);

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
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
	public static extern int ReleaseObject(void* instance);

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

	public static void CopyByte(sbyte* destination, sbyte* source)
	{
		*destination = *source;
	}

	public static sbyte* MoveBlock(sbyte* destination, sbyte* source, uint count)
	{
		void* returnValue = MoveMemory((void*)destination, (void*)source, count);
		return (sbyte*)returnValue;
	}

	public static sbyte* CopyBlock(sbyte* destination, sbyte* source, uint count)
	{
		void* returnValue = CopyMemory((void*)destination, (void*)source, count);
		return (sbyte*)returnValue;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static CharTraits* Assign(CharTraits* target, CharTraits* source)
	{
		return target;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static std._DebugHeapString* AssignDebugString(std._DebugHeapString* target, std._DebugHeapString* source)
	{
		Assign((DebugCharString*)target, (DebugCharString*)source);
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

	public static std._Timevec* MoveTimevec(std._Timevec* target, std._Timevec* source)
	{
		*(int*)target = *(int*)source;
		*(int*)source = 0;
		std._Timevec* returnValue = target;
		return returnValue;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static std.locale* AssignLocale(std.locale* target, std.locale* source)
	{
		*(int*)target = *(int*)source;
		IncrementLocaleReference(*(int*)target);
		return target;
	}

	/// <summary>
	/// CSendToMenu::CSendToMenu(SendToMenuItem)
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public static CydeNix.CSendToMenu* InitializeSendToMenu(CydeNix.CSendToMenu* menu, CydeNix.SendToMenuItem item)
	{
		// The shell allocator sits at offset 4; on failure it is zeroed so later frees see null
		// rather than garbage.
		if (GetShellMalloc((IMalloc**)((byte*)menu + 4)) < 0)
		{
			*(int*)((byte*)menu + 4) = 0;
		}

		// The desktop folder pointer sits at offset 0; a failed call leaves it zero, so binding
		// through it must check for null.
		if (GetDesktopFolder((IShellFolder**)menu) < 0)
		{
			*(int*)menu = 0;
		}

		// Loading runs only after both shell interfaces are set up, because enumerating targets
		// needs the desktop folder and the allocator.
		LoadCSendToMenu(menu, item);
		return menu;
	}

	public static void ReadDisplayName(CydeNix.CSendToMenu* menu, _STRRET* strRet, _ITEMIDLIST* itemIdList)
	{
		ushort* wideName;
		// The first int of STRRET is its type: 0 means a shell-allocated wide string pointer, 1
		// means an offset into the item ID list.
		uint type = (uint)*(int*)strRet;
		switch (type)
		{
			case 0:
				wideName = (ushort*)*(int*)((byte*)strRet + 4);
				// Converts in place over the same STRRET union, so the wide pointer is read into a
				// local first; 260 bytes is the ANSI buffer size.
				ConvertWideToMultiByte(0u, 0u, wideName, -1, (sbyte*)((byte*)strRet + 4), 260, null, null);
				// The wide string was allocated by the shell, so it is freed through the shell
				// allocator once converted.
				FreeObject(menu, (void*)wideName);
				break;
			case 1:
				// For the offset form the name lives inside the ID list itself, at the byte offset
				// stored after the type field.
				CopyCharacters((sbyte*)((byte*)strRet + 4), (sbyte*)((byte*)itemIdList + *(int*)((byte*)strRet + 4)), 260);
				break;
		}
	}

	public static _ITEMIDLIST* GetNextItemId(CydeNix.CSendToMenu* menu, _ITEMIDLIST* itemIdList)
	{
		// Each item ID begins with its own ushort byte size, so adding it steps to the next entry;
		// a size of zero marks the list's end.
		_ITEMIDLIST* returnValue = (_ITEMIDLIST*)((byte*)itemIdList + *(ushort*)itemIdList);
		return returnValue;
	}

	public static int GetItemInterface(CydeNix.CSendToMenu* menu, ushort* path, _GUID* interfaceId, void** result)
	{
		*result = null;
		_ITEMIDLIST* itemID = ParseItemId(menu, path);
		int returnValue;
		// A path that does not parse yields E_FAIL without touching BindToObject.
		if (itemID == null)
		{
			// E_FAIL
			returnValue = -2147467259;
		}
		else
		{
			int saveResult = BindToObject(menu, itemID, interfaceId, result);
			// The parsed ID list is owned here and freed after binding whether or not the bind
			// succeeded.
			FreeObject(menu, (void*)itemID);
			returnValue = saveResult;
		}
		return returnValue;
	}

	/// <summary>
	/// CSendToMenu::`scalar deleting destructor'()
	/// </summary>
	public static void* DestroySendToMenu(CydeNix.CSendToMenu* menu, uint flags)
	{
		DisposeSendToMenu(menu);

		// Bit 0 of flags asks for the memory to be freed as well; without it only the members are
		// torn down, as for an in-place object.
		if ((flags & 1u) != 0u)
		{
			FreeHeapMemory((void*)menu);
		}

		CydeNix.CSendToMenu* returnValue = menu;
		return (void*)returnValue;
	}

	/// <summary>
	/// CSendToMailRecipient::CSendToMailRecipient(const unsigned short *)
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public static CydeNix.CSendToMailRecipient* InitializeMailRecipient(CydeNix.CSendToMailRecipient* recipient, string name)
	{
		// Same setup as the menu: allocator at offset 4, desktop folder at offset 0, each zeroed
		// when the shell call fails.
		if (GetShellMalloc((IMalloc**)((byte*)recipient + 4)) < 0)
		{
			*(int*)((byte*)recipient + 4) = 0;
		}

		if (GetDesktopFolder((IShellFolder**)recipient) < 0)
		{
			*(int*)recipient = 0;
		}

		LoadCSendToMailRecipient(recipient, name);
		return recipient;
	}

	public static void ReadMailDisplayName(CydeNix.CSendToMailRecipient* recipient, _STRRET* strRet, _ITEMIDLIST* itemIdList)
	{
		ushort* wideName;
		// Same STRRET handling as ReadDisplayName: type 0 is a wide pointer converted in place,
		// type 1 is an offset into the ID list.
		uint type = (uint)*(int*)strRet;
		switch (type)
		{
			case 0:
				wideName = (ushort*)*(int*)((byte*)strRet + 4);
				ConvertWideToMultiByte(0u, 0u, wideName, -1, (sbyte*)((byte*)strRet + 4), 260, null, null);
				FreeObject(recipient, (void*)wideName);
				break;
			case 1:
				CopyCharacters((sbyte*)((byte*)strRet + 4), (sbyte*)((byte*)itemIdList + *(int*)((byte*)strRet + 4)), 260);
				break;
		}
	}

	public static _ITEMIDLIST* GetNextMailItemId(CydeNix.CSendToMailRecipient* recipient, _ITEMIDLIST* itemIdList)
	{
		_ITEMIDLIST* returnValue = (_ITEMIDLIST*)((byte*)itemIdList + *(ushort*)itemIdList);
		return returnValue;
	}

	public static int GetMailItemInterface(CydeNix.CSendToMailRecipient* recipient, ushort* path, _GUID* interfaceId, void** result)
	{
		*result = null;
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
			FreeObject(recipient, (void*)itemID);
			returnValue = saveResult;
		}
		return returnValue;
	}

	public static uint GetLength(CharString* str)
	{
		// The string length is kept at offset 20.
		int returnValue = *(int*)((byte*)str + 20);
		return (uint)returnValue;
	}

	public static void Clear(DebugCharString* str)
	{
		SetCapacity(str, true, 0u);
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static DebugCharAllocator* Assign(DebugCharAllocator* target, DebugCharAllocator* source)
	{
		Assign((CharAllocator*)target, (CharAllocator*)source);
		return target;
	}

	public static CharString* AssignSubstring(CharString* target, CharString* source, uint offset, uint count)
	{
		// An offset past the end of the source is an error; an offset equal to the length is
		// allowed and copies nothing.
		if (GetLength(source) < offset)
		{
			ThrowLengthError((std._String_base*)target);
		}

		// The copy is clamped to what remains; for example length 10, offset 4, count 100 copies 6
		// characters.
		uint copyCount = GetLength(source) - offset;
		if (count < copyCount)
		{
			copyCount = count;
		}

		// Self-assignment trims in place: erase the tail first, then the head, so the earlier
		// offsets stay valid.
		if (target == source)
		{
			Erase(target, offset + copyCount, CharStringNpos);
			Erase(target, 0u, offset);
		}
		else if (EnsureCapacity(target, copyCount, false))
		{
			// MoveBlock is used rather than a plain copy, so overlapping buffers are tolerated.
			MoveBlock(GetBufferPointer(target), GetBuffer(source) + offset, copyCount);
			SetLength(target, copyCount);
		}

		CharString* returnValue = target;
		return returnValue;
	}

	public static void SetCapacity(CharString* str, [MarshalAs(UnmanagedType.U1)] bool built, uint newLength)
	{
		// Capacity at offset 24 of 16 or more means the text lives on the heap with its pointer at
		// offset 4; below that it is stored inline.
		if (built && 16u <= (uint)*(int*)((byte*)str + 24))
		{
			sbyte* heapBuffer = (sbyte*)*(int*)((byte*)str + 4);
			if (0u < newLength)
			{
				// When switching back to inline storage, the kept characters are moved into the
				// inline area before the heap buffer is released.
				MoveBlock((sbyte*)((byte*)str + 4), heapBuffer, newLength);
			}
			// The heap block held capacity plus one byte for the terminator.
			ReleaseBuffer((CharAllocator*)str, heapBuffer, (uint)(*(int*)((byte*)str + 24) + 1));
		}
		*(int*)((byte*)str + 24) = 15;
		SetLength(str, newLength);
	}

	public static sbyte* GetBuffer(CharString* str)
	{
		sbyte* returnValue;
		// Same threshold as SetCapacity: capacity 16 or more means a heap pointer, otherwise the
		// inline buffer at offset 4.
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

	public static DebugCharString* AssignSubstring(DebugCharString* target, DebugCharString* source, uint offset, uint count)
	{
		if (GetLength(source) < offset)
		{
			ThrowLengthError((std._String_base*)target);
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

	[System.Runtime.CompilerServices.SpecialName]
	public static DebugCharStringValue* Assign(DebugCharStringValue* target, DebugCharAllocator* source)
	{
		Assign((DebugCharAllocator*)target, source);
		return target;
	}

	public static CharString* Erase(CharString* str, uint offset, uint count)
	{
		// An offset beyond the length is an error; the count is then clamped to the characters
		// after the offset.
		if ((uint)*(int*)((byte*)str + 20) < offset)
		{
			ThrowLengthError((std._String_base*)str);
		}
		if ((uint)(*(int*)((byte*)str + 20) - (int)offset) < count)
		{
			count = (uint)*(int*)((byte*)str + 20) - offset;
		}

		if (0u < count)
		{
			// Shifts the tail left over the erased span; for example length 10, offset 2, count 3
			// moves 5 characters and leaves length 7.
			CopyBlock(GetBufferPointer(str) + offset, GetBufferPointer(str) + offset + count, (uint)*(int*)((byte*)str + 20) - offset - count);
			uint newLength = (uint)*(int*)((byte*)str + 20) - count;
			SetLength(str, newLength);
		}

		CharString* returnValue = str;
		return returnValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool EnsureCapacity(CharString* str, uint newLength, [MarshalAs(UnmanagedType.U1)] bool trim)
	{
		// A request above the maximum length throws before any buffer is touched.
		if (GetMaxLength(str) < newLength)
		{
			ThrowOutOfRange((std._String_base*)str);
		}

		if ((uint)*(int*)((byte*)str + 24) < newLength)
		{
			// Growth keeps the current length so existing characters are preserved.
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

		// True tells the caller there is room to copy characters; false means the result is empty.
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
		FreeHeapMemory((void*)buffer);
	}

	public static DebugCharString* Erase(DebugCharString* str, uint offset, uint count)
	{
		if ((uint)*(int*)((byte*)str + 20) < offset)
		{
			ThrowLengthError((std._String_base*)str);
		}
		if ((uint)(*(int*)((byte*)str + 20) - (int)offset) < count)
		{
			count = (uint)*(int*)((byte*)str + 20) - offset;
		}

		if (0u < count)
		{
			CopyBlock(GetBufferPointer(str) + offset, GetBufferPointer(str) + offset + count, (uint)*(int*)((byte*)str + 20) - offset - count);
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
			ThrowOutOfRange((std._String_base*)str);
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
		// The debug variant frees through the debug heap and skips null buffers.
		FreeMemoryIfNotNull((void*)buffer);
	}

	public static uint GetMaxLength(CharString* str)
	{
		uint maxSize = GetMaxSize((CharAllocator*)str);
		int returnValue;
		// One slot is kept for the terminator, and the result is never below 1.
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
		sbyte* returnValue = AllocateBytes(count, null);
		return returnValue;
	}

	public static uint GetMaxSize(CharAllocator* allocator)
	{
		// The allocator reports the full unsigned range as its limit, so the zero branch is
		// unreachable here.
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
		if (memory != null)
		{
			FreeDebugHeap(memory);
		}
	}

	public static sbyte* AllocateBytes(uint count, sbyte* hint)
	{
		void* returnValue = AllocateHeapMemory(count);
		return (sbyte*)returnValue;
	}
}
