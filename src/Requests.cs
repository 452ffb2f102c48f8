/*
 * Posts an XML document to a URL and hands the parsed XML reply to a callback. Request serializes
 * the payload as indented UTF-8 and writes it synchronously, then waits for the response
 * asynchronously. RequestAsyncResult gets the request and callback back through RequestState, then
 * reads and parses the body with DTDs prohibited. An exception in either stage becomes a result
 * element with status -1 and the exception message, the same shape BaseResponse reads. The
 * callback may run on a background thread, or synchronously inside Request when an early step
 * fails.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using System.IO;


namespace DalriVex.Center.Client
{
  internal class Requests
  {
    public delegate void DResponseCallback(XDocument payload);


    /// <summary>
    /// Carries the request and the caller's callback through BeginGetResponse's state object to the
    /// static completion handler.
    /// </summary>
    private struct RequestState
    {
      public HttpWebRequest request;
      public DResponseCallback callback;
    }


    public static void Request(
        string url,
        XDocument payload,
        DResponseCallback callback)
    {
      try
      {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        // In milliseconds; it bounds the blocking GetRequestStream call below.
        req.Timeout = 5000;
        req.Method = "POST";
        req.Headers.Add("Accept-Charset", "utf-8");

        byte[] body;
        MemoryStream stream = new MemoryStream();
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Encoding = Encoding.UTF8;
        settings.ConformanceLevel = ConformanceLevel.Document;
        settings.Indent = true;
        using (XmlWriter writer = XmlWriter.Create(stream, settings))
        {
          payload.Save(writer);
          writer.Flush();
          // The writer's output is buffered in memory; rewinding after Flush lets the reader start
          // at the first byte.
          stream.Seek(0, SeekOrigin.Begin);
          // Decoding through StreamReader drops the byte order mark that Encoding.UTF8 makes the
          // writer emit, so the posted bytes begin with the XML declaration.
          body = Encoding.UTF8.GetBytes(new StreamReader(stream).ReadToEnd());
        }

        using (Stream bodyStream = req.GetRequestStream())
        {
          bodyStream.Write(body, 0, body.Length);
          bodyStream.Close();
        }

        // Only the response wait is asynchronous; the state object lets the static handler reach
        // both the request and the callback.
        req.BeginGetResponse(
            RequestAsyncResult,
            new RequestState()
            {
              request = req,
              callback = callback
            });
      }
      catch (Exception e)
      {
        // Failures before the response stage, such as connection errors while writing the body,
        // are reported on the caller's thread in the same status -1 shape.
        if (callback != null)
        {
          XDocument resp = new XDocument(
              new XElement("result",
                  new XAttribute("status", -1),
                  new XAttribute("message", e.Message)));
          callback(resp);
        }
      }
    }


    /// <summary>
    ///   Обработка результата.
    /// </summary>
    /// <param name="ar">
    ///   Объект с данными о запросе.
    /// </param>
    private static void RequestAsyncResult(IAsyncResult ar)
    {
      RequestState state = (RequestState)ar.AsyncState;
      try
      {
        // EndGetResponse throws a WebException for HTTP error statuses, and the catch below turns
        // it into status -1.
        using (HttpWebResponse response = state.request.EndGetResponse(ar) as HttpWebResponse)
        {
          Stream stream = response.GetResponseStream();
          if (stream == null)
            throw new Exception("Exception while request. Stream is null");
          XmlReaderSettings readerSettings = new XmlReaderSettings();
          // DTDs are rejected and no resolver is set, so the reply cannot pull in external
          // entities.
          readerSettings.DtdProcessing = DtdProcessing.Prohibit;
          readerSettings.XmlResolver = null;
          readerSettings.IgnoreWhitespace = true;
          XDocument backPayload;
          using (XmlReader reader = XmlReader.Create(
              new StringReader(new StreamReader(stream).ReadToEnd()),
              readerSettings))
          {
            backPayload = XDocument.Load(reader);
          }
          stream.Dispose();

          // The callback runs inside the try, so an exception it throws is caught below and the
          // callback is called again with a status -1 document.
          if (state.callback != null)
            state.callback(backPayload);
        }
      }
      catch (Exception e)
      {
        if (state.callback != null)
        {
          XDocument resp = new XDocument(
              new XElement("result",
                  new XAttribute("status", -1),
                  new XAttribute("message", e.Message)));
          state.callback(resp);
        }
      }
    }
  }
}
