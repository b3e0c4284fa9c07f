/*
 * Looks up a binding point by name or by id. When the source also implements IPathResolver, that
 * resolver is consulted first.
 */
using Cantabile;
using Cantabile.Core;

internal static class ItemLookupExtensions {
	public static BindingPoint FindItemByName(this BindingSource source, bool isOutput, string name) {
		if (source is IPathResolver resolver) {
			// A name that resolves to a non-negative id is replaced by the resolver's path for
			// that id before the search below.
			int code = resolver.PathToId(isOutput, name);
			if (code >= 0) {
				name = resolver.IdToPath(isOutput, code);
			}
		}
		foreach (BindingPoint item in source.ListBindingPoints(!isOutput, isOutput)) {
			// Names are compared with ==, which is an ordinal, case-sensitive match. If nothing
			// matches, the result is BindingPoint.None.
			if (item.Name == name) {
				return item;
			}
		}
		return BindingPoint.None;
	}

	public static string GetNameByCode(this BindingSource source, bool isOutput, int code) {
		if (source is IPathResolver resolver) {
			string text = resolver.IdToPath(isOutput, code);
			if (text != null) {
				return text;
			}
		}
		foreach (BindingPoint item in source.ListBindingPoints(!isOutput, isOutput)) {
			if (item.Id == code) {
				return item.Name;
			}
		}
		// Returns null when neither the resolver nor the listed points know the id.
		return null;
	}
}
