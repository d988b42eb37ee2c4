/*
 * Test harness that gives each test a fresh zeroed game with the mod loaded and one frame run. Its
 * helpers press the menu key, click labels, move sliders, give flags and win fights, each followed
 * by the frames that make the change show. Hook slots, key state, the GUI flags and Console output
 * are static and shared, so the constructor resets them first, and the assembly attribute keeps
 * tests from running at the same time.
 */
using MioGame;
using MioGame.GlobalFunctions;
using MioModdingApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A fresh game with the mod loaded as the game's mod loader does it, driven frame by frame.
unsafe class Session
{
    public readonly Game* game = Game.create();
    public readonly MioBossRefightMod.MioBossRefightMod mod = new();
    public readonly ModMenuPage page;
    public readonly StringWriter log = new();

    public Session(bool keyHeldAtStart = false)
    {
        // Hook slots keep the handlers of earlier sessions; without clearing them, those mods
        // would also run in this game.
        On.MioGame.On_Game.fixed_update.Prefix = null;
        On.MioGame.On_Game.update_camera.Prefix = null;
        On.MioGame.On_Game.load_save.Suffix = null;
        On.MioGame.GlobalFunctions.engine.On_gui.gui_render.Prefix = null;
        On.MioGame.GlobalFunctions.game.On_boss.default_boss_health_bar.Prefix = null;
        Functions.open_tree_nodes.Clear();
        Functions.ImGui__enable_gui();
        // The mod's LogMessage writes to Console, so its log lands in log for the tests to read.
        Console.SetOut(log);
        game->mio.life = new Life { health_points = 5, max_health_points = 5 };
        game->game_cam.position = Vec(0, 2, 20);
        mod.Initialize();
        page = ModMenu.GetPage(mod);
        // Set before the first frame so the mod's first look at the key already sees the wanted
        // state.
        if (keyHeldAtStart) Keyboard.press(Key.KEY_MINUS);
        else Keyboard.release(Key.KEY_MINUS);
        Frame();
    }

    public static Vec_float_3 Vec(float x, float y, float z) => new() { Base = new() { x = x, y = y, z = z } };

    public List<string> Menu => Functions.last_frame;
    public (float, float, float) Player => (game->mio.loco.initial_position.x, game->mio.loco.initial_position.y, game->mio.loco.initial_position.z);
    public (float, float, float) Camera => (game->game_cam.position.x, game->game_cam.position.y, game->game_cam.position.z);

    public void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++) game->frame();
    }

    public void PressMenuKey()
    {
        Keyboard.press(Key.KEY_MINUS);
        Frame();
        Keyboard.release(Key.KEY_MINUS);
        Frame();
    }

    public void Click(string label)
    {
        Functions.queued_clicks.Add(label);
        Frame();
        Assert.Empty(MioGame.GlobalFunctions.engine.gui.unmatched);
    }

    public void Slide(string id, int value)
    {
        Functions.queued_slides[id] = value;
        Frame();
        Assert.Empty(MioGame.GlobalFunctions.engine.gui.unmatched);
    }

    public void Set(string id, bool value) => ((ToggleOption)page.Find(id)).Value = value;

    public bool Held(string flag)
    {
        var mioFlag = Util.StringToMioString(flag);
        var entry = game->save.peek(&mioFlag);
        // An entry can stay in the list with its Acquired flag cleared; that counts as not held.
        return entry != null && entry->flags.HasFlag(Save_entry.Flags.Acquired);
    }

    public void Give(string flag)
    {
        var mioFlag = Util.StringToMioString(flag);
        game->save.acquire(&mioFlag);
    }

    // A boss fight that the player wins: it begins, the boss's health drops to 0, then the fight ends.
    public void Win(string boss = "Boss")
    {
        // Health 10 is just a nonzero start; the boss then sits at 0 health for a frame before the
        // fight ends.
        game->begin_boss_fight(boss, 10);
        Frame();
        game->boss_fight.boss->health.rt.cur_health = 0;
        Frame();
        game->mio_in_boss_fight = false;
        Frame();
    }
}
