using System.Runtime.InteropServices;

// Native structs of the shell and the C++ runtime, seen only through pointers.

internal struct _ITEMIDLIST
{
}

/// <summary>
/// The type in bytes 0-3, the union (wide pointer, offset or 260 ANSI characters) from byte 4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 264)]
internal struct _STRRET
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

internal struct IShellFolder
{
}

internal struct IEnumIDList
{
}

internal struct IMalloc
{
}

internal struct IDropTarget
{
}

internal struct HWND__
{
}

internal unsafe struct _SHFILEINFOA
{
	public void* hIcon;
	public int iIcon;
	public uint dwAttributes;
	public fixed sbyte szDisplayName[260];
	public fixed sbyte szTypeName[80];
}

internal struct _s__ThrowInfo
{
}

namespace std
{
	internal struct CharTraits
	{
	}

	internal struct CharString
	{
	}

	internal struct CharAllocator
	{
	}

	internal struct DebugCharAllocator
	{
	}

	internal struct DebugCharString
	{
	}

	internal struct CharStringValue
	{
	}

	internal struct DebugCharStringValue
	{
	}

	internal struct _Lockit
	{
	}

	internal struct _String_base
	{
	}

	internal struct _DebugHeapString
	{
	}

	internal struct _Timevec
	{
	}

	internal struct locale
	{
	}

	internal struct _DebugHeapTag_t
	{
	}
}
