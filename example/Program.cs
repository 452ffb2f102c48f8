/*
 * Runs a console walk-through of the client against its service: it builds a Client from up to
 * three command-line arguments, falling back to defaults, and calls Start, stopping unless the
 * code is zero. It then prints the start fields, offers and rewards, answers the first offer if
 * there is one, calls Check, and sends a payment. Call turns each callback-taking client method
 * into a blocking call that returns the callback's code.
 */
using System;
using System.Linq;
using System.Threading;
using DalriVex.Center.Client;
using DalriVex.Center.Client.Response;

namespace Example
{
  /// <summary>
  ///   Does a game's part: Start, answer an offer, Check, report a purchase.
  ///   Arguments: [application id [user id [test]]].
  /// </summary>
  public static class Program
  {
    public static void Main(string[] args)
    {
      string appId = args.Length > 0 ? args[0] : "demo-app";
      string userId = args.Length > 1 ? args[1] : "user-1";
      // bool.Parse accepts only "true" or "false", ignoring case, and throws FormatException on
      // any other third argument.
      bool test = args.Length > 2 && bool.Parse(args[2]);
      Client client = new Client(appId, userId, Platform.Android, test);

      if (Call("Start", client.Start) != 0)
        return;
      Console.WriteLine(string.Format(
          "StartSent={0} MyRewardUrl={1} MyRewardAmount={2}",
          client.StartSent, client.MyRewardUrl, client.MyRewardAmount));
      PrintOffers(client);
      foreach (Reward reward in client.Rewards)
        Console.WriteLine(string.Format(
            "  reward: campaign {0}, amount {1}", reward.campaignId, reward.rewardAmount));

      Offer first = client.Offers.FirstOrDefault();
      if (first != null)
      {
        // The code is ignored here, so a failed answer still goes on to Check.
        Call("Offer", callback => client.Offer(first.id, true, "webhook-1", callback));
        PrintOffers(client);
      }

      Call("Check", client.Check);
      PrintOffers(client);

      // Payment is given no callback to wait on, so the sleep leaves it a second before the
      // process ends.
      client.Payment("gems", "gems_100", 0.99f, "USD");
      Thread.Sleep(1000);
    }


    /// <summary>
    ///   Makes one call, waits for its callback and prints its code and message.
    /// </summary>
    private static int Call(string name, Action<Client.DRequestCompleted> call)
    {
      // Wait's result is ignored, so -1 is returned when no callback arrives within 10 seconds.
      int code = -1;
      ManualResetEventSlim done = new ManualResetEventSlim();
      call((error, message) =>
      {
        code = error;
        Console.WriteLine(string.Format("{0}: code {1}, message `{2}`", name, error, message));
        done.Set();
      });
      done.Wait(10000);
      return code;
    }


    private static void PrintOffers(Client client)
    {
      foreach (Offer offer in client.Offers)
        Console.WriteLine(string.Format(
            "  offer {0}: {1}, image {2}, rewarded {3}",
            offer.id, offer.applicationLink, offer.portraitImage, offer.rewarded));
    }
  }
}
