using System.IO;

internal static class StreamUtil
{
	/// <summary>
	/// Copies source to the end into destination through the given buffer.
	/// </summary>
	public static void Copy(Stream source, Stream destination, byte[] buffer)
	{
		int count;
		while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
			destination.Write(buffer, 0, count);
	}
}
