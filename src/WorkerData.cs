/*
 * Plain data classes with public fields that hold the mod's saved state: a world's job list with
 * its schema number, the offer book, a character's pending payment and its receipt book. Only
 * OfferBook has logic: it builds the default offers by parsing the plugin's pipe-separated offer
 * lines.
 */
using System;
using System.Collections.Generic;

namespace Telnorex.ResourceWorkers
{
    // The mod's saved data: jobs-<world>.json (DataContractJsonSerializer), offers-<world>.json,
    // payment-<char>.json and receipts-<char>.json (JsonUtility). Public fields only.

    [Serializable]
    public sealed class WorkerSave
    {
        /// <summary>
        /// Starts at 1 on every new save; the value is written out with the jobs.
        /// </summary>
        public int Schema = 1;
        public List<JobRecord> Jobs = new List<JobRecord>();
    }

    [Serializable]
    public sealed class JobRecord
    {
        public string Owner;
        public string RequestId;
        public string RewardPrefab;
        public string RewardName;
        public int RewardCount;
        public long FinishAtUtc;
        public bool Issued;
        public string ReceiptId;
        public bool Claimed;
    }

    [Serializable]
    public sealed class OreOffer
    {
        public string Id;
        public string Name;
        public string Prefab;
        public string PaymentPrefab;
        public int WoodCost;
        public int RewardAmount;
        public int Seconds;
    }

    [Serializable]
    public sealed class OfferBook
    {
        public List<OreOffer> Offers = new List<OreOffer>();

        public static OfferBook CreateDefaults()
        {
            var book = new OfferBook();
            // Each line is split on '|' into seven fields in this order: id, name, prefab, payment
            // prefab, wood cost, reward amount and seconds. For example, a line ending in
            // "|10|5|60" gives WoodCost 10, RewardAmount 5 and Seconds 60. A field that is not an
            // integer, or a line with fewer than seven fields, throws here.
            foreach (var line in ResourceWorkersPlugin.DefaultOfferLines)
            {
                string[] p = line.Split('|');
                book.Offers.Add(new OreOffer { Id = p[0], Name = p[1], Prefab = p[2], PaymentPrefab = p[3], WoodCost = int.Parse(p[4]), RewardAmount = int.Parse(p[5]), Seconds = int.Parse(p[6]) });
            }
            return book;
        }
    }

    [Serializable]
    public sealed class PendingPayment
    {
        public string RequestId;
        public string OfferId;
        public string RewardPrefab;
        public string PaymentPrefab;
        public int PaymentAmount;
        public int WoodCost;
    }

    [Serializable]
    public sealed class ReceiptBook
    {
        public List<string> Ids = new List<string>();
        public List<string> NotifiedJobs = new List<string>();
    }
}
