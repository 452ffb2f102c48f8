// Stand-in for the offers service at offers-hub.example: a plain HttpListener that answers the
// client's calls from a data file, for the example and the tests. It is not that service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace OffersHub
{
  /// <summary>
  ///   Stand-in offers service on http://+:PORT/.
  /// </summary>
  public class OffersHubServer
  {
    private readonly HttpListener listener = new HttpListener();
    private readonly XElement data;
    private readonly HashSet<string> answered = new HashSet<string>();

    /// <summary>
    ///   The bodies of the payments received.
    /// </summary>
    public ConcurrentQueue<XElement> Payments { get; } = new ConcurrentQueue<XElement>();

    public OffersHubServer(int port, string dataFile = null)
    {
      data = XDocument.Load(
          dataFile ?? Path.Combine(AppContext.BaseDirectory, "offers.xml")).Root;
      listener.Prefixes.Add(string.Format("http://+:{0}/", port));
    }


    public void Start()
    {
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }


    public void Stop()
    {
      listener.Close();
    }


    private void Serve()
    {
      while (true)
      {
        HttpListenerContext context;
        try
        {
          context = listener.GetContext();
        }
        catch (Exception)
        {
          return;
        }
        using (HttpListenerResponse response = context.Response)
        {
          string body = new StreamReader(context.Request.InputStream).ReadToEnd();
          string path = context.Request.Url.AbsolutePath;
          XElement request = XDocument.Parse(body).Root;
          Console.WriteLine(string.Format(
              "{0} {1}", path, request.ToString(SaveOptions.DisableFormatting)));
          XElement answer = Answer(path, request);
          if (answer == null)
          {
            response.StatusCode = 404;
            continue;
          }
          byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
          response.ContentType = "text/xml; charset=utf-8";
          response.ContentLength64 = bytes.Length;
          response.OutputStream.Write(bytes, 0, bytes.Length);
        }
      }
    }


    /// <summary>
    ///   The answer to one call, or null for an unknown path.
    /// </summary>
    private XElement Answer(string path, XElement request)
    {
      string uuid = (string) request.Element("uuid");
      string[] known = { "/api/start", "/api/check", "/api/offer", "/api/payment" };
      if (!known.Contains(path))
        return null;
      if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty((string) request.Element("application")))
        return new XElement("result",
            new XAttribute("status", 1),
            new XAttribute("message", "uuid and application are required"));

      switch (path)
      {
        case "/api/offer":
          answered.Add(string.Format("{0}/{1}", uuid, (string) request.Element("campaign")));
          return new XElement("result", new XAttribute("status", 0));
        case "/api/payment":
          Payments.Enqueue(request);
          return new XElement("result", new XAttribute("status", 0));
      }
      XElement result = new XElement(data);
      result.Descendants("offer")
          .Where(o => answered.Contains(string.Format("{0}/{1}", uuid, (string) o.Element("offer_id"))))
          .Remove();
      return result;
    }


    public static void Main(string[] args)
    {
      int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
      OffersHubServer server = new OffersHubServer(port, args.Length > 1 ? args[1] : null);
      server.Start();
      Console.WriteLine(string.Format("Stand-in offers service listening on port {0}", port));
      Thread.Sleep(Timeout.Infinite);
    }
  }
}
