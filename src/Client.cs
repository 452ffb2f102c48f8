/*
 * Wraps the offers server's XML API for one app, user and platform. Start, Check, Offer and
 * Payment each build a root element naming the user, app and platform, and post it through
 * Requests.Request to a path under DOMAIN_URL/api. Replies arrive later on a callback. There,
 * Start and Check replace the cached offer and reward lists with the server's lists, and Offer
 * removes the answered offer from the cache. Start also records the player's reward amount, reward
 * URL and StartSent. The caller's optional callback then gets the server status and message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalriVex.Center.Client.Response;

namespace DalriVex.Center.Client
{

  /// <summary>
  ///   Ad client.
  /// </summary>
  public class Client
  {
    /// <summary>
    /// Receives the status code (0 means success, -1 a failure reported by Requests) and the
    /// message, which is null when the reply has no message attribute.
    /// </summary>
    public delegate void DRequestCompleted(int error, string message);

    /// <summary>
    /// Base for the API URLs and for the relative image paths the server returns, which Offer and
    /// Start prefix with it.
    /// </summary>
    public const string DOMAIN_URL = "http://offers-hub.example";

    private readonly string appId;

    private readonly string userId;
    private readonly Platform platform;
    private DateTime lastCheck;

    private bool requestInProgress;
    /// <summary>
    /// Replaced with a new list on each update rather than edited in place, so a list already
    /// handed out through Offers does not change under the reader.
    /// </summary>
    private List<Offer> offers;
    private List<Reward> rewards;
    /// <summary>
    /// Taken only around the filter-and-replace step in Offer; Start and Check assign the lists
    /// without it.
    /// </summary>
    private readonly object offersLock = new object();

    public int CheckTimeout { get; set; }
    public string MyRewardUrl { get; private set; }
    public int MyRewardAmount { get; private set; }
    public bool StartSent { get; private set; }
    public bool Test { get; set; }

    /// <summary>
    /// Returns whichever list is current when read.
    /// </summary>
    public IEnumerable<Offer> Offers { get { return offers; } }
    public IEnumerable<Reward> Rewards { get { return rewards; } }


    /// <summary>
    ///   Инициализация центра.
    /// </summary>
    /// <param name="appId">
    ///   Идентификатор приложения.
    /// </param>
    /// <param name="userId">
    ///   Уникальный идентификатор пльзователя.
    /// </param>
    /// <param name="platform">
    ///   Устройсто.
    /// </param>
    public Client(
        string appId,
        string userId,
        Platform platform,
        bool test)
    {
      Test = test;
      offers = new List<Offer>();
      rewards = new List<Reward>();
      CheckTimeout = 20000;
      lastCheck = DateTime.Now;
      this.appId = appId;
      this.userId = userId;
      this.platform = platform;
    }


    private string BuildUrl(string url)
    {
      return DOMAIN_URL + "/api" + url;
    }


    /// <summary>
    ///   Start application.
    /// </summary>
    /// <param name="callback">
    ///   Метод обратного вывоза.
    /// </param>
    public void Start(DRequestCompleted callback = null)
    {
      // The platform is sent as its enum number, 0 for Android or 1 for iOs.
      XDocument payload = new XDocument(
          new XElement("root",
              new XElement("uuid", userId),
              new XElement("application", appId),
              new XElement("platform", (int) platform)));
      Requests.Request(
          BuildUrl("/start"),
          payload,
          backPayload =>
          {
            StartResponse resp = new StartResponse(backPayload);
            // Offers whose test flag differs from Test are dropped, so a test client sees only
            // test offers. On a failed reply the parsed lists are empty, so the cache is cleared
            // too.
            this.offers = new List<Offer>(
                resp.Offers.Where(o => o.test == Test));
            this.rewards = new List<Reward>(resp.Rewards);
            this.MyRewardAmount = resp.MyRewardAmount;
            // The server sends a relative path; a missing or empty one, as on failure, leaves the
            // previous MyRewardUrl in place.
            if (!string.IsNullOrEmpty(resp.MyRewardUrl))
              this.MyRewardUrl = DOMAIN_URL + resp.MyRewardUrl;
            // StartSent is only ever set here and never reset to false.
            if (resp.IsSuccess)
              this.StartSent = true;
            // Runs after the cache is updated, so the caller can read fresh Offers and Rewards
            // inside it.
            if (callback != null)
              callback(resp.ErrorCode, resp.Message);
          });
    }


    /// <summary>
    ///   Проверка предложений.
    /// </summary>
    /// <param name="callback"> Метод обратного вызова. </param>
    public void Check(DRequestCompleted callback = null)
    {
      XDocument payload = new XDocument(
          new XElement("root",
              new XElement("uuid", userId),
              new XElement("application", appId),
              new XElement("platform", (int) platform)));
      // Cleared in the reply callback, which Requests also calls with status -1 when the request
      // fails.
      requestInProgress = true;
      Requests.Request(
          BuildUrl("/check"),
          payload,
          backPayload =>
          {
            requestInProgress = false;
            CheckResponse resp = new CheckResponse(backPayload);
            offers = new List<Offer>(
                resp.Offers.Where(o => o.test == Test));
            rewards = new List<Reward>(resp.Rewards);
            if (callback != null)
              callback(resp.ErrorCode, resp.Message);
          });
    }


    /// <summary>
    ///   Send request for getting offer.
    /// </summary>
    /// <param name="id">
    ///   Offer id.
    /// </param>
    /// <param name="accepted">
    ///   If the user selected this offer.
    /// </param>
    public void Offer(long id, bool accepted, DRequestCompleted callback = null)
    {
      // Sends an empty webhook_id.
      Offer(id, accepted, "", callback);
    }


    /// <summary>
    ///   Send request for getting offer.
    /// </summary>
    /// <param name="id">
    ///   Offer Id.
    /// </param>
    /// <param name="webhookId">
    ///   Webhook Id.
    /// </param>
    /// <param name="accepted">
    ///   If the user selected this offer.
    /// </param>
    public void Offer(
        long id,
        bool accepted,
        string webhookId,
        DRequestCompleted callback = null)
    {
      XDocument payload = new XDocument(
          new XElement("root",
              new XElement("uuid", userId),
              new XElement("webhook_id", webhookId),
              new XElement("application", appId),
              new XElement("platform", (int) platform),
              new XElement("campaign", id),
              new XElement("result", accepted ? 1 : 0)));

      Requests.Request(
          BuildUrl("/offer"),
          payload,
          (backPayload) =>
          {
            // The offer leaves the cache whatever the server answers, so it is not listed again
            // even when reporting it failed.
            lock (offersLock)
              offers = new List<Offer>(offers.Where(o => o.id != id));
            // Only the status and message matter for this call, so the base parser is enough.
            var resp = new BaseResponse(backPayload);
            if (callback != null)
              callback(resp.ErrorCode, resp.Message);
          });
    }


    /// <summary>
    ///   Отправка информации о покупке.
    /// </summary>
    /// <param name="group">
    ///   Группа товара.
    /// </param>
    /// <param name="productId">
    ///   Идентификатор товара.
    /// </param>
    /// <param name="price">
    ///   Цена товара.
    /// </param>
    /// <param name="currencyCode">
    ///   Валюта.
    /// </param>
    /// <param name="zone">
    ///   Зона.
    /// </param>
    public void Payment(
        string group,
        string productId,
        float price,
        string currencyCode,
        string zone = "default")
    {
      XDocument payload = new XDocument(
          new XElement("root",
              new XElement("uuid", userId),
              new XElement("application", appId),
              new XElement("platform", (int) platform),
              new XElement("group", group),
              new XElement("product_id", productId),
              new XElement("price", price.ToString(System.Globalization.CultureInfo.InvariantCulture)),
              new XElement("currency_code", currencyCode),
              new XElement("zone", zone)
          ));

      // The reply is ignored, and no caller callback exists for payments.
      Requests.Request(
          BuildUrl("/payment"),
          payload,
          (backPayload) => { });
    }
  }
}
