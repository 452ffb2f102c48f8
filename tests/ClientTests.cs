using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using DalriVex.Center.Client;
using DalriVex.Center.Client.Response;
using OffersHub;
using Xunit;

namespace Tests
{
  /// <summary>
  ///   The stand-in offers service, started once on a free port of its own.
  /// </summary>
  public sealed class HubFixture : IDisposable
  {
    public int Port { get; } = FreePort();
    public OffersHubServer Server { get; }

    public HubFixture()
    {
      Server = new OffersHubServer(Port);
      Server.Start();
    }


    /// <summary>
    /// Binding loopback port 0 lets the OS choose an unused port, which is read back from
    /// LocalEndpoint and released so the server can take it.
    /// </summary>
    public static int FreePort()
    {
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint) probe.LocalEndpoint).Port;
      probe.Stop();
      return port;
    }


    public void Dispose()
    {
      Server.Stop();
    }
  }


  /// <summary>
  ///   The client's jobs through its public calls. One class: the proxy is process-wide.
  /// </summary>
  public class ClientTests : IClassFixture<HubFixture>
  {
    private readonly HubFixture hub;

    public ClientTests(HubFixture hub)
    {
      this.hub = hub;
      // xUnit builds a new instance for every test, so this runs before each one and restores the
      // proxy after the unreachable-service test replaces it.
      WebRequest.DefaultWebProxy = new WebProxy(string.Format("http://127.0.0.1:{0}", hub.Port));
    }


    /// <summary>
    ///   Makes one call and waits for its callback: (code, message).
    /// </summary>
    private static Tuple<int, string> Call(Action<Client.DRequestCompleted> call)
    {
      Tuple<int, string> result = null;
      ManualResetEventSlim done = new ManualResetEventSlim();
      call((error, message) =>
      {
        result = Tuple.Create(error, message);
        done.Set();
      });
      // On timeout the assertion fails before the null result could be returned.
      Assert.True(done.Wait(10000), "the callback was not called");
      return result;
    }


    [Fact]
    public void StartFillsLiveOffersRewardsAndMyReward()
    {
      Client client = new Client("demo-app", "start-user", Platform.Android, false);
      Assert.Empty(client.Rewards);

      Assert.Equal(0, Call(client.Start).Item1);
      Assert.True(client.StartSent);
      // Image and reward URLs are expected back as full addresses beginning with
      // Client.DOMAIN_URL.
      Assert.Equal(Client.DOMAIN_URL + "/media/my_reward.png", client.MyRewardUrl);
      Assert.Equal(25, client.MyRewardAmount);
      Assert.Equal(new long[] { 101, 102 }, client.Offers.Select(o => o.id));
      Assert.Equal(Client.DOMAIN_URL + "/media/101_portrait.png", client.Offers.First().portraitImage);
      Assert.Equal(new[] { "101:50" }, client.Rewards.Select(r => r.campaignId + ":" + r.rewardAmount));
    }


    [Fact]
    public void CheckOnATestClientListsOnlyTheTestOffer()
    {
      Client client = new Client("demo-app", "check-user", Platform.iOs, true);

      Assert.Equal(0, Call(client.Check).Item1);
      Assert.Equal(new long[] { 900 }, client.Offers.Select(o => o.id));
      Assert.Single(client.Rewards);
    }


    [Fact]
    public void AnsweredOfferLeavesOffersAndTheNextCheck()
    {
      Client client = new Client("demo-app", "offer-user", Platform.Android, false);
      Call(client.Start);
      Assert.Equal(new long[] { 101, 102 }, client.Offers.Select(o => o.id));

      foreach (Offer offer in client.Offers)
        if (offer.id == 101)
          Assert.Equal(0, Call(callback => client.Offer(offer.id, false, callback)).Item1);
      Assert.Equal(new long[] { 102 }, client.Offers.Select(o => o.id));
      Assert.Equal(0, Call(client.Check).Item1);
      Assert.Equal(new long[] { 102 }, client.Offers.Select(o => o.id));
    }


    [Fact]
    public void PaymentReachesTheServiceWithAnInvariantPrice()
    {
      Client client = new Client("demo-app", "payment-user", Platform.Android, false);
      CultureInfo culture = CultureInfo.CurrentCulture;
      // German formatting writes 0.99 as "0,99", so the expected "0.99" shows the price is written
      // culture-independently. The finally block restores the culture for the other tests.
      CultureInfo.CurrentCulture = new CultureInfo("de-DE");
      try
      {
        client.Payment("gems", "gems_100", 0.99f, "USD");
      }
      finally
      {
        CultureInfo.CurrentCulture = culture;
      }

      XElement payment = null;
      // Payment reports nothing back, so the test polls the server's shared queue for up to 10
      // seconds for this user's body.
      Assert.True(SpinWait.SpinUntil(
          () => (payment = hub.Server.Payments.FirstOrDefault(
              p => (string) p.Element("uuid") == "payment-user")) != null,
          10000));
      // "default" is expected for zone although the call passes no zone.
      Assert.Equal(
          new[] { "gems", "gems_100", "0.99", "USD", "default" },
          new[] { "group", "product_id", "price", "currency_code", "zone" }
              .Select(name => (string) payment.Element(name)));
    }


    [Fact]
    public void UnreachableServiceGivesMinusOneAndNoStart()
    {
      // A port just released by FreePort has no listener, so the connection should fail. The
      // client should then report -1 with a non-empty message.
      WebRequest.DefaultWebProxy = new WebProxy(
          string.Format("http://127.0.0.1:{0}", HubFixture.FreePort()));
      Client client = new Client("demo-app", "lost-user", Platform.Android, false);

      Tuple<int, string> result = Call(client.Start);
      Assert.Equal(-1, result.Item1);
      Assert.False(string.IsNullOrEmpty(result.Item2));
      Assert.False(client.StartSent);
    }


    [Fact]
    public void ErrorStatusGivesItsCodeAndMessageAndNoOffers()
    {
      // An empty application makes the server answer status 1, which the client should pass on as
      // the code. The message attribute should become the message, and the client should add no
      // offers.
      Client client = new Client("", "empty-app-user", Platform.Android, false);

      Tuple<int, string> result = Call(client.Start);
      Assert.Equal(1, result.Item1);
      Assert.Equal("uuid and application are required", result.Item2);
      Assert.Empty(client.Offers);
      Assert.False(client.StartSent);
    }
  }
}
