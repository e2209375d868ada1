/*
 * Each test starts a server Host in its own temporary folder, usually joins a client through
 * server.Client(), and drives both through console commands the way a player or admin would.
 * Results are checked in three ways: console lines awaited with Wait or Expect, the screen, look
 * and inv blocks, and the JSON and cfg files under the run folder. Because Expect only searches
 * past the last matched line, the waits in a test must follow the order in which the lines are
 * printed. The using declarations kill the processes at the end of each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Each job of the mod, run through the example's server and client as a player would.</summary>
public class JobTests
{
    /// <summary>
    /// Swaps the value of one offer line in the server cfg and waits until the server confirms the
    /// reload. The slot number is formatted with two digits, so slot 2 matches "Auftrag 02 = ". The
    /// ".*" stops at the newline, so only that line changes.
    /// </summary>
    private static void SetSlot(Host server, int slot, string value)
    {
        File.WriteAllText(server.Cfg, Regex.Replace(File.ReadAllText(server.Cfg), "Auftrag " + slot.ToString("00") + " = .*", "Auftrag " + slot.ToString("00") + " = " + value));
        server.Send("reload").Wait("Config reloaded.");
    }

    /// <summary>
    /// This matches the default copper slot except for the last field, which is 6 instead of 600.
    /// The status test shows 600 as "Dauer: 00:10:00", so this is a six-second job that a test can
    /// wait out.
    /// </summary>
    private const string Quick = "copper|Kupfererz|CopperOre|Coins|50|20|6";

    /// <summary>
    /// Host.Server() without slots writes no cfg, so every key checked here must come from the
    /// server's own defaults.
    /// </summary>
    [Fact]
    public void LoadBindsConfigCreatesDataFolderAndPatches()
    {
        using var server = Host.Server();
        server.Wait("ist READY");
        string cfg = File.ReadAllText(server.Cfg);
        foreach (var key in new[] { "Fensterskalierung = 1", "Anzeigedauer Sekunden = 6", "Position X Prozent = 50", "Position Y Prozent = 50", "Skalierung = 1", "Vorschau anzeigen = false", "Auftrag 01 = copper|Kupfererz|CopperOre|Coins|50|20|600", "Auftrag 10 = " })
            Assert.Contains(key, cfg);
        Assert.True(Directory.Exists(Path.Combine(server.Dir, "run", "server", "config", "IxmeVik")));
        using var client = server.Client();
        // Spawning exactly 500 coins is enough to build. The hover text shows that the built stand
        // answers with its own prompt.
        client.Send("spawn Coins 500", "build", "hover").Wait("Hover: Telnorex Bergarbeiter [E] Auftraege anzeigen");
    }

    [Fact]
    public void StandIsRegisteredForCoinsAndRestyled()
    {
        using var server = Host.Server();
        using var client = server.Client();
        // 499 coins fail and one more succeeds, which puts the build price at exactly 500 coins.
        client.Send("spawn Coins 499", "build").Wait("Missing requirements: 500 Coins");
        client.Send("spawn Coins 1", "build").Wait("Built Telnorex Erzmarktstand");
        // The echoed command is stripped, and inventory lines begin with "inv ". So no item line
        // may remain, meaning the build used up all 500 coins.
        Assert.DoesNotContain("inv", client.Block("inv").Replace("> inv", ""));
        client.Send("wait 1");
        string look = client.Block("look");
        Assert.Contains("model (2.04, 0.00, 0.00) [SkinnedMeshRenderer shown", look);
        Assert.Contains("TelnorexPickaxeVisual (0.00, 0.00, 0.00) [MeshRenderer shown PickaxeIron_mat", look);
        Assert.Contains("OakPost (-1.52, 1.20, -0.79) [MeshRenderer shown wood_beam_26_mat RGBA(0.630, 0.380, 0.190, 1.000)]", look);
        Assert.Contains("CanopyFrontSlope (0.00, 2.72, -0.52) [MeshRenderer shown wood_roof_mat RGBA(1.000, 1.000, 1.000, 1.000)]", look);
        Assert.Contains("OreStone (-2.62, 0.16, -2.18) [MeshRenderer shown wood_beam_26_mat RGBA(0.780, 0.760, 0.720, 1.000)]", look);
        Assert.Contains("TelnorexVanillaDecoration_TreasureChestRight (0.82, 0.91, -0.86)", look);
        Assert.Contains("  Worn (0.00, 0.00, 0.00) inactive [MeshRenderer shown piece_chest_treasure_mat", look);
        Assert.Contains("[MeshRenderer shown Tankard_mat", look);
    }

    [Fact]
    public void HoverAndInteractOpenTheWindowWhileOtherTradersStayVanilla()
    {
        using var server = Host.Server();
        // AtOpenStand returns only after the screen shows "Kosten:", so the window and its offers
        // are already open here.
        using var client = server.Client().AtOpenStand();
        string screen = client.Block("screen");
        Assert.Contains("cursor visible, lock None, input blocked", screen);
        Assert.Contains("TELNOREX  -  ERZMARKTSTAND", screen);
        // Closing the window and walking to another trader must show that trader's own hover and
        // store, untouched by the mod.
        client.Send("click Schliessen", "move 30 28", "hover").Wait("Hover: Haldor [E] Handeln");
        client.Send("interact").Wait("Store opened: Haldor");
    }

    [Fact]
    public void RpcsAreRegisteredWhenTheGameStarts()
    {
        using var server = Host.Server();
        // These two waits must stay in this order, because the RPC line is only searched for after
        // "Game started.".
        server.Wait("Game started.");
        server.Wait("Telnorex RPC-Handler registriert.");
    }

    [Fact]
    public void StatusListsTheServersOffersAndMarksUndiscovered()
    {
        // Only two slots are set and the rest stay empty. That is why Silbererz may not appear.
        using var server = Host.Server("copper|Kupfererz|CopperOre|Coins|50|20|600", "tin|Zinnerz|TinOre|Coins|70|25|1200");
        using var client = server.Client().AtOpenStand();
        string screen = client.Block("screen");
        Assert.Contains("button \"Kupfererz\"", screen);
        // AtOpenStand spawned CopperOre but no TinOre, so only the tin offer carries the [X] mark.
        Assert.Contains("button \"[X] Zinnerz\"", screen);
        Assert.Contains("Kosten: 50 x Coins", screen);
        Assert.Contains("Belohnung: 20 Erz", screen);
        // The last slot field is 600, shown as 00:10:00.
        Assert.Contains("Dauer: 00:10:00", screen);
        Assert.DoesNotContain("Silbererz", screen);
        client.Send("click [X] Zinnerz", "wait 0.2");
        screen = client.Block("screen");
        Assert.Contains("Noch nicht entdeckt", screen);
        Assert.Contains("button \"AUFTRAG STARTEN\" [969, 583, 351, 49] disabled", screen);
    }

    [Fact]
    public void StartingAnOrderPaysAndIsRecordedByTheServer()
    {
        using var server = Host.Server();
        using var client = server.Client().AtOpenStand();
        client.Send("click AUFTRAG STARTEN").Wait("Bergarbeiter beauftragt. Er macht sich auf den Weg!");
        server.Wait("Auftrag erstellt fuer Peer platform:steam_1: Kupfererz");
        string jobs = File.ReadAllText(server.Data("jobs-Midgard.json"));
        Assert.Contains("\"Owner\":\"platform:steam_1\"", jobs);
        Assert.Contains("\"Claimed\":false", jobs);
        // AtOpenStand spawned 600 coins and the build took 500. The order then cost 50, so 600 -
        // 500 - 50 leaves 50.
        Assert.Contains("inv $item_coins x50", client.Block("inv"));
        // Once the server accepts the order, the client's pending payment file is gone.
        Assert.False(File.Exists(server.Data("payment-Ragnar.json", "client-steam_1")));
    }

    [Fact]
    public void RejectedOrderIsRefunded()
    {
        using var server = Host.Server();
        using var client = server.Client().AtOpenStand();
        // The server's price rises to 60 while the client's window still offers the order at 50.
        // The server rejects the order, and 50 + 50 coins come back to 100.
        SetSlot(server, 1, "copper|Kupfererz|CopperOre|Coins|60|20|600");
        client.Send("click AUFTRAG STARTEN", "wait 1");
        Assert.Contains("inv $item_coins x100", client.Block("inv"));
        Assert.False(File.Exists(server.Data("jobs-Midgard.json")));
        Assert.False(File.Exists(server.Data("payment-Ragnar.json", "client-steam_1")));
    }

    [Fact]
    public void FinishedOrderIsClaimedOnceWithNoticeAndTravel()
    {
        using var server = Host.Server(Quick);
        using var client = server.Client().AtOpenStand();
        client.Send("click AUFTRAG STARTEN").Wait("Er macht sich auf den Weg!");
        client.Send("wait 2.9");
        // The model's z of 11.00 and its hidden state show the worker away from the stand. After
        // the job ends, the model is back at z 0.00 and shown.
        Assert.Matches(@"model \(2.04, 0.0\d, 11.00\) \[SkinnedMeshRenderer hidden", client.Block("look"));
        Assert.Contains("Restzeit:", client.Send("interact", "wait 0.5").Block("screen"));
        client.Wait("Spielerbenachrichtigung: Der Erzarbeiter ist zurueckgekehrt und hat deinen Auftrag bearbeitet!");
        string screen = client.Block("screen");
        Assert.Contains("label \"TELNOREX ERZARBEITER\" [686, 484, 548, 32]", screen);
        Assert.Contains("FERTIG: Erze abholbereit", screen);
        Assert.Contains("model (2.04, 0.00, 0.00) [SkinnedMeshRenderer shown", client.Block("look"));
        // The notice is recorded in the client's receipts file.
        Assert.Contains("NotifiedJobs", File.ReadAllText(server.Data("receipts-Ragnar.json", "client-steam_1")));
        client.Send("click ERZ ABHOLEN");
        server.Wait("Erzauftrag abgeholt");
        // 1 ore from AtOpenStand plus the reward of 20 gives 21.
        Assert.Contains("inv $item_copperore x21", client.Block("inv"));
        Assert.Contains("\"Claimed\":true", File.ReadAllText(server.Data("jobs-Midgard.json")));
        Assert.Contains("Zurzeit kein aktiver Auftrag.", client.Send("wait 0.5").Block("screen"));
        // The notice must not appear again after reopening. Any text after a second "TELNOREX
        // ERZARBEITER" may not mention the return, and the ?? "" covers a screen with fewer
        // matches.
        Assert.DoesNotContain("zurueckgekehrt", client.Send("interact", "wait 1").Block("screen").Split("TELNOREX ERZARBEITER").Skip(2).FirstOrDefault() ?? "");
    }

    [Fact]
    public void NoticePreviewShowsAtTheConfiguredPlaceAndResetsItself()
    {
        using var server = Host.Server();
        using var client = server.Client();
        // The client's cfg lives in its own run folder, client-steam_1, which is named after the
        // id that Host.Client passes.
        string cfg = Path.Combine(client.Dir, "run", "client-steam_1", "config", "de.telnorex.valheim.resourceworkers.cfg");
        // Replace is case-sensitive. So "Skalierung = 1" leaves the "Fensterskalierung = 1" line
        // unchanged.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Vorschau anzeigen = false", "Vorschau anzeigen = true").Replace("Position X Prozent = 50", "Position X Prozent = 0").Replace("Skalierung = 1", "Skalierung = 1.5"));
        client.Send("reload").Wait("Der Erzarbeiter ist zurueckgekehrt! Deine Erze stehen am Marktstand zur Abholung bereit.");
        // At scale 1.5 the label height grows from 32 to 48. The x of 16 sits at the left edge
        // because of the 0 percent setting.
        Assert.Contains("label \"TELNOREX ERZARBEITER\" [16, 451, 838, 48]", client.Block("screen"));
        // The preview flag has been written back to false, so the preview shows once per
        // switch-on.
        Assert.Contains("Vorschau anzeigen = false", File.ReadAllText(cfg));
    }

    [Fact]
    public void AdminOfferSlotsAreParsedMigratedAndSyncedToClients()
    {
        // Four of the six slots are bad in some way: a cost that is not a number, an unknown
        // prefab, too few fields, or an id "tin" used a second time.
        using var server = Host.Server("copper|Kupfererz|CopperOre|Wood|50|20|600", "tin|Zinnerz|TinOre|40|25|900", "tin|Doppelt|TinOre|Coins|1|1|1",
            "iron|Eisen|IronScrap|Coins|x|20|600", "bad|Falsch|NoSuchOre|Coins|5|5|5", "silver|Silber|SilverOre|Coins|5");
        using var client = server.Client().AtOpenStand();
        server.Wait("Standardauftrag 1 von Holz auf Coins migriert.");
        string offers = File.ReadAllText(server.Data("offers-Midgard.json"));
        // Only copper and tin are left in the indented offers file, in slot order.
        Assert.Equal(new[] { "copper", "tin" }, Regex.Matches(offers, "\"Id\": \"(\\w+)\"").Select(m => m.Groups[1].Value));
        Assert.Contains("\"PaymentPrefab\": \"Wood\"", offers);
        Assert.Contains("\"PaymentPrefab\": \"Coins\"", offers);
        SetSlot(server, 2, "tin|Zinnerz|TinOre|Coins|40|25|900");
        server.Wait("Admin-Rohstoffauftraege aktualisiert: 2 Angebote.");
        // Only slot 2 changed, so the Wood payment that disappears here belonged to the tin offer.
        // The copper offer had already been moved to Coins, as the migration log showed.
        Assert.DoesNotContain("\"PaymentPrefab\": \"Wood\"", File.ReadAllText(server.Data("offers-Midgard.json")));
        client.Send("wait 0.5");
        // The client's own cfg receives the server's new slot 02 value.
        Assert.Contains("Auftrag 02 = tin|Zinnerz|TinOre|Coins|40|25|900", File.ReadAllText(Path.Combine(client.Dir, "run", "client-steam_1", "config", "de.telnorex.valheim.resourceworkers.cfg")));
    }

    [Fact]
    public void AllInvalidSlotsGiveTheDefaults()
    {
        // Slot "x" is invalid and the rest are empty, so no usable offer remains and the defaults
        // are used.
        using var server = Host.Server("x", "", "", "", "");
        using var client = server.Client().AtOpenStand();
        server.Wait("Standardauftraege werden verwendet");
        Assert.Contains("[X] Schwarzmetallschrott", client.Block("screen"));
    }

    [Fact]
    public void WindowClosesBySchliessenEscapeAndDistance()
    {
        using var server = Host.Server();
        using var client = server.Client().AtOpenStand();
        foreach (var close in new[] { "click Schliessen", "esc", "move 0 10.1" })
        {
            // Each way of closing must give the cursor back to the game. Walking back and
            // interacting then reopens the window for the next pass.
            string screen = client.Send(close, "wait 0.3").Block("screen");
            Assert.Contains("cursor hidden, lock Locked, input free", screen);
            Assert.DoesNotContain("window", screen);
            client.Send("move 0 0", "interact", "wait 0.3");
        }
        // At 9.9 interacting still opens the window, while moving to 10.1 closed it in the loop
        // above.
        client.Send("move 0 9.9", "interact", "wait 0.3");
        Assert.Contains("window", client.Block("screen"));
    }

    [Fact]
    public void UnloadClosesTheWindowAndRemovesThePatches()
    {
        using var server = Host.Server();
        using var client = server.Client().AtOpenStand();
        // Quitting must unload the mod and remove every patch it applied.
        client.Send("quit").Wait("Unloaded; patched methods left: 0");
    }
}
