/*
 * Parses the server's XML replies. The root element's status attribute gives the error code, where
 * 0 is success, and its optional message attribute gives the text. CheckResponse adds offer and
 * reward lists read from the children of the first offer_list and reward_list elements.
 * StartResponse adds the reward image path and amount. Both leave their extra values at their
 * defaults when the status is not 0. Offer and Reward each build themselves from one list child,
 * reading values from descendant elements by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DalriVex.Center.Client.Response
{

  internal class BaseResponse
  {
    public int ErrorCode { get; private set; }

    public string Message { get; private set; }

    public bool IsSuccess { get { return ErrorCode == 0; } }

    public BaseResponse(XDocument doc)
    {
      // Takes the document's first node as the root; a missing or non-integer status attribute
      // makes this constructor throw.
      XElement root = doc.FirstNode as XElement;
      ErrorCode = int.Parse(root.Attribute("status").Value);
      if (root.Attribute("message") != null)
      {
        Message = root.Attribute("message").Value;
      }
    }


    public override string ToString()
    {
      return string.Format(
          "BaseResponse[Code={0}, Message=`{1}`]",
          ErrorCode,
          Message);
    }
  }


  internal class CheckResponse : BaseResponse
  {
    public IEnumerable<Offer> Offers { get; private set; }
    public IEnumerable<Reward> Rewards { get; private set; }

    public CheckResponse(XDocument doc) :
        base(doc)
    {
      // Empty defaults are set first, so a failed reply still exposes empty, non-null lists.
      Offers = new Offer[0];
      Rewards = new Reward[0];

      if (!IsSuccess)
        return;
      XElement root = doc.FirstNode as XElement;

      List<Offer> offers = new List<Offer>();
      List<Reward> rewards = new List<Reward>();

      // Разбор предложении.
      foreach (XElement offerElement in root.Descendants("offer_list").FirstOrDefault().Elements())
      {
        Offer offer = new Offer(offerElement);
        offers.Add(offer);
      }

      // Разбор наград.
      foreach (XElement rewardElement in
          root.Descendants("reward_list").FirstOrDefault().Elements())
      {
        Reward reward = new Reward(rewardElement);
        rewards.Add(reward);
      }

      Offers = offers;
      Rewards = rewards;
    }
  }

  /// <summary>
  ///   Offer.
  /// </summary>
  public class Offer
  {
    public string applicationLink;
    public bool rewarded;
    public string landscapeImage;
    public string portraitImage;
    public string landscapeCloseButtonCoords;
    public string portraitCloseButtonCoords;
    public string bgColor;
    public string rewardLabelColor;
    public long id;
    public bool test;


    /// <summary>
    /// Every element read below is required: a missing one makes FirstOrDefault return null, the
    /// Value read throws, and the whole reply fails to parse.
    /// </summary>
    public Offer(XElement e)
    {
      applicationLink =
          e.Descendants("app_link").FirstOrDefault().Value;
      bgColor =
          e.Descendants("bg_color").FirstOrDefault().Value;
      rewardLabelColor =
          e.Descendants("reward_label_color").FirstOrDefault().Value;
      // Flags are true only for the exact text "True"; "true" or "1" read as false.
      rewarded =
          e.Descendants("rewarded").FirstOrDefault().Value == "True";
      test =
          e.Descendants("test").FirstOrDefault().Value == "True";
      landscapeImage =
          Client.DOMAIN_URL +
          e.Descendants("l_img").FirstOrDefault().Value;
      portraitImage =
          Client.DOMAIN_URL +
          e.Descendants("p_img").FirstOrDefault().Value;
      landscapeCloseButtonCoords =
          e.Descendants("l_close").FirstOrDefault().Value;
      portraitCloseButtonCoords =
          e.Descendants("p_close").FirstOrDefault().Value;
      id =
          long.Parse(e.Descendants("offer_id").FirstOrDefault().Value);
    }
  }

  /// <summary>
  ///   Reward.
  /// </summary>
  public class Reward
  {
    public long campaignId;
    public int rewardAmount;


    /// <summary>
    /// Both cid and amount must be present and integer text, or parsing the reply throws.
    /// </summary>
    public Reward(XElement e)
    {
      campaignId =
          long.Parse(e.Descendants("cid").FirstOrDefault().Value);
      rewardAmount =
          int.Parse(e.Descendants("amount").FirstOrDefault().Value);
    }
  }

  /// <summary>
  /// CheckResponse parses the offer and reward lists first. This class then reads the image path
  /// and amount only on success; on failure MyRewardUrl stays null and MyRewardAmount stays 0.
  /// </summary>
  internal class StartResponse : CheckResponse
  {
    public string MyRewardUrl { get; private set; }
    public int MyRewardAmount { get; private set; }


    public StartResponse(XDocument doc) :
        base(doc)
    {
      if (!IsSuccess)
        return;

      XElement root = doc.FirstNode as XElement;
      MyRewardUrl = root.Descendants("cp_reward_image").FirstOrDefault().Value;
      MyRewardAmount = int.Parse(
          root.Descendants("cp_reward_amount").FirstOrDefault().Value);
    }
  }
}
