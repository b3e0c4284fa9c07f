/*
 * Writes a file or stream as an HTTP response, optionally with ETag-based caching. SendFileAsync
 * opens the file and hands it to WriteStreamAsync. That method hashes the content into an ETag,
 * answers 304 Not Modified when the client's If-None-Match matches, and otherwise sends the
 * headers and the whole body before finishing the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Security.Cryptography;

internal static class FileResponseExtensions
{
    public static Task SendFileAsync(this WebRequestContext context, string filepath, bool enablecaching)
    {
        // WriteStreamAsync contains no await, so it does all its work before returning, and the
        // file is still open while it is read.
        using (FileStream fs = File.OpenRead(filepath))
        {
            return WriteStreamAsync(context, fs, File.GetLastWriteTime(filepath), MimeResolver.GetMimeType(filepath), enablecaching);
        }
    }

    public static async Task WriteStreamAsync(this WebRequestContext context, Stream stream, DateTime lastWriteTime, string mimeType, bool enablecaching)
    {
        // Caching.
        if (enablecaching)
        {
            string eTagVal = string.Format("\"{0}\"", GetStreamHash(stream));
            context.Response().Headers["ETag"] = eTagVal;
            context.Response().Headers["Cache-Control"] = "private, max-age=0";
            context.Response().Headers["Last-Modified"] = lastWriteTime.ToUniversalTime().ToString("R");

            // Return the cached data for the etag
            string etagFromClient = context.Request().Headers.Get("If-None-Match");
            // This is an exact string match, quotes included, so an If-None-Match header that
            // lists several tags is not matched.
            if (etagFromClient == eTagVal)
            {
                context.Response().StatusCode = (int)HttpStatusCode.NotModified;
                context.Response().StatusDescription = "Not Modified";
                context.FinishResponse();
                return;
            }
        }

        context.Response().ContentType = mimeType;
        context.Response().ContentLength64 = stream.Length;
        context.Response().StatusCode = (int)HttpStatusCode.OK;
        context.Response().StatusDescription = "OK";
        stream.CopyTo(context.Response().OutputStream);
        context.Response().OutputStream.Flush();

        context.FinishResponse();
    }

    static string GetStreamHash(Stream stream)
    {
        // Given the stream, returns the hashed encoded result
        // to be returned as an ETag
        stream.Position = 0;
        using (var md5 = MD5.Create())
        {
            var hash = md5.ComputeHash(stream);
            stream.Position = 0;
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("X2"));
            return sb.ToString();
        }
    }
}
