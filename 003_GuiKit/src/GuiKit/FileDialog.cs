/*
 * Wraps the Win32 common open and save dialogs and keeps the chosen directory and file names
 * between prompts. Callers add filter pairs with AddFileType or LoadFileTypes, set the optional
 * name, directory, title and extension, then call PromptOpen or PromptSave. Prompt makes the owner
 * window modal and impl_Prompt fills an OPENFILENAME-style struct, passing an unmanaged file
 * buffer that the dialog writes its result into. On success that buffer is split into
 * null-terminated strings and stored as a directory plus bare file names, which FileNames
 * recombines into full paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections;
using GuiKit.WinInterop;

namespace GuiKit
{
	public partial class FileDialog
	{
		/// <summary>
		/// Bare file names without directory; null until a prompt succeeds, so FileNames can only
		/// be enumerated after that.
		/// </summary>
		List<string> fileNames;
		string fileName;
		string directory;
		string title;
		string defaultExtension;
		bool multiSelect;
		public Window Owner;

		public FileDialog()
		{
		}

		/// <summary>
		/// Title and filter go into parallel lists at the same index, and getfilter relies on that
		/// pairing.
		/// </summary>
		public void AddFileType(string title, string filter)
		{
			titles.Add(title);
			fileTypes.Add(filter);
		}

		public string[] LoadFileTypes
		{
			set
			{
				// The array alternates title, filter, so an odd count would leave a title without
				// a filter. Pairs are appended to any types already added.
				if (value.Length % 2 != 0) {
					throw new InvalidOperationException(ResourceStrings.kz(65668177));
				}
				for (int i = 0; i < value.Length; i += 2) {
					AddFileType(value[i], value[i + 1]);
				}
			}
		}

		public IEnumerable<string> FileNames
		{
			get
			{
				// Combines lazily, so the paths reflect directory and fileNames as they are at
				// enumeration time.
				foreach (var file in fileNames) {
					yield return Path.Combine(directory, file);
				}
			}
		}

		// Return the name of the single file selected.
		// Undefined value if multiple files were selected or if the dialog
		// has not yet been displayed to the user.
		// (See FileNames for the selected file name(s))
		public string FileName
		{
			get => fileName;
			set => fileName = value;
		}

		// Returns the 'directory' portion of the file selection. Useful even when multiple
		// files were selected
		// (See FileNames for the selected file name(s))
		public string Directory
		{
			get => directory;
			set => directory = value;
		}

		public string Title
		{
			get => title;
			set => title = value;
		}

		public string DefaultExtension
		{
			get => defaultExtension;
			set => defaultExtension = value;
		}

		public bool MultiSelect
		{
			get => multiSelect;
			set => multiSelect = value;
		}

		public bool Prompt(bool save)
		{
			if (Owner is null) {
				Owner = Window.Active;
			}
			// The modal scope is disposed even if the native call throws.
			using (Window.EnterModal(Owner)) {
				return impl_Prompt(save);
			}
		}

		public bool PromptOpen()
		{
			return Prompt(false);
		}

		public bool PromptSave()
		{
			return Prompt(true);
		}

		string getfilter()
		{
			var filterString = new StringBuilder();
			for (int i = 0; i < titles.Count; i++) {
				// The filter text is passed twice to the format, once for each slot that uses it.
				filterString.Append(String.Format(ResourceStrings.kz(65668335), titles[i], fileTypes[i], fileTypes[i]));
			}
			filterString.Append(ResourceStrings.kz(65668340));
			// Marshalling adds one null terminator, and this explicit '\0' adds a second, which is
			// how the common dialog finds the end of the filter list.
			filterString.Append('\0');
			return filterString.ToString();
		}

		List<string> titles = new List<string>();
		List<string> fileTypes = new List<string>();

		bool impl_Prompt(bool save)
		{
			using (DpiContext.EnterMode(DpiMode.Window)) {
				var lpOFN = new OpenFileNameStruct();
				// Buffer size in characters: 512 for one file, 262144 for a multi-select open,
				// where the dialog writes a directory followed by many names.
				int length = 512;
				if (multiSelect && !save)
					length = 262144;
				// Putting fileName first preselects it in the dialog; the zeros after it give the
				// dialog room to write its answer.
				var buffer = fileName + new string('\0', length);
				lpOFN.StructSize = Marshal.SizeOf(typeof(OpenFileNameStruct));
				lpOFN.FilterSpec = getfilter();
				// The BSTR is an unmanaged copy that the dialog writes into; it is freed on every
				// return path below.
				lpOFN.FileBuffer = Marshal.StringToBSTR(buffer);
				lpOFN.FileBufferLength = buffer.Length;
				lpOFN.FileTitleBuffer = IntPtr.Zero;
				lpOFN.FileTitleLength = 0;
				lpOFN.InitialDirectory = directory;
				lpOFN.DialogTitle = title;
				lpOFN.DefaultExtension2 = defaultExtension;
				lpOFN.OwnerWindow = Win32.GetActiveWindow();
				if (lpOFN.DefaultExtension2 == null && fileTypes.Count > 0 && fileTypes[0].StartsWith(ResourceStrings.kz(65668313))) {
					// With no extension set, one is taken from the first filter after dropping its
					// first two characters.
					lpOFN.DefaultExtension2 = fileTypes[0].Substring(2);
				}
				if (save == false) {
					lpOFN.OptionFlags = 0x00080000 /* OFN_EXPLORER */ | 0x00001000 /* OFN_FILEMUSTEXIST */ | 0x00000800 /* OFN_PATHMUSTEXIST */ | 0x00000004 /* OFN_HIDEREADONLY */;
					if (multiSelect) {
						lpOFN.OptionFlags = lpOFN.OptionFlags | 0x00000200u /* OFN_ALLOWMULTISELECT */;
					}
					// A false return covers both cancelling and errors; nothing stored is changed
					// in that case.
					if (!GetOpenFileName(ref lpOFN)) {
						Marshal.FreeBSTR(lpOFN.FileBuffer);
						return false;
					}
				}
				else {
					lpOFN.OptionFlags = 0x00080000 /* OFN_EXPLORER */ | 0x00000800 /* OFN_PATHMUSTEXIST */ | 0x00000004 /* OFN_HIDEREADONLY */ | 0x00000002 /* OFN_OVERWRITEPROMPT */;
					if (!GetSaveFileName(ref lpOFN)) {
						Marshal.FreeBSTR(lpOFN.FileBuffer);
						return false;
					}
				}


				fileNames = EnumerateZeroTerminatedStrings(lpOFN.FileBuffer).ToList();
				Marshal.FreeBSTR(lpOFN.FileBuffer);
				// A multi-selection of several files comes back as directory followed by names; a
				// single selection, even in multi-select mode, comes back as one full path,
				// handled by the else branch.
				if (fileNames.Count > 1 && multiSelect) {
					directory = fileNames[0];
					fileNames.RemoveAt(0);
				}
				else {
					fileName = fileNames[0];
					directory = Path.GetDirectoryName(fileName);
					fileNames[0] = Path.GetFileName(fileName);
				}
				return true;
			}
		}


		IEnumerable<string> EnumerateZeroTerminatedStrings(IntPtr ptr)
		{
			while (true) {
				// Reads up to the next null; an empty string marks the double null that ends the
				// list.
				var file = Marshal.PtrToStringAuto(ptr);
				if (file.Length == 0)
					break;
				// Moves past the string and its terminator at two bytes per character, e.g. a
				// 10-character name advances 22 bytes.
				ptr += (file.Length * 2) + 2;
				yield return file;
			}
		}
		// ---- Native structs ------------------------------

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		struct OpenFileNameStruct
		{
			/// <summary>
			/// Field order and types mirror the native OPENFILENAME layout and must not be
			/// reordered.
			/// </summary>
			public int StructSize;
			public IntPtr OwnerWindow;
			public IntPtr Instance;
			public string FilterSpec;
			public string CustomFilter;
			public int CustomFilterLength;
			public int FilterIndex;
			public IntPtr FileBuffer;
			public int FileBufferLength;
			public IntPtr FileTitleBuffer;
			public int FileTitleLength;
			public string InitialDirectory;
			public string DialogTitle;
			public uint OptionFlags;
			public short FileNameOffset;
			public short FileExtensionOffset;
			public string DefaultExtension2;
			public IntPtr CustomData;
			public IntPtr HookProcedure;
			public string TemplateName;
			public IntPtr ReservedPointer;
			public int ReservedValue;
			public int ExtendedFlags;
		};

		[DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern bool GetOpenFileName([In, Out] ref OpenFileNameStruct p);

		[DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern bool GetSaveFileName([In, Out] ref OpenFileNameStruct p);

	}
}
