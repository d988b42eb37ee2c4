/*
 * Adds a boss-refight menu and boss rush to the game through four hooks: GUI render, the boss
 * health bar, the fixed update and the camera update. Menu buttons do not change game state
 * directly. They set request fields such as Boss_refight_request, Nexus_teleport and
 * Started_boss_rush. Fixed_update_Prefix consumes those fields on later ticks, running a four-tick
 * refight sequence and the boss-rush countdown. The health bar hook records boss health and
 * detects the moment a boss dies, which arms the countdown. While a refight is pending, the camera
 * hook pins the camera to a position computed at its first step.
 */
using MioModLoader;
using MioGame;
using static MioGame.GlobalFunctions.Functions;
using MioModdingApi;
using static MioModdingApi.Util;
using MioBinds;
using System.Text;

namespace MioBossRefightMod;

public partial class MioBossRefightMod : Mod
{
    // ImGui flags we need.
    private const int Cond_FirstUseEver = 1 << 2;
    /// <summary>
    /// Passed with SetNextWindowCollapsed so the window is forced uncollapsed on every frame, not
    /// just the first.
    /// </summary>
    private const int Cond_Always = 1 << 0;
    private const int WindowFlags_NoDocking = 1 << 21;

    private bool _isOpen; // menu open?
    /// <summary>
    /// Pressed state from the previous poll, so PollToggle can detect the press edge.
    /// </summary>
    private bool _keybindWasDown;
    private bool _pollPrimed; // don't toggle on first poll (avoids reopen on load)

    /// <summary>
    /// Static, so it is shared by every instance of the mod; it is assigned in ConnectMenus.
    /// </summary>
    private static ModMenuPage modPage;

    /// <summary>
    /// Option fields stay null until ConnectMenus runs, so every read uses ?. and treats null as
    /// off.
    /// </summary>
    private ToggleOption close_menu_option;
    private ToggleOption health_info_option;
    private ToggleOption heal_start_option;

    private KeybindOption menu_keybind;

    /// <summary>
    /// Read with a fallback of 10 wherever it is used, so the countdown still works if this was
    /// never registered.
    /// </summary>
    private NumberOption wait_time_option;

    /// <summary>
    /// Hooks are attached before the options exist, so a hook firing early sees null options and
    /// takes the null fallbacks.
    /// </summary>
    public override void Initialize()
    {
        Hooks();
        ConnectMenus();
    }

    public unsafe void Hooks()
    {
        On.MioGame.GlobalFunctions.engine.On_gui.gui_render.Prefix += Gui_render_Prefix;
        On.MioGame.GlobalFunctions.game.On_boss.default_boss_health_bar.Prefix += Boss_health_bar_prefix;
        On.MioGame.On_Game.fixed_update.Prefix += Fixed_update_Prefix;
        On.MioGame.On_Game.update_camera.Prefix += Update_cam_prefix;
        LogMessage("Connected hooks");
    }

    public void ConnectMenus()
    {
        modPage = ModMenu.RegisterMod(this, "Boss Refight Mod", "Boss Refight Mod Options");

        close_menu_option = modPage.RegisterToggle("close_menu", "Close Menu", true, "Close the menu after starting a boss");
        health_info_option = modPage.RegisterToggle("health_info", "Show boss health info", false, "Show detailed information about a boss' health in the menu");
        heal_start_option = modPage.RegisterToggle("heal_start", "Heal before fights", false, "Heals you before starting a boss (not yet implemented)");

        // Defaults to the Home key; PollToggle reads its WasPressed flag on each fixed update.
        menu_keybind = modPage.RegisterKeybind("menu_keybind", "Boss fight menu", Key.key_home, 0, 0, "Button to open the menu", true, false);

        // Fixed_update_Prefix multiplies this value by 60 to get the number of fixed-update ticks
        // to wait after a boss dies.
        wait_time_option = modPage.RegisterNumber("wait_time", "Wait time between bosses", 7, 20, 1, 10, "How long to wait after beating a boss to move on to the next boss during boss rush", "{0}");
        LogMessage("Registered options");
    }

    /// <summary>
    /// Reinterprets the boss node's raw data pointer as a Boss, so it assumes that node always
    /// holds a Boss struct. It copies the health fields into the fields that DrawMenu displays.
    /// </summary>
    private unsafe void Boss_health_bar_prefix(TNode_Boss_fight_node bf, Boss_analyzer_state* s)
    {
        Val_ref data = (*(*bf.d).boss_node).data;
        Boss* boss = (Boss*)data.mem;
        boss_name = MioStringToString(*data.struct_name());

        // Compared against the previous reading before that reading is overwritten. The absolute
        // value means a rise also counts; for example, 100 falling to 85 stores 15. Changes of 0.1
        // or less are ignored.
        float hit = Math.Abs(boss_cur_health - (*boss).health.rt.cur_health);
        if (hit > 0.1)
        {
            last_hit_amount = hit;
        }

        boss_max_health = (*boss).health.max_health;
        boss_init_max_health = (*boss).health.initial_max_health;
        boss_cur_health = (*boss).health.rt.cur_health;
        boss_decay_health = (*boss).health.decayed_health;

        // Only the change from alive to dead starts the countdown; setting the counter to 0 arms
        // it in Fixed_update_Prefix. A revived boss just clears boss_is_dead so the next death is
        // caught.
        bool dead = (*boss).health.rt.dead;
        if (!boss_is_dead && dead)
        {
            boss_is_dead = true;
            died_recently = true;
            died_recently_counter = 0;
        }
        else if (boss_is_dead && !dead)
        {
            boss_is_dead = false;
        }
    }

    /// <summary>
    /// Increments the index before checking it, so -1 starts the rush at index 0. Past the end, the
    /// index stays at Length, for example 14 becomes 15, and the method returns false without
    /// requesting anything.
    /// </summary>
    private bool Start_next_boss_rush_boss()
    {
        Current_boss_index++;

        if (Current_boss_index < Boss_rush_order.Length)
        {
            RequestBoss(Boss_rush_order[Current_boss_index]);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Every name except "Checkpoint" must be a key in Boss_Locations, or Handle_boss_refight logs
    /// a failure. "Checkpoint" entries make RequestBoss teleport to the Nexus instead.
    /// </summary>
    private readonly string[] Boss_rush_order = [
        "Egis",
        "Acat",
        "Flora",
        "Crow",
        "Calderon",
        "Checkpoint",
        "Lombre",
        "Atmos",
        "Poltergates",
        "Nabuu",
        "Checkpoint",
        "Friends :)",
        "Ancille & Targa",
        "Vlad",
        "Sol & Vin"
    ];

    private void PollToggle()
    {
        // Reads WasPressed, not a held state, so the edge check below compares successive
        // WasPressed values.
        bool down = menu_keybind?.WasPressed == true;

        if (!_pollPrimed)
        {
            // The first poll only records the key state, so a key reported as pressed at load does
            // not toggle the menu.
            _pollPrimed = true;
            _keybindWasDown = down;
            return;
        }

        if (down && !_keybindWasDown)
            _isOpen = !_isOpen;   // rising edge only

        _keybindWasDown = down;
    }

    private bool Started_boss_rush = false;
    /// <summary>
    /// -1 means no rush boss has been requested yet; DrawMenu hides the current-boss section while
    /// it is -1.
    /// </summary>
    private int Current_boss_index = -1;

    private string boss_name = "";
    private float boss_cur_health = 0;
    private float boss_max_health = 0;
    private float boss_init_max_health = 0;
    private float boss_decay_health = 0;
    private float last_hit_amount = 0;

    /// <summary>
    /// Called on every render frame, including while the menu is closed, so the cursor is hidden
    /// again after the menu closes. Errors are logged so rendering continues.
    /// </summary>
    private void UpdateCursor()
    {
        try
        {
            MioGame.GlobalFunctions.engine.gui.toggle_mouse_cursor(_isOpen);
        }
        catch (Exception e)
        {
            LogMessage("[gui] cursor toggle failed: " + e);
        }
    }

    private bool died_recently = false;
    /// <summary>
    /// -1 means idle; the countdown runs from 0 up to wait_time times 60.
    /// </summary>
    private int died_recently_counter = -1;
    private bool boss_is_dead = false;

    /// <summary>
    /// FirstUseEver applies the position and size only when the window is first created, so later
    /// moves by the user persist. The collapsed flag is forced to false every frame.
    /// </summary>
    private unsafe void DrawMenu()
    {
        var pos = new ImVec2 { x = 12, y = 12 };
        var pivot = new ImVec2 { x = 0, y = 0 };
        var size = new ImVec2 { x = 150, y = 700 };

        ImGui__SetNextWindowPos(&pos, Cond_FirstUseEver, &pivot);
        ImGui__SetNextWindowSize(&size, Cond_FirstUseEver);
        ImGui__SetNextWindowCollapsed(false, Cond_Always);
        ImGui__SetNextWindowBgAlpha(0.92f);

        // Pins the null-terminated title bytes so ImGui can read them through a raw pointer during
        // Begin.
        fixed (byte* titlePtr = Utf8("Boss Fights"))
        {
            bool open = _isOpen; // pass a local; button clicks can flip it

            if (ImGui__Begin((sbyte*)titlePtr, &open, WindowFlags_NoDocking))
            {
                ImGui__Separator();

                // getting info about boss health
                if (health_info_option?.Value == true)
                {
                    Text("Boss health: " + boss_name);
                    Text($"Current/max: {boss_cur_health:f2}/{boss_max_health:f2}");
                    Text($"Decayed: {boss_decay_health:f2}");
                    Text($"Original max: {boss_init_max_health:f2}");
                    Text($"Last hit damage: {last_hit_amount:f2}");
                    ImGui__Separator();
                }

                // The single-boss list is hidden while a rush is running, so a manual request
                // cannot interrupt the rush order.
                if (!Started_boss_rush)
                {
                    foreach (string name in Boss_Locations.Keys)
                    {
                        // AddBossButton returns false on the frame its button is clicked, which is
                        // when the menu may close.
                        if (!AddBossButton(name))
                        {
                            if (close_menu_option?.Value == true) open = false;
                        }
                    }
                    ImGui__Separator();
                }

                Text("Boss rush");
                if (!Started_boss_rush)
                {
                    if (Button("Start boss rush", 120f))
                    {
                        // Only sets the flag; Fixed_update_Prefix requests the first boss on its
                        // next tick, so the current-boss section appears a frame later.
                        Started_boss_rush = true;

                        if (close_menu_option?.Value == true) open = false;
                    }
                }

                if (Started_boss_rush && Current_boss_index != -1)
                {
                    Text("Current Boss:");
                    Text(Boss_rush_order[Current_boss_index]);

                    // We don't move on to the next boss if we're at a checkpoint choice
                    if (Current_boss_index < Boss_rush_order.Length - 1)
                    {
                        if (Boss_rush_order[Current_boss_index] == "Checkpoint")
                        {
                            // A checkpoint has no boss to kill, so the death countdown never
                            // advances past it; the rush continues only through this button. It is
                            // not shown when the checkpoint is the last entry.
                            if (Button("Start next boss", 120f))
                            {
                                Start_next_boss_rush_boss();

                                if (close_menu_option?.Value == true)
                                {
                                    open = false;
                                }
                            }
                        }
                    }

                    // At a checkpoint this teleports back to the Nexus and reopens the menu
                    // instead of restarting a fight.
                    if (Button("Restart current boss", 120f))
                    {
                        RequestBoss(Boss_rush_order[Current_boss_index]);

                        if (close_menu_option?.Value == true)
                        {
                            open = false;
                        }
                    }

                    if (Button("End boss rush", 120f))
                    {
                        // A running death countdown may still finish, but it will not advance
                        // because Started_boss_rush is now false.
                        Started_boss_rush = false;
                        Current_boss_index = -1;
                    }
                }

                // Consumed by the next fixed update, which moves the player and camera to the
                // fixed Nexus coordinates.
                if (Button("Return to Nexus", 120f)) Nexus_teleport = true;

                if (Button("Close", 120f)) open = false;
            }
            // Called whether or not Begin returned true, as ImGui requires every Begin to be
            // paired with End.
            ImGui__End();
            // Applies any closes made by buttons or by the window's close box for the next frame.
            _isOpen = open;
        }
    }

    /// <summary>
    /// A boss name resets the step to 0, which starts the refight sequence on the next fixed
    /// update. A checkpoint instead queues the Nexus teleport and opens the menu.
    /// </summary>
    private void RequestBoss(string name)
    {
        if (name == "Checkpoint")
        {
            // Open nexus, now awaits user to choose the next boss
            Nexus_teleport = true;
            _isOpen = true;
        }
        else
        {
            Boss_refight_step = 0;
            Boss_refight_request = name;
        }
    }

    /// <summary>
    /// Returns the inverse of "clicked": false when the button was pressed and the boss requested,
    /// true otherwise.
    /// </summary>
    private bool AddBossButton(string name)
    {
        if (Button(name, 120f))
        {
            RequestBoss(name);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Keeps the camera's offset from the player's initial position and applies it to the target
    /// point. For example, a camera at (10,20) with an initial position of (0,5) and a target of
    /// (-1441,1703) gives (-1431,1718). z comes from the camera.
    /// </summary>
    private static Vec_float_3 New_camera_pos(Vec_float_3 initial_camera_pos, Vec_float_3 initial_pos, float x, float y)
    {
        float diff_x = initial_camera_pos.x - initial_pos.x + x;
        float diff_y = initial_camera_pos.y - initial_pos.y + y;
        return new Vec_float_3
        {
            Base = new _vec_storage_float_3 { x = diff_x, y = diff_y, z = initial_camera_pos.z }
        };
    }

    /// <summary>
    /// Set at step 0 of a refight and written to the camera by Update_cam_prefix until the refight
    /// finishes.
    /// </summary>
    private Vec_float_3 boss_camera_pos = new()
    {
        Base = new _vec_storage_float_3 { x = 0.0f, y = 0.0f, z = 0.0f }
    };

    /// <summary>
    /// The new array is zero-filled and is one byte longer than the encoded text, which gives the C
    /// string ImGui expects its terminator.
    /// </summary>
    private static byte[] Utf8(string s)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
        byte[] buf = new byte[bytes.Length + 1];
        System.Array.Copy(bytes, buf, bytes.Length);

        return buf; // last byte is 0
    }

    /// <summary>
    /// A height of 0 lets ImGui pick the default button height; the call returns true on the frame
    /// the button is clicked.
    /// </summary>
    private static unsafe bool Button(string label, float width)
    {
        ImVec2 size = new() { x = width, y = 0 };
        fixed (byte* lbl = Utf8(label))
            return ImGui__Button((sbyte*)lbl, &size);
    }

    private static unsafe void Text(string s)
    {
        // TextUnformatted with a null end pointer reads up to the terminator and does no format
        // parsing, so characters such as % print as they are.
        fixed (byte* p = Utf8(s))
            ImGui__TextUnformatted((sbyte*)p, null);
    }

    /// <summary>
    /// Advances one step per fixed update: 0 saves the camera target and moves the player away; 1
    /// passes the boss flag to RemoveFlag and applies per-boss save tweaks; 2 repeats the Debby and
    /// AnRa tweaks and moves them back; 3 teleports to the boss and finishes. A step of -1 means
    /// idle.
    /// </summary>
    private unsafe void Handle_boss_refight(Game game)
    {
        Mio player = game.mio;

        if (Boss_refight_step != -1)
        {
            if (Boss_refight_request != "")
            {
                // BossInfo is a record class, so an unknown name yields null and falls to the
                // logging branch below.
                BossInfo boss_info = Boss_Locations.GetValueOrDefault(Boss_refight_request);
                if (boss_info != null)
                {
                    if (Boss_refight_step == 0)
                    {
                        // Computed before any move_to call, so it uses the camera and initial
                        // position from before the teleport.
                        boss_camera_pos = New_camera_pos(game.game_cam.position, game.mio.loco.initial_position, boss_info.x, boss_info.y);

                        // Debby and AnRa bosses only appear when you aren't near their initial position, moving them away works for that
                        if (Boss_refight_request == "Debby" || Boss_refight_request == "AnRa")
                        {
                            player.move_to(new Vec_float_3 { Base = new _vec_storage_float_3 { x = -134.0f, y = 2454.0f, z = 0.0f } });
                        }
                        else
                        {
                            player.move_to(new Vec_float_3());
                        }

                        Boss_refight_step++;
                    }
                    else if (Boss_refight_step == 1)
                    {
                        // For every boss, the entry's flag string is passed to RemoveFlag before
                        // the fight is loaded.
                        RemoveFlag(game, boss_info.flag);

                        if (Boss_refight_request == "Debby")
                        {
                            game.save.plotpoints.mel.quest = Plotpoints.Mel.Quest._DEATH;
                            game.save.plotpoints.mel.rambo_awoken = false;
                        }

                        if (Boss_refight_request == "AnRa")
                        {
                            RemoveFlag(game, "VOICE:HALYN");
                        }

                        // The Ati and Shii bosses only appear with the artemis key
                        if (Boss_refight_request == "Ati" || Boss_refight_request == "Shii")
                        {
                            // acquire takes the address of this local, which stays in scope for
                            // the call.
                            MioGame.String artemis_key_flag = StringToMioString("VOICE:HALYN");
                            game.save.acquire(&artemis_key_flag);
                        }

                        Boss_refight_step++;
                    }
                    else if (Boss_refight_step == 2)
                    {
                        if (Boss_refight_request == "Debby")
                        {
                            game.save.plotpoints.mel.quest = Plotpoints.Mel.Quest._DEATH;
                            game.save.plotpoints.mel.rambo_awoken = false;
                        }

                        if (Boss_refight_request == "AnRa")
                        {
                            RemoveFlag(game, "VOICE:HALYN");
                        }

                        if (Boss_refight_request == "Debby" || Boss_refight_request == "AnRa")
                        {
                            player.move_to(new Vec_float_3());
                        }

                        Boss_refight_step++;
                    }
                    else if (Boss_refight_step == 3)
                    {
                        // The boss coordinates from Boss_Locations become the player's position;
                        // the camera is already pinned to the matching offset.
                        player.move_to(new Vec_float_3 { Base = new _vec_storage_float_3 { x = boss_info.x, y = boss_info.y, z = 0.0f } });

                        if (heal_start_option?.Value == true)
                        {
                            // Runs only on this last step, so the heal happens after all the
                            // teleports.
                            player.life.health_points = player.life.max_health_points;
                        }

                        // Clearing both fields ends the sequence and stops Update_cam_prefix from
                        // overriding the camera.
                        Boss_refight_step = -1;
                        Boss_refight_request = "";
                    }
                }
                else
                {
                    LogMessage("Failed to find boss '" + Boss_refight_request + "'");
                    Boss_refight_step = -1;
                    Boss_refight_request = "";
                }
            }
        }
    }

    /// <summary>
    /// The order matters. The key poll comes first, then one refight step, then a queued Nexus
    /// teleport, then starting a new rush, and last the death countdown, which may request the next
    /// boss for the refight steps on later ticks.
    /// </summary>
    private unsafe void Fixed_update_Prefix(Game* __this)
    {
        PollToggle();
        Handle_boss_refight(*__this);

        if (Nexus_teleport)
        {
            // Uses the same offset calculation as a boss teleport, then moves the player and sets
            // the camera in the same tick.
            Vec_float_3 new_camera_pos = New_camera_pos((*__this).game_cam.position, (*__this).mio.loco.initial_position, -1388.7153f, 1551.1289f);
            (*__this).mio.move_to(new Vec_float_3 { Base = new _vec_storage_float_3 { x = -1388.7153f, y = 1551.1289f, z = 0.0f } });
            (*__this).game_cam.position = new_camera_pos;

            Nexus_teleport = false;
        }

        // The rush's first boss is requested here, one tick after the Start button sets the flag.
        if (Started_boss_rush && Current_boss_index == -1)
        {
            Start_next_boss_rush_boss();
        }

        // With the fallback of 10, the wait is 600 ticks. The counter also runs when no rush is
        // active; it then only resets and advances nothing.
        if (died_recently && died_recently_counter < (wait_time_option?.Value ?? 10) * 60)
        {
            died_recently_counter++;

            if (died_recently_counter >= (wait_time_option?.Value ?? 10) * 60)
            {
                died_recently = false;
                died_recently_counter = -1;

                if (Started_boss_rush)
                {
                    if (Current_boss_index >= 0)
                    {
                        // False means the index has passed the last entry, so the rush is ended
                        // and reset.
                        if (!Start_next_boss_rush_boss())
                        {
                            // If we can't, we have beaten the boss rush
                            Started_boss_rush = false;
                            Current_boss_index = -1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Overrides the game's camera position on each camera update while a refight request is
    /// pending, steps 0 to 3.
    /// </summary>
    private unsafe void Update_cam_prefix(Game* game)
    {
        if (Boss_refight_step != -1)
        {
            if (Boss_refight_request != "") {
                (*game).game_cam.position = boss_camera_pos;
            }
        }
    }

    private unsafe void Gui_render_Prefix()
    {
        try
        {
            UpdateCursor();      // push "show cursor" into gui_manager

            // The cursor is still updated above when the menu is closed, so closing the menu also
            // hides the cursor.
            if (!_isOpen) return;      // nothing else to do while closed

            bool hudOff = ImGui__is_gui_disabled();
            // If the GUI is disabled, it is enabled just for drawing the menu; the finally block
            // disables it again even if DrawMenu throws.
            if (hudOff) ImGui__enable_gui();

            try { if (_isOpen) DrawMenu(); }
            finally { if (hudOff) ImGui__disable_gui(); }
        }
        catch (Exception ex)
        {
            LogMessage("[gui] draw error: " + ex);
        }
    }

    /// <summary>
    /// Keys are the button labels and the names used in Boss_rush_order. x and y are the player
    /// teleport target, and the flag is passed to RemoveFlag at step 1.
    /// </summary>
    private readonly Dictionary<string, BossInfo> Boss_Locations = new()
    {
        { "Ati",             new BossInfo(x: -1441.0f, y: 1703.0f, flag: "BOSS:SASUKE")},
        { "Egis",            new BossInfo(x: -1680.0f, y: 1539.0f, flag: "BOSS:CRABASH")},
        { "Acat",            new BossInfo(x: -2046.0f, y: 1868.0f, flag: "BOSS:BLACKSMITH")},
        { "Atmos",           new BossInfo(x: -2650.0f, y: 1413.0f, flag: "BOSS:TRAPU")},
        { "Poltergates",     new BossInfo(x: -2582.0f, y: 1576.0f, flag: "BOSS:DOOR")},
        { "Calderon",        new BossInfo(x: -3199.0f, y: 1752.0f, flag: "BOSS:ZANGY")},
        { "Ancille & Targa", new BossInfo(x: -3643.0f, y: 1847.0f, flag: "BOSS:TWIN_CRABASH")},
        { "Sol & Vin",       new BossInfo(x: -2541.0f, y: 2309.0f, flag: "BOSS:TWIN")},
        { "Flora",           new BossInfo(x: -815.0f, y: 1426.0f, flag: "BOSS:VINE")},
        { "Crow",            new BossInfo(x: -1229.0f, y: 1638.0f, flag: "BOSS:SCARECROW")},
        { "Shii",            new BossInfo(x: -123.0f, y: 2420.0f, flag: "BOSS:SHII")},
        { "Friends :)",      new BossInfo(x: 48.0f, y: 1915.0f, flag: "BOSS:SPIDY")},
        { "Nabuu",           new BossInfo(x: -272.0f, y: 1901.0f, flag: "BOSS:BAMBY")},
        { "Lombre",          new BossInfo(x: -251.0f, y: 1634.0f, flag: "BOSS:DEVOURER")},
        { "AnRa",            new BossInfo(x: -3215.0f, y: 482.0f, flag: "BOSS:PROJEKT")},
        { "Debby",           new BossInfo(x: -1647.0f, y: 440.0f, flag: "BOSS:RAMBO")},
        { "Sawlong",         new BossInfo(x: -1397.0f, y: 593.0f, flag: "BOSS:SAW_LONGUE")},
        { "Vlad",            new BossInfo(x: -916.0f, y: 464.0f, flag: "BOSS:WASHING_MACHINE")},
    };

    /// <summary>
    /// An empty string means no request; it is cleared together with Boss_refight_step when a
    /// refight finishes or fails.
    /// </summary>
    private string Boss_refight_request = "";
    private int Boss_refight_step = -1;

    /// <summary>
    /// Set by menu buttons and by checkpoints, and cleared by Fixed_update_Prefix after it moves
    /// the player and camera.
    /// </summary>
    private bool Nexus_teleport = false;
}

/// <summary>
/// A reference type, so a missing key in Boss_Locations reads as null.
/// </summary>
internal record BossInfo(float x, float y, string flag);
