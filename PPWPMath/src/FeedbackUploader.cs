/*
 * Posts a dictionary of fields as a multipart/form-data request, using an asynchronous chain.
 * Submit opens the request stream, GetRequestStreamCallback writes every field and the closing
 * boundary, then GetResponseCallback ends the response. The request and the caller's error handler
 * travel together as async state. Url and Parameters must be set before Submit is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Threading;

public class FeedbackUploader
{
    public string Url { get; set; }
    public Dictionary<string, object> Parameters { get; set; }

    /// <summary>
    /// Each instance gets a boundary built from the clock ticks when it is created. Every part and
    /// the final delimiter use that same string.
    /// </summary>
    private string boundary = "----------" + DateTime.Now.Ticks.ToString();

    public FeedbackUploader()
    {
    }

    public void Submit(Action<Exception> exceptionHandler)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(Url));
        req.Method = "POST";
        req.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
        req.BeginGetRequestStream(GetRequestStreamCallback, new Tuple<HttpWebRequest, Action<Exception>>(req, exceptionHandler));
    }

    private void GetRequestStreamCallback(IAsyncResult asynchronousResult)
    {
        // This runs on a background thread. Errors are marshalled to the UI dispatcher, because
        // the handler may show UI.
        var tuple = (Tuple<HttpWebRequest, Action<Exception>>)asynchronousResult.AsyncState;
        HttpWebRequest req = tuple.Item1;
        Action<Exception> handler = tuple.Item2;
        try
        {
            using (Stream postStream = req.EndGetRequestStream(asynchronousResult))
            {
                WriteMultipartObject(postStream, this.Parameters);
            }
            req.BeginGetResponse(GetResponseCallback, new Tuple<HttpWebRequest, Action<Exception>>(req, tuple.Item2));
        }
        catch (Exception ex)
        {
            if (handler != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => handler(ex));
            }
        }
    }

    private void GetResponseCallback(IAsyncResult asynchronousResult)
    {
        var tuple = (Tuple<HttpWebRequest, Action<Exception>>)asynchronousResult.AsyncState;
        HttpWebRequest req = tuple.Item1;
        Action<Exception> handler = tuple.Item2;
        try
        {
            // Only success or failure matters here, and the body is not read. A failing HTTP
            // status surfaces from EndGetResponse as a WebException, which goes to the handler.
            using (HttpWebResponse resp = (HttpWebResponse)req.EndGetResponse(asynchronousResult))
            {
                using (Stream streamResponse = resp.GetResponseStream())
                {
                    using (StreamReader streamRead = new StreamReader(streamResponse))
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (handler != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => handler(ex));
            }
        }
    }

    public void WriteMultipartObject(Stream stream, object data)
    {
        // Multipart lines end in CRLF (the phone's line ending), whatever the platform's own is.
        StreamWriter writer = new StreamWriter(stream) { NewLine = "\r\n" };
        if (data != null)
        {
            foreach (var kvp in data as Dictionary<string, object>)
            {
                WriteEntry(writer, kvp.Key, kvp.Value);
            }            
        }
        // The closing delimiter is the boundary with "--" on both sides, and it ends the body.
        writer.Write("--");
        writer.Write(boundary);
        writer.WriteLine("--");
        writer.Flush();
    }

    private void WriteEntry(StreamWriter writer, string key, object value)
    {
        // Null values produce no part at all.
        if (value != null)
        {
            writer.Write("--");
            writer.WriteLine(boundary);
            if (value is byte[])
            {
                var byteData = value as byte[];
                // Every byte[] field is labelled with the same fixed file name and a generic
                // binary type. Here that field is the zip.
                writer.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", key, "sentPhoto.jpg");
                writer.WriteLine("Content-Type: application/octet-stream");
                writer.WriteLine("Content-Length: " + byteData.Length);
                writer.WriteLine();
                // The text headers are flushed first so they reach the stream before the raw
                // bytes. Writing the bytes to BaseStream directly would otherwise put them ahead
                // of the still-buffered headers.
                writer.Flush();
                Stream outputStream = writer.BaseStream;
                outputStream.Write(byteData, 0, byteData.Length);
                outputStream.Flush();

                writer.WriteLine();
            }
            else
            {
                // Other values become text parts. For example, "build" gives a Content-Disposition
                // line, a blank line, and then the value.
                writer.WriteLine("Content-Disposition: form-data; name=\"{0}\"", key);
                writer.WriteLine();
                writer.WriteLine(value.ToString());
            }
        }
    }
}
