/*
 * Sends HTTP requests on a background task and hands the outcome to a callback on the caller's
 * synchronization context. GetText, PostForm and GetAlternate resolve a path against
 * Knowledge.UpdateUrl, ask for JSON and pass the request to SendAsync. SendAsync encodes any body,
 * reads the whole response with ReadAllBytes and packs status, bytes and error into an HttpResult.
 * The callbacks of those three methods get the body as a UTF-8 string, or null when no body was
 * read.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;

static class HttpHelper
{
    /// <summary>
    /// Reads a stream to its end into an exactly sized array, doubling a working buffer as needed.
    /// For seekable streams it reads from position 0 and restores the caller's position afterwards,
    /// even if reading throws.
    /// </summary>
    public static byte[] ReadAllBytes(this Stream from)
    {
        long originalPosition = 0;
        if (from.CanSeek)
        {
            originalPosition = from.Position;
            from.Position = 0;
        }

        try
        {
            byte[] readBuffer = new byte[4096];

            int totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = from.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
            {
                totalBytesRead += bytesRead;

                // A full buffer is probed with one extra byte to tell end of stream from more
                // data. Example: for 5000 bytes, the first 4096 fill the buffer and the probe
                // returns byte 4097. The buffer grows to 8192 with 4097 counted, and reading
                // resumes. With exactly 4096 bytes the probe gives -1, so the next Read asks for
                // zero bytes, returns 0 and ends the loop.
                if (totalBytesRead == readBuffer.Length)
                {
                    int nextByte = from.ReadByte();
                    if (nextByte != -1)
                    {
                        var temp = new byte[readBuffer.Length * 2];
                        Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                        Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                        readBuffer = temp;
                        totalBytesRead++;
                    }
                }
            }

            byte[] buffer = readBuffer;
            // Trims to the bytes actually read: an empty stream yields a zero-length array, and a
            // buffer filled exactly is returned without copying.
            if (readBuffer.Length != totalBytesRead)
            {
                buffer = new byte[totalBytesRead];
                Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
            }

            return buffer;
        }
        finally
        {
            if (from.CanSeek)
            {
                from.Position = originalPosition;
            }
        }
    }

    /// <summary>
    /// On an HTTP error response, Response, StatusCode and Body are filled and Error stays null. On
    /// a failure with no response, StatusCode is 0, Body is null and Error holds the exception.
    /// </summary>
    public sealed class HttpResult
    {
        public HttpWebResponse Response;
        public int StatusCode;
        public byte[] Body;
        public Exception Error;
    }

    /// <summary>
    /// Must be called on a thread with a current synchronization context, because
    /// TaskScheduler.FromCurrentSynchronizationContext throws otherwise; the callback is run on
    /// that context. Exceptions from the request are caught into the result rather than thrown.
    /// </summary>
    public static void SendAsync(HttpWebRequest req, object body, Action<HttpResult> callback)
    {
        var t = System.Threading.Tasks.Task.Factory.StartNew<HttpResult>(delegate ()
        {
            var resp = new HttpResult();

            try
            {
                if (body != null)
                {
                    // Dictionary bodies become form-encoded text joined in enumeration order; {a:
                    // "1 2", b: "x"} gives a=1%202&b=x. That string then falls through to the
                    // UTF-8 step below.
                    if (body is Dictionary<string, string>)
                    {
                        var dict = body as Dictionary<string, string>;
                        var sb = new StringBuilder();
                        foreach (var kv in dict)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append('&');
                            }
                            sb.Append(Uri.EscapeDataString(kv.Key));
                            sb.Append('=');
                            sb.Append(Uri.EscapeDataString(kv.Value));
                        }
                        body = sb.ToString();
                        req.ContentType = "application/x-www-form-urlencoded";
                    }

                    if (body is string)
                    {
                        body = Encoding.UTF8.GetBytes((string)body);
                    }

                    // ContentLength is set before the request stream is opened. A body that is not
                    // a dictionary, string or byte array is never written.
                    if (body is byte[])
                    {
                        var bytes = body as byte[];
                        req.ContentLength = bytes.Length;
                        using (var reqStream = req.GetRequestStream())
                        {
                            reqStream.Write(bytes, 0, bytes.Length);
                            reqStream.Close();
                        }
                    }
                }

                resp.Response = (HttpWebResponse)req.GetResponse();
                resp.Body = resp.Response.GetResponseStream().ReadAllBytes();
                resp.StatusCode = (int)resp.Response.StatusCode;
                return resp;
            }
            catch (WebException x)
            {
                // Non-success status codes arrive as WebException; when the server still answered,
                // its body and status are reported like a normal response.
                resp.Response = (HttpWebResponse)x.Response;
                if (resp.Response != null)
                {
                    resp.Body = resp.Response.GetResponseStream().ReadAllBytes();
                    resp.StatusCode = (int)resp.Response.StatusCode;
                    return resp;
                }
                else
                {
                    resp.StatusCode = 0;
                    resp.Body = null;
                    resp.Error = x;
                    return resp;
                }
            }
            catch (Exception x)
            {
                resp.StatusCode = 0;
                resp.Body = null;
                resp.Error = x;
                return resp;
            }
        });

        t.ContinueWith(delegate(System.Threading.Tasks.Task<HttpResult> prev)
        {
            callback(prev.Result);
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    public static void GetText(string URL, Action<int, string, Exception> callback)
    {
        // The path is resolved against Knowledge.UpdateUrl, and under Uri rules an absolute URL
        // replaces the base.
        var req = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Knowledge.UpdateUrl), URL));
        req.Method = "GET";
        req.Accept = "application/json";

        SendAsync(req, null, (response) =>
        {
            callback(response.StatusCode, response.Body == null ? null : Encoding.UTF8.GetString(response.Body), response.Error); 
        });
    }

    public static void PostForm(string URL, Dictionary<string, string> postData, Action<int, string, Exception> callback)
    {
        var req = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Knowledge.UpdateUrl), URL));
        req.Method = "POST";
        req.Accept = "application/json";

        SendAsync(req, postData, (response) =>
        {
            callback(response.StatusCode, response.Body == null ? null : Encoding.UTF8.GetString(response.Body), response.Error);
        });
    }

    public static void GetAlternate(string URL, Action<int, string, Exception> callback)
    {
        var req = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Knowledge.UpdateUrl), URL));
        req.Method = "GET";
        req.Accept = "application/json";

        SendAsync(req, null, (response) =>
        {
            callback(response.StatusCode, response.Body == null ? null : Encoding.UTF8.GetString(response.Body), response.Error);
        });
    }
}
