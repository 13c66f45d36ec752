/*
 * While it is in scope, gives the calling thread version 6 of the Windows common controls, which a
 * WPF program does not load by itself and the task dialog needs: the constructor activates an
 * activation context made from a manifest that names them, and Dispose deactivates and releases
 * it. With enable false, or where the context cannot be made, it does nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VistaLib
{
	class EnableThemingInScope : IDisposable
	{
		private const string Manifest =
			"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
			"<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\"><dependency><dependentAssembly>" +
			"<assemblyIdentity type=\"win32\" name=\"Microsoft.Windows.Common-Controls\" version=\"6.0.0.0\"" +
			" processorArchitecture=\"*\" publicKeyToken=\"6595b64144ccf1df\" language=\"*\"/>" +
			"</dependentAssembly></dependency></assembly>";

		private static readonly IntPtr InvalidHandle = new IntPtr(-1);

		private IntPtr context = InvalidHandle;
		private IntPtr cookie;
		private bool active;

		public EnableThemingInScope(bool enable)
		{
			if (!enable || Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				return;
			}

			string manifestFile = null;
			try
			{
				manifestFile = Path.GetTempFileName();
				File.WriteAllText(manifestFile, Manifest);
				var actCtx = new ACTCTX();
				actCtx.cbSize = Marshal.SizeOf(typeof(ACTCTX));
				actCtx.lpSource = manifestFile;
				// The manifest is read here, so its file is not needed afterwards.
				context = CreateActCtx(ref actCtx);
				active = context != InvalidHandle && ActivateActCtx(context, out cookie);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			finally
			{
				if (manifestFile != null)
				{
					File.Delete(manifestFile);
				}
			}
		}

		public void Dispose()
		{
			if (active)
			{
				DeactivateActCtx(0, cookie);
				active = false;
			}
			if (context != InvalidHandle)
			{
				ReleaseActCtx(context);
				context = InvalidHandle;
			}
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ACTCTX
		{
			public int cbSize;
			public uint dwFlags;
			public string lpSource;
			public ushort wProcessorArchitecture;
			public ushort wLangId;
			public string lpAssemblyDirectory;
			public string lpResourceName;
			public string lpApplicationName;
			public IntPtr hModule;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateActCtxW")]
		private static extern IntPtr CreateActCtx(ref ACTCTX actctx);

		[DllImport("kernel32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

		[DllImport("kernel32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool DeactivateActCtx(int dwFlags, IntPtr ulCookie);

		[DllImport("kernel32.dll")]
		private static extern void ReleaseActCtx(IntPtr hActCtx);
	}
}
