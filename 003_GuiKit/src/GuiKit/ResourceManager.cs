using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GuiKit
{
	/// <summary>
	/// Finds resources (images and the like) by name. The application may replace the two hooks;
	/// by default they look in embedded resources and then in files beside the program.
	/// </summary>
	public static class ResourceManager
	{
		public static Func<Assembly, string, Stream> OpenResourceStream = OpenDefaultResourceStream;

		public static Func<Assembly, string, bool> DoesResourceExist = (assembly, name) =>
		{
			using (var s = OpenDefaultResourceStream(assembly, name))
				return s != null;
		};

		/// <summary>
		/// Opens an embedded resource of <paramref name="assembly"/> (or of any loaded assembly when
		/// null) whose name is, or ends with, the given name ('/' and '\' read as '.'), or else a
		/// file of that name relative to the program folder. Returns null when nothing is found.
		/// </summary>
		public static Stream OpenDefaultResourceStream(Assembly assembly, string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;

			// Strip a scheme such as "assets://" or "package://", or an "Assembly:" prefix.
			var bare = name;
			int scheme = bare.IndexOf("://", StringComparison.Ordinal);
			if (scheme >= 0)
				bare = bare.Substring(scheme + 3);
			else if (bare.IndexOf(':') > 1)
				bare = bare.Substring(bare.IndexOf(':') + 1);
			bare = bare.TrimStart('/', '\\');

			var dotted = bare.Replace('/', '.').Replace('\\', '.');
			var assemblies = assembly != null
				? new[] { assembly }
				: AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
			foreach (var asm in assemblies)
			{
				string[] names;
				try
				{
					names = asm.GetManifestResourceNames();
				}
				catch (NotSupportedException)
				{
					continue;
				}
				var match = names.FirstOrDefault(n => string.Equals(n, dotted, StringComparison.OrdinalIgnoreCase))
					?? names.FirstOrDefault(n => n.EndsWith("." + dotted, StringComparison.OrdinalIgnoreCase));
				if (match != null)
					return asm.GetManifestResourceStream(match);
			}

			foreach (var candidate in new[] { bare, name })
			{
				try
				{
					var path = Path.IsPathRooted(candidate) ? candidate : Path.Combine(AppContext.BaseDirectory, candidate);
					if (File.Exists(path))
						return File.OpenRead(path);
				}
				catch (ArgumentException)
				{
				}
			}
			return null;
		}
	}
}
