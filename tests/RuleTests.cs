/*
 * Ten offers are loaded, and files are written straight into the data folders to reach server
 * checks that normal play rarely triggers. These include pending payments replayed when a client
 * joins, a jobs file that cannot be read or has changed on disk, and receipts marking a job as
 * already paid. Each test then reads the server log, the client inventory and what is left on
 * disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The rules that the jobs rest on: the server's checks, the jobs file, payouts and paging.</summary>
public class RuleTests
{
    /// <summary>
    /// The first slot is copper with a last field of 4. Range(2, 8) adds offers "Erz 2" to "Erz 9",
    /// all paid in Wood, filling all ten slots. An optional jobs file goes into the data folder
    /// that Host.Server created.
    /// </summary>
    private static Host Server(string jobsFile = null)
    {
        var server = Host.Server(new[] { "copper|Kupfererz|CopperOre|Coins|50|20|4" }.Concat(Enumerable.Range(2, 8).Select(i => "o" + i + "|Erz " + i + "|TinOre|Wood|5|5|60")).ToArray());
        if (jobsFile != null) File.WriteAllText(server.Data("jobs-Midgard.json"), jobsFile);
        return server;
    }

    /// <summary>
    /// The job is unclaimed and not issued, belongs to another owner, and uses its id as both
    /// ReceiptId and RequestId.
    /// </summary>
    private static string Job(string id) => "{\"Claimed\":false,\"FinishAtUtc\":0,\"Issued\":false,\"Owner\":\"platform:other\",\"ReceiptId\":\"" + id + "\",\"RequestId\":\"" + id + "\",\"RewardCount\":1,\"RewardName\":\"Erz\",\"RewardPrefab\":\"TinOre\"}";

    /// <summary>
    /// This leaves a pending 50-coin payment in the client's data folder before the client starts,
    /// so the client replays it on joining. Data("x") is used only for the folder path.
    /// </summary>
    private static void Payment(Host server, string requestId)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(server.Data("x", "client-steam_1")));
        File.WriteAllText(server.Data("payment-Ragnar.json", "client-steam_1"),
            "{\"RequestId\":\"" + requestId + "\",\"OfferId\":\"copper\",\"RewardPrefab\":\"CopperOre\",\"PaymentPrefab\":\"Coins\",\"PaymentAmount\":50,\"WoodCost\":50}");
    }

    [Fact]
    public void WindowPagesSevenOffersAtATime()
    {
        using var server = Server();
        using var client = server.Client().AtOpenStand();
        string screen = client.Block("screen");
        // Seven offers per page: Kupfererz and Erz 2 to 7. Page 2 holds Erz 8 and 9.
        Assert.Contains("button \"[X] Erz 7\"", screen);
        Assert.DoesNotContain("Erz 8", screen);
        Assert.Contains("button \"Zurueck\" [600, 637, 76, 25] disabled", screen);
        screen = client.Send("click Weiter", "wait 0.2").Block("screen");
        Assert.Contains("Seite 2", screen);
        Assert.Contains("button \"[X] Erz 9\"", screen);
        Assert.DoesNotContain("button \"Kupfererz\"", screen);
        Assert.Contains("button \"Weiter\" [825, 637, 110, 25] disabled", screen);
    }

    [Fact]
    public void PendingPaymentIsRetriedAfterRestartAndRefundedWhenRejected()
    {
        using var server = Server();
        // A 32-character request id passes the id check. The server then finds no worker near the
        // player, rejects the payment and refunds it.
        Payment(server, new string('a', 32));
        using var client = server.Client();
        server.Wait("NPC-Naehe: Worker-ZDO nicht auf Server gefunden");
        client.Send("wait 0.5");
        Assert.Contains("inv $item_coins x50", client.Block("inv"));
        Assert.False(File.Exists(server.Data("payment-Ragnar.json", "client-steam_1")));
    }

    [Fact]
    public void BadRequestIdIsRejectedBeforeAnyOtherCheck()
    {
        using var server = Server();
        Payment(server, "short");
        using var client = server.Client();
        server.Wait("StartRequest: Peer=");
        client.Send("wait 0.5");
        Assert.Contains("inv $item_coins x50", client.Block("inv"));
        // The short id is rejected before the proximity check, so no proximity log line is printed
        // at all.
        Assert.DoesNotContain("NPC-Naehe", server.Output);
    }

    [Fact]
    public void RefundIntoAFullInventoryKeepsThePayment()
    {
        using var server = Server();
        Payment(server, new string('b', 32));
        using var client = server.Client();
        // 1600 wood fills the inventory, so the refunded coins cannot fit and the payment file
        // stays for a later retry.
        client.Send("spawn Wood 1600");
        server.Wait("NPC-Naehe");
        client.Send("wait 1");
        Assert.DoesNotContain("coins", client.Block("inv"));
        Assert.True(File.Exists(server.Data("payment-Ragnar.json", "client-steam_1")));
    }

    [Fact]
    public void UnreadableJobsFileIsLeftUntouched()
    {
        using var server = Server("{not json");
        // AtOpenStand is not used here, because the screen never shows "Kosten:" and it would poll
        // for the full 100 rounds.
        using var client = server.Client().Send("spawn Coins 500", "build", "interact");
        server.Wait("Auftragsdatei nicht lesbar; Datei bleibt unveraendert");
        Assert.Equal("{not json", File.ReadAllText(server.Data("jobs-Midgard.json")));
        Assert.DoesNotContain("Kosten:", client.Block("screen"));
    }

    [Fact]
    public void JobsFileNeverShrinks()
    {
        using var server = Server("{\"Jobs\":[" + Job("j1") + "],\"Schema\":1}");
        using var client = server.Client().AtOpenStand();
        // The server logs a count of one job after loading the file. The file is then replaced
        // behind its back with three jobs.
        server.Wait("Auftraege=1");
        string grown = "{\"Jobs\":[" + Job("j1") + "," + Job("j2") + "," + Job("j3") + "],\"Schema\":1}";
        File.WriteAllText(server.Data("jobs-Midgard.json"), grown);
        client.Send("click AUFTRAG STARTEN");
        // Saving the server's one-job list would drop two jobs, so the write is refused and the
        // file stays byte for byte the same.
        server.Wait("Auftragsverlust verhindert");
        Assert.Equal(grown, File.ReadAllText(server.Data("jobs-Midgard.json")));
    }

    [Fact]
    public void AwardIntoAFullInventoryIsNotClaimed()
    {
        using var server = Server();
        using var client = server.Client().AtOpenStand();
        // The job lasts 4 per the slot value. More ore and 1500 wood fill the inventory before the
        // award.
        client.Send("click AUFTRAG STARTEN", "spawn CopperOre 49", "spawn Wood 1500").Wait("Er macht sich auf den Weg!");
        client.Send("interact");
        client.ScreenWith("ERZ ABHOLEN");
        Assert.Contains("Nicht genug Inventarplatz!", client.Send("click ERZ ABHOLEN", "wait 1").Block("screen"));
        string jobs = File.ReadAllText(server.Data("jobs-Midgard.json"));
        // The job counts as issued but stays unclaimed, so the ore can still be collected later.
        Assert.Contains("\"Issued\":true", jobs);
        Assert.Contains("\"Claimed\":false", jobs);
    }

    [Fact]
    public void RepeatedAwardIsNotPaidTwice()
    {
        using var server = Server();
        // This client is disposed in the middle of the test, which kills its process after the
        // order starts. That is why it has no using.
        var first = server.Client().AtOpenStand();
        first.Send("click AUFTRAG STARTEN").Wait("Er macht sich auf den Weg!");
        first.Dispose();
        string receipt = Regex.Match(File.ReadAllText(server.Data("jobs-Midgard.json")), "\"ReceiptId\":\"(\\w+)\"").Groups[1].Value;
        // The job's ReceiptId is marked as already paid in the receipts file. The next client
        // reuses the same name and id, so it reads this file.
        File.WriteAllText(server.Data("receipts-Ragnar.json", "client-steam_1"), "{\"Ids\":[\"" + receipt + "\"],\"NotifiedJobs\":[]}");
        using var client = server.Client().AtOpenStand();
        client.ScreenWith("ERZ ABHOLEN");
        client.Send("click ERZ ABHOLEN");
        server.Wait("Erzauftrag abgeholt");
        // Only the 1 ore that AtOpenStand spawned is present, not 21, so the claim paid nothing
        // again.
        Assert.Contains("inv $item_copperore x1", client.Block("inv"));
    }
}
