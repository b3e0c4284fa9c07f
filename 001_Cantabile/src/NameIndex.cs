/*
 * Exposes one shared, mutable name-to-id dictionary as a static field.
 */
using System.Collections.Generic;

internal class NameIndex
{
    public static Dictionary<string, int> NameToIdMap = new Dictionary<string, int>();
}
