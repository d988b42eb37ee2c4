// Example host: does the part of the game's mod loader and the game, through the stand-ins in stubs/. It creates the
// game, loads the mod, then runs the game's frames from the commands it reads on standard input (see README.md).
using System.Globalization;
using MioGame;
using MioGame.GlobalFunctions;
using MioModdingApi;

static unsafe class Program
{
    /// <summary>
    /// Zeroed native memory from Game.create, shared by Main, Run and Show; every command acts on
    /// this one game.
    /// </summary>
    static Game* game;
    /// <summary>
    /// The page the mod registered for itself during Initialize; GetPage gives null for a mod that
    /// registered none.
    /// </summary>
    static ModMenuPage page;

    static void Main()
    {
        // Makes float.Parse and the F1 formats use a dot on any machine locale, so "hit 12.5"
        // reads and health prints the same everywhere.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The game starts all zero, so health (5 of 5) and the camera at (0, 2, 20) are set by
        // hand, as Session does for the tests.
        game = Game.create();
        game->mio.life = new Life { health_points = 5, max_health_points = 5 };
        game->game_cam.position = new Vec_float_3 { Base = new _vec_storage_float_3 { x = 0, y = 2, z = 20 } };
        var mod = new MioBossRefightMod.MioBossRefightMod();
        // Initialize registers the page and adds the hook handlers, so GetPage only finds the page
        // after it; the next frame runs those hooks once before any command.
        mod.Initialize();
        page = ModMenu.GetPage(mod);
        game->frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "") continue;
            try
            {
                Run(line);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException)
            {
                // A bad number, a missing word such as words[2], or a slice past the start of rest
                // all end here, and the loop goes on with the next line.
                Console.WriteLine("unknown command: " + line);
            }
            catch (IOException e)
            {
                // A save file that "load" cannot read prints the exception's message instead of
                // stopping the host.
                Console.WriteLine(e.Message);
            }
        }
    }

    static void Run(string line)
    {
        var words = line.Split(' ');
        // rest is all text after the first space, and last is the final word: for "fight Sol & Vin
        // 120", rest is "Sol & Vin 120" and last is "120". A double space gives an empty word.
        var rest = words.Length > 1 ? line[(words[0].Length + 1)..] : "";
        var last = words[^1];
        switch (words[0])
        {
            // The key is down for one frame and up for the next, so the mod sees one press and one
            // release. "key" followed by more words goes to default.
            case "key" when words.Length == 1:
                Keyboard.press(Key.KEY_MINUS);
                Frames(1);
                Keyboard.release(Key.KEY_MINUS);
                Frames(1);
                break;
            case "click":
                // The label is matched against what the next frame's GUI render draws; a miss is
                // printed by Frames.
                Functions.queued_clicks.Add(rest);
                Frames(1);
                break;
            case "slide":
                // The id is rest without its last word: "slide ##Attack Upgrades 4" sets "##Attack
                // Upgrades" to 4. With only one word after "slide", the slice runs past the start
                // and the command counts as unknown.
                Functions.queued_slides[rest[..^(last.Length + 1)]] = int.Parse(last);
                Frames(1);
                break;
            case "option":
                // Runs no frame, so the value counts from the next frame on. A NumberOption clamps
                // to its range, and bool.Parse takes only true or false, in any letter case.
                var option = page.Find(words[1]);
                if (option is ToggleOption toggle) toggle.Value = bool.Parse(words[2]);
                else if (option is NumberOption number) number.Value = int.Parse(words[2]);
                else Console.WriteLine("not an option: " + words[1]);
                break;
            case "fight":
                game->begin_boss_fight(rest[..^(last.Length + 1)], float.Parse(last));
                Frames(1);
                break;
            // Must stay ahead of the "hit" and "win" cases: before any fight, boss_fight.d is null
            // in the zeroed game, and those cases read the boss through it.
            case "hit" or "win" when !game->mio_in_boss_fight:
                Console.WriteLine("no boss fight");
                break;
            case "hit":
                game->boss_fight.boss->health.rt.cur_health -= float.Parse(rest);
                Frames(1);
                break;
            case "win" when words.Length == 1:
                // Health sits at 0 for one frame while the fight is still on; then the fight ends
                // and one more frame runs, the same steps as Session.Win.
                game->boss_fight.boss->health.rt.cur_health = 0;
                Frames(1);
                game->mio_in_boss_fight = false;
                Frames(1);
                break;
            case "hurt":
                game->mio.life.health_points -= float.Parse(rest);
                break;
            case "hud" when rest is "on" or "off":
                if (rest == "on") Functions.ImGui__enable_gui();
                else Functions.ImGui__disable_gui();
                break;
            case "load":
                // Replaces the save's flag list with the file's flags and runs the load hooks; no
                // frame runs.
                game->load_save(rest);
                break;
            case "wait":
                Frames(int.Parse(rest));
                break;
            case "show" when words.Length == 1:
                Show();
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }

    // Runs frames; a queued click or slide that matched nothing drawn in its frame is told.
    static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            game->frame();
            // Each GUI render replaces unmatched, so each frame's misses are printed once, right
            // after that frame.
            foreach (var label in MioGame.GlobalFunctions.engine.gui.unmatched)
                Console.WriteLine("not in the menu: " + label);
        }
    }

    static void Show()
    {
        Console.WriteLine($"player {Xyz(game->mio.loco.initial_position)}");
        Console.WriteLine($"camera {Xyz(game->game_cam.position)}");
        Console.WriteLine($"health {game->mio.life.health_points:F1}/{game->mio.life.max_health_points:F1}");
        Console.WriteLine("fight " + (game->mio_in_boss_fight ? "yes" : "no"));
        Console.WriteLine("cursor " + (MioGame.GlobalFunctions.engine.gui.mouse_cursor_shown ? "shown" : "hidden"));
        Console.WriteLine($"quest {game->save.plotpoints.mel.quest} rambo_awoken {game->save.plotpoints.mel.rambo_awoken}");
        var flags = new List<string>();
        // Acquire puts new flags at the head of the list, so the walk meets them newest first; the
        // ordinal sort gives one order for the same flags.
        for (var entry = game->save.first; entry != null; entry = entry->next)
            if (entry->flags.HasFlag(Save_entry.Flags.Acquired))
                flags.Add($"flag {Util.MioStringToString(entry->name)} {entry->count}");
        flags.Sort(StringComparer.Ordinal);
        flags.ForEach(Console.WriteLine);
        // Empty whenever nothing was drawn in the last frame.
        if (Functions.last_frame.Count == 0)
            Console.WriteLine("menu closed");
        else
        {
            Console.WriteLine("menu");
            Functions.last_frame.ForEach(drawn => Console.WriteLine("  " + drawn));
        }
    }

    static string Xyz(Vec_float_3 v) => $"{v.x:F1} {v.y:F1} {v.z:F1}";
}
