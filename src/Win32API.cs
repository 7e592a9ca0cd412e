/*
 * Declares the user32 and shell32 entry points and the COM allocator interface used to show the
 * folder browser and turn item ID lists into paths.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JetFiler
{
	/// <summary>
	/// FolderBrowser が使う Win32 と シェルの関数
	/// </summary>
	public static class Win32API
	{
		[DllImport("user32.dll")]
		public static extern IntPtr GetActiveWindow();

		/// <summary>
		/// シェルのメモリアロケータ
		/// </summary>
		[ComImport]
		[Guid("00000002-0000-0000-C000-000000000046")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IMalloc
		{
			/// <summary>
			/// The methods must stay in this order, because COM calls go through the interface's
			/// vtable slots. PreserveSig returns raw results instead of turning HRESULTs into
			/// exceptions.
			/// </summary>
			[PreserveSig]
			IntPtr Alloc([In] int cb);
			[PreserveSig]
			IntPtr Realloc([In] IntPtr pv, [In] int cb);
			[PreserveSig]
			void Free([In] IntPtr pv);
			[PreserveSig]
			int GetSize([In] IntPtr pv);
			[PreserveSig]
			int DidAlloc(IntPtr pv);
			[PreserveSig]
			void HeapMinimize();
		}

		public static class Shell32
		{
			/// <summary>
			/// pszDisplayName には MAX_PATH バイトのバッファを渡すので ANSI 版を使う
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
			public struct BROWSEINFO
			{
				public IntPtr hwndOwner;
				public IntPtr pidlRoot;
				/// <summary>
				/// Points to a buffer supplied by the caller that receives the chosen item's
				/// display name.
				/// </summary>
				public IntPtr pszDisplayName;
				public string lpszTitle;
				public int ulFlags;
				public IntPtr lpfn;
				public IntPtr lParam;
				public int iImage;
			}

			/// <summary>
			/// Returns an HRESULT and gives out the shell's allocator, which frees memory the shell
			/// allocates.
			/// </summary>
			[DllImport("shell32.dll")]
			public static extern int SHGetMalloc(out IMalloc ppMalloc);

			[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
			public static extern IntPtr SHSimpleIDListFromPath(string pszPath);

			[DllImport("shell32.dll", CharSet = CharSet.Ansi)]
			public static extern IntPtr SHBrowseForFolder(ref BROWSEINFO bi);

			/// <summary>
			/// pszPath must already have room for a full path, since the call takes no buffer
			/// length.
			/// </summary>
			[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
			public static extern int SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);
		}
	}
}
