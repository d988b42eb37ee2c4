/*
 * xUnit tests that play the refight mod through Session. Each builds a fresh game with the mod
 * loaded, opens the menu with the key, clicks drawn labels or moves sliders, and runs a counted
 * number of frames. It then checks player and camera positions, save flags, option values and the
 * lines drawn in the last frame. Session.Click and Session.Slide fail a test at once when their
 * label was not drawn. The frame counts are the delays the mod's actions take to show, so
 * asserting after fewer frames would see the earlier state.
 */
using MioGame;
using MioGame.GlobalFunctions;
using MioModdingApi;

public unsafe class JobTests
{
    [Fact]
    public void LoadingPutsFiveOptionsOnThePageAndConnectsTheHooks()
    {
        var s = new Session();
        Assert.Equal("Boss Refight Mod", s.page.Title);
        Assert.True(((ToggleOption)s.page.Find("close_menu")).Value);
        Assert.False(((ToggleOption)s.page.Find("health_info")).Value);
        Assert.False(((ToggleOption)s.page.Find("heal_start")).Value);
        Assert.Equal(Key.KEY_MINUS, ((KeybindOption)s.page.Find("menu_keybind")).Key);
        var wait = (NumberOption)s.page.Find("wait_time");
        // wait_time runs from 0 to 10 and starts at 2.
        Assert.Equal((0, 10, 2), (wait.Min, wait.Max, wait.Value));
        Assert.Contains("Connected hooks", s.log.ToString());
        Assert.Contains("Registered options", s.log.ToString());
        s.PressMenuKey();
        // The first line drawn is the window's title, written by ImGui__Begin.
        Assert.Equal("Boss Fights", s.Menu[0]);
    }

    [Fact]
    public void MenuKeyOpensAndClosesOnItsRisingEdgeOnly()
    {
        // The key is already down before the first frame, so it never rises, and the menu stays
        // shut until the key is released and pressed again.
        var s = new Session(keyHeldAtStart: true);
        s.Frame();
        Assert.Empty(s.Menu);
        Keyboard.release(Key.KEY_MINUS);
        s.Frame();
        s.PressMenuKey();
        Assert.Contains("[Egis]", s.Menu);
        Assert.True(MioGame.GlobalFunctions.engine.gui.mouse_cursor_shown);
        s.PressMenuKey();
        Assert.Empty(s.Menu);
        Assert.False(MioGame.GlobalFunctions.engine.gui.mouse_cursor_shown);

        // ImGui__Begin draws nothing while the GUI is off, so "[Close]" being drawn shows the mod
        // draws its menu anyway, and the check after it shows the off state is kept.
        Functions.ImGui__disable_gui();
        s.PressMenuKey();
        Assert.Contains("[Close]", s.Menu);
        Assert.True(Functions.ImGui__is_gui_disabled());
        Functions.ImGui__enable_gui();
        s.Click("Close");
        // The click's own frame still drew the menu; the next frame shows it closed.
        s.Frame();
        Assert.Empty(s.Menu);
        s.PressMenuKey();
        // "Boss Fights" is the window title, and a click on it clears the p_open flag passed to
        // ImGui__Begin, closing the menu like a close button.
        s.Click("Boss Fights");
        s.Frame();
        Assert.Empty(s.Menu);
    }

    [Fact]
    public void RefightTakesTheFlagOffAndPlacesThePlayerAtTheBossWithTheCameraPinned()
    {
        var s = new Session();
        s.Give("BOSS:CRABASH");
        s.PressMenuKey();
        s.Click("Egis");
        s.Frame();
        Assert.Empty(s.Menu);
        // The camera is moved away on purpose: the next frame putting it back shows the camera is
        // pinned every frame, not placed once.
        s.game->game_cam.position = Session.Vec(5, 5, 5);
        s.Frame();
        Assert.Equal((-1680f, 1541f, 20f), s.Camera);
        Assert.False(s.Held("BOSS:CRABASH"));
        // Two frames after the click the player has not moved yet; two more frames put the player
        // at the boss.
        Assert.NotEqual((-1680f, 1539f, 0f), s.Player);
        s.Frame(2);
        Assert.Equal((-1680f, 1539f, 0f), s.Player);
        Assert.Equal((-1680f, 1541f, 20f), s.Camera);
    }

    [Fact]
    public void RefightOfDebbyAnRaAndAtiSetsTheirStory()
    {
        var debby = new Session();
        debby.game->save.plotpoints.mel = new Plotpoints.Mel { quest = Plotpoints.Mel.Quest.Active, rambo_awoken = true };
        debby.PressMenuKey();
        debby.Click("Debby");
        debby.Frame();
        Assert.Equal((-134f, 2454f, 0f), debby.Player);
        debby.Frame(3);
        Assert.Equal(Plotpoints.Mel.Quest.Inactive, debby.game->save.plotpoints.mel.quest);
        Assert.False(debby.game->save.plotpoints.mel.rambo_awoken);
        Assert.Equal((-1647f, 440f, 0f), debby.Player);

        var anRa = new Session();
        // AnRa's refight takes VOICE:HALYN away; Ati's gives it to a save that never had it.
        anRa.Give("VOICE:HALYN");
        anRa.PressMenuKey();
        anRa.Click("AnRa");
        anRa.Frame(4);
        Assert.False(anRa.Held("VOICE:HALYN"));
        Assert.Equal((-3215f, 482f, 0f), anRa.Player);

        var ati = new Session();
        ati.PressMenuKey();
        ati.Click("Ati");
        ati.Frame(4);
        Assert.True(ati.Held("VOICE:HALYN"));
    }

    [Fact]
    public void HealBeforeFightsFillsThePlayersHealth()
    {
        var s = new Session();
        s.Set("heal_start", true);
        s.game->mio.life.health_points = 2;
        s.PressMenuKey();
        s.Click("Egis");
        s.Frame(4);
        Assert.Equal(5f, s.game->mio.life.health_points);
    }

    [Fact]
    public void BossHealthInfoShowsTheBossAndTheLastHit()
    {
        var s = new Session();
        s.Set("health_info", true);
        s.game->begin_boss_fight("Crabash", 100);
        s.PressMenuKey();
        // Last hit damage is 100 − 70 = 30. Decayed health stays 0 from the zeroed Boss, and the
        // original max is initial_max_health.
        s.game->boss_fight.boss->health.rt.cur_health = 70;
        s.Frame();
        Assert.Equal(["Boss health: Crabash", "Current/max: 70.00/100.00", "Decayed: 0.00", "Original max: 100.00",
            "Last hit damage: 30.00"], s.Menu.Skip(2).Take(5));
    }

    [Fact]
    public void ReturnToNexusKeepsTheCameraOffset()
    {
        var s = new Session();
        s.game->mio.move_to(Session.Vec(10, 20, 0));
        // The camera offset is (12 − 10, 25 − 20, 20) = (2, 5, 20), and after the return the
        // camera is the Nexus spot plus that offset.
        s.game->game_cam.position = Session.Vec(12, 25, 20);
        s.PressMenuKey();
        s.Click("Return to Nexus");
        s.Frame();
        Assert.Equal((-1388.7153f, 1551.1289f, 0f), s.Player);
        Assert.Equal((-1386.7153f, 1556.1289f, 20f), s.Camera);
    }

    [Fact]
    public void BossRushWaitsBetweenBossesStopsAtCheckpointsAndEnds()
    {
        var s = new Session();
        s.PressMenuKey();
        s.Click("Start boss rush");
        s.Frame(5);
        Assert.Empty(s.Menu);
        Assert.Equal((-1680f, 1539f, 0f), s.Player);
        Assert.Equal((-1680f, 1541f, 20f), s.Camera);
        // Restarting the boss, mid-fight or during the wait after a win, keeps the rush on it.
        s.game->begin_boss_fight("Egis", 10);
        s.PressMenuKey();
        s.Click("Restart current boss");
        // 2 * 60 is the default wait_time of 2 at 60 frames each, plus 4 frames for the boss to be
        // set up; after each restart the player is back at Egis.
        s.Frame(2 * 60 + 4);
        Assert.Equal((-1680f, 1539f, 0f), s.Player);
        s.Win();
        s.PressMenuKey();
        s.Click("Restart current boss");
        s.Frame(2 * 60 + 4);
        Assert.Equal((-1680f, 1539f, 0f), s.Player);
        s.Win();
        // After a win the player stays at the boss for 119 frames; in frame 120 the player is at
        // (0, 0, 0), and three frames later at the next boss.
        s.Frame(2 * 60 - 1);
        Assert.Equal((-1680f, 1539f, 0f), s.Player);
        s.Frame(1);
        Assert.Equal((0f, 0f, 0f), s.Player);
        s.Frame(3);
        Assert.Equal((-2046f, 1868f, 0f), s.Player);

        ((NumberOption)s.page.Find("wait_time")).Value = 0;
        // With no wait and the menu kept open, each boss is played by Frame(4) and Win; after
        // Calderon the Checkpoint puts the player at the Nexus spot.
        s.Set("close_menu", false);
        foreach (var boss in new[] { "Acat", "Flora", "Crow", "Calderon" })
        {
            s.Frame(4);
            s.Win(boss);
        }
        s.Frame();
        Assert.Equal((-1388.7153f, 1551.1289f, 0f), s.Player);
        Assert.Equal(["Current Boss:", "Checkpoint", "[Start next boss]", "[Restart current boss]", "[End boss rush]"],
            s.Menu.SkipWhile(line => line != "Current Boss:").Take(5));
        s.Click("Start next boss");
        s.Frame();
        Assert.Equal("Lombre", CurrentBoss(s));
        // Default_boss_rush_order[6..] runs from Lombre to "Sol & Vin" and includes the second
        // Checkpoint.
        Assert.Equal(Default_boss_rush_order[6..], RunRush(s));
        Assert.Contains("[Start boss rush]", s.Menu);

        s.Click("Start boss rush");
        s.Frame();
        s.Click("End boss rush");
        s.Frame();
        Assert.Contains("[Start boss rush]", s.Menu);
    }

    [Fact]
    public void RandomBossRushRunsEveryBossNeverStartingOrEndingOnACheckpoint()
    {
        var s = new Session();
        s.Set("close_menu", false);
        ((NumberOption)s.page.Find("wait_time")).Value = 0;
        s.PressMenuKey();
        // One session runs 20 shuffles in a row. Each must hold every non-checkpoint boss once,
        // compared as sorted lists, with no checkpoint first or last.
        for (int shuffle = 0; shuffle < 20; shuffle++)
        {
            s.Click("Start random boss rush");
            s.Frame();
            var order = RunRush(s);
            Assert.NotEqual("Checkpoint", order[0]);
            Assert.NotEqual("Checkpoint", order[^1]);
            Assert.Equal(Default_boss_rush_order.Where(b => b != "Checkpoint").Order(), order.Where(b => b != "Checkpoint").Order());
        }
    }

    [Fact]
    public void SaveEditorReadsTheSaveAndWritesItsFlagsOnTheNextUpdate()
    {
        var s = new Session();
        var file = Path.GetTempFileName();
        // Two attack powers make the attack slider 2, the count of 3 makes the coatings slider 3,
        // and one trinket slot upgrade makes 1.
        File.WriteAllLines(file, ["ATTACK_POWER:0", "ATTACK_POWER:1", "RESOURCE:EXTRA_SHIELDS 3", "TRINKET_SLOT_UPGRADE:0", "UNLOCK:SLASH"]);
        s.game->load_save(file);
        s.PressMenuKey();
        s.Click("Save editor");
        Assert.Equal(["Attack Upgrades:", "<##Attack Upgrades 2>", "Extra Coatings:", "<##Extra Coatings 3>",
            "Mod Extensions:", "<##Mod Extensions 1>", "[x] Slash", "[ ] Hairpin"], s.Menu.SkipWhile(line => line != "Attack Upgrades:").Take(8));

        // Sliding to 4 holds ATTACK_POWER:0 to 3 but not 4. Slider lines print the full id, "##"
        // included, and a slide is queued by that id.
        s.Slide("##Attack Upgrades", 4);
        s.Click("Slash");
        s.Frame();
        Assert.Equal([true, true, true, true, false], Enumerable.Range(0, 5).Select(i => s.Held("ATTACK_POWER:" + i)));
        Assert.False(s.Held("UNLOCK:SLASH"));
        s.Slide("##Mod Extensions", 3);
        s.Click("Glide");
        s.Frame();
        Assert.True(s.Held("TRINKET_SLOT_UPGRADE:2"));
        Assert.True(s.Held("UNLOCK:GLIDE"));
    }

    [Fact]
    public void UnknownBossIsLoggedAndEndsTheSequence()
    {
        var s = new Session();
        // RequestBoss is not public, so reflection calls it with a name no boss has.
        typeof(MioBossRefightMod.MioBossRefightMod).GetMethod("RequestBoss", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(s.mod, ["Nobody"]);
        s.Frame(2);
        Assert.Contains("Failed to find boss 'Nobody'", s.log.ToString());
        // Session never moves the player, so (0, 0, 0) from the zeroed game shows nothing moved
        // the player.
        Assert.Equal((0f, 0f, 0f), s.Player);
    }

    /// <summary>
    /// Fifteen entries, with checkpoints at 5 and 10.
    /// </summary>
    static readonly string[] Default_boss_rush_order = ["Egis", "Acat", "Flora", "Crow", "Calderon", "Checkpoint", "Lombre",
        "Atmos", "Poltergates", "Nabuu", "Checkpoint", "Friends :)", "Ancille & Targa", "Vlad", "Sol & Vin"];

    static string CurrentBoss(Session s) => s.Menu[s.Menu.IndexOf("Current Boss:") + 1];

    // Plays the rush from its current entry to its end with wait_time 0, and returns the entries it went through.
    static List<string> RunRush(Session s)
    {
        var seen = new List<string>();
        // The limit of 20 stops a rush that never ends, since the default order has 15 entries.
        while (s.Menu.Contains("Current Boss:") && seen.Count < 20)
        {
            var entry = CurrentBoss(s);
            seen.Add(entry);
            if (entry == "Checkpoint")
            {
                s.Click("Start next boss");
                s.Frame();
            }
            else
            {
                // Four frames to set up the boss, then a won fight named after the entry.
                s.Frame(4);
                s.Win(entry);
            }
        }
        return seen;
    }
}
