/*
 * Adds an in-game menu for refighting bosses, running a sequenced boss rush and editing save
 * flags, by hooking the game's GUI render, boss health bar, fixed update, camera update and save
 * load. The GUI hook only draws the menu and records requests: a boss name, a teleport, pending
 * save edits. The fixed-update hook carries those requests out, advancing the boss refight one
 * step per call and starting the next rush boss after a wait. The camera hook pins the camera
 * while a refight is mid-sequence, the health-bar hook copies the boss's health into fields the
 * menu shows, and the load hook seeds the save-editor fields from the loaded save. All hooks share
 * state through plain instance fields, and _isOpen is written by both the keybind poll and the
 * window's close state.
 */
using System.Text;
using MioGame;
using MioGame.GlobalFunctions;
using MioModdingApi;
using MioModLoader;
using Mod = MioModLoader.Mod;

namespace MioBossRefightMod
{
    public unsafe partial class MioBossRefightMod : Mod
    {
        private const int Cond_FirstUseEver = (1 << 2); // ImGuiCond_FirstUseEver
        private const int Cond_Always = (1 << 0); // ImGuiCond_Always

        private const int WindowFlags_NoDocking = 1 << 21; // ImGuiWindowFlags_NoDocking
        private const int ImGuiSliderFlags_NoInput = 1 << 7; // ImGuiSliderFlags_NoInput
        private const int ImGuiSliderFlags_ClampOnInput = 1 << 9; // ImGuiSliderFlags_ClampOnInput
        private const int ImGuiSliderFlags_ClampZeroRange = 1 << 10; // ImGuiSliderFlags_ClampZeroRange

        /// <summary>
        /// Written by PollToggle on the keybind's rising edge, by DrawMenu from the window's open
        /// state, and by RequestBoss when a checkpoint is reached; read by both the render hook and
        /// UpdateCursor.
        /// </summary>
        private bool _isOpen;
        private bool _keybindWasDown;
        /// <summary>
        /// Stays false until PollToggle's first call, which only records the key state, so a key
        /// already held when polling starts does not toggle the menu.
        /// </summary>
        private bool _pollPrimed;

        private static ModMenuPage modPage;
        private ToggleOption close_menu_option;
        private ToggleOption health_info_option;
        private ToggleOption heal_start_option;
        private KeybindOption menu_keybind;
        private NumberOption wait_time_option;

        /// <summary>
        /// Maps the button label to the position the player is moved to in refight step 3 and to
        /// the save flag that step 1 clears so the fight can be entered again.
        /// </summary>
        private readonly Dictionary<string, BossInfo> Boss_Locations = new()
        {
            { "Ati", new BossInfo(-1441f, 1703f, "BOSS:SASUKE") },
            { "Egis", new BossInfo(-1680f, 1539f, "BOSS:CRABASH") },
            { "Acat", new BossInfo(-2046f, 1868f, "BOSS:BLACKSMITH") },
            { "Atmos", new BossInfo(-2650f, 1413f, "BOSS:TRAPU") },
            { "Poltergates", new BossInfo(-2582f, 1576f, "BOSS:DOOR") },
            { "Calderon", new BossInfo(-3199f, 1752f, "BOSS:ZANGY") },
            { "Ancille & Targa", new BossInfo(-3643f, 1847f, "BOSS:TWIN_CRABASH") },
            { "Sol & Vin", new BossInfo(-2541f, 2309f, "BOSS:TWIN") },
            { "Flora", new BossInfo(-815f, 1426f, "BOSS:VINE") },
            { "Crow", new BossInfo(-1229f, 1638f, "BOSS:SCARECROW") },
            { "Shii", new BossInfo(-123f, 2420f, "BOSS:SHII") },
            { "Friends :)", new BossInfo(48f, 1915f, "BOSS:SPIDY") },
            { "Nabuu", new BossInfo(-272f, 1901f, "BOSS:BAMBY") },
            { "Lombre", new BossInfo(-251f, 1634f, "BOSS:DEVOURER") },
            { "AnRa", new BossInfo(-3215f, 482f, "BOSS:PROJEKT") },
            { "Debby", new BossInfo(-1647f, 440f, "BOSS:RAMBO") },
            { "Sawlong", new BossInfo(-1397f, 593f, "BOSS:SAW_LONGUE") },
            { "Vlad", new BossInfo(-916f, 464f, "BOSS:WASHING_MACHINE") },
        };

        /// <summary>
        /// "Checkpoint" is not a key of Boss_Locations; RequestBoss treats it as a teleport that
        /// reopens the menu and waits for "Start next boss".
        /// </summary>
        string[] Default_boss_rush_order =
        {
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
            "Sol & Vin",
        };

        /// <summary>
        /// Empty until a rush starts, then a clone of Default_boss_rush_order (shuffled and trimmed
        /// for a random rush), so the default array itself is never reordered.
        /// </summary>
        private string[] Current_boss_rush_order = [];
        /// <summary>
        /// Together with Boss_refight_step this is the refight state machine: step -1 is idle,
        /// steps 0 to 3 run one per fixed update, and an empty request disables both
        /// Handle_boss_refight and the camera pin.
        /// </summary>
        string Boss_refight_request = "";
        int Boss_refight_step = -1;
        /// <summary>
        /// One-shot request set by the menu or a checkpoint and cleared by the fixed-update hook
        /// once the move has been done.
        /// </summary>
        bool Nexus_teleport = false;
        /// <summary>
        /// Computed in refight step 0 and forced onto the camera by Update_cam_prefix during steps
        /// 1 to 3.
        /// </summary>
        Vec_float_3 boss_camera_pos = new();
        bool Started_boss_rush = false;
        /// <summary>
        /// -1 means the rush has not begun its first entry (or has ended);
        /// Start_next_boss_rush_boss increments before indexing, so -1 leads to entry 0.
        /// </summary>
        int Current_boss_index = -1;
        string boss_name = "";
        /// <summary>
        /// Filled by Boss_health_bar_prefix and only displayed by DrawMenu; values persist after a
        /// fight until the next health-bar call.
        /// </summary>
        float boss_cur_health = 0f;
        float boss_max_health = 0f;
        float boss_init_max_health = 0f;
        float boss_decay_health = 0f;
        /// <summary>
        /// Absolute size of the last health change above 0.1 seen between two health-bar calls.
        /// </summary>
        float last_hit_amount = 0f;
        /// <summary>
        /// Previous tick's copy of the game's in-boss-fight flag, used to detect the moment a fight
        /// ends.
        /// </summary>
        bool mio_in_boss_fight = false;
        /// <summary>
        /// Set when a fight ends outside a refight; died_recently_counter then counts fixed updates
        /// until the next rush boss is started.
        /// </summary>
        bool died_recently = false;
        int died_recently_counter = -1;

        // Save editor
        int attackUpgrades = 0;
        /// <summary>
        /// Pending-edit flags: DrawMenu raises them when a slider changes and the fixed-update hook
        /// writes the new value into the save and lowers them.
        /// </summary>
        bool updateAttackUpgrades = false;
        int extraCoatings = 0;
        bool updateExtraCoatings = false;
        int trinketSlots = 0;
        bool updateTrinketSlots = false;
        /// <summary>
        /// Holds the unlock name without its "UNLOCK:" prefix; empty means no unlock edit is
        /// pending.
        /// </summary>
        string updateUnlock = "";
        /// <summary>
        /// These booleans are bound to the checkboxes by pointer and also decide, in the
        /// fixed-update hook, whether the pending unlock is given or removed.
        /// </summary>
        bool hasSlash = false;
        bool hasHairpin = false;
        bool hasHarvester = false;
        bool hasDodge = false;
        bool hasGlide = false;
        bool hasStriders = false;
        bool hasSlingshot = false;
        bool hasFlowingSteps = false;

        public override void Initialize()
        {
            // Hooks are attached before options are registered; the handlers read the options
            // through null-conditional access and fall back (no toggle, a 10-unit wait, options
            // treated as off) while they are still null.
            Hooks();
            ConnectMenus();
        }

        public void Hooks()
        {
            On.MioGame.GlobalFunctions.engine.On_gui.gui_render.Prefix += Gui_render_Prefix;
            On.MioGame.GlobalFunctions.game.On_boss.default_boss_health_bar.Prefix += Boss_health_bar_prefix;
            On.MioGame.On_Game.fixed_update.Prefix += Fixed_update_Prefix;
            On.MioGame.On_Game.update_camera.Prefix += Update_cam_prefix;
            On.MioGame.On_Game.load_save.Suffix += Load_save_suffix;
            LogMessage("Connected hooks");
        }

        public void ConnectMenus()
        {
            // Static, so the page reference is shared by every instance of the mod class.
            modPage = ModMenu.RegisterMod(this, "Boss Refight Mod", "Boss Refight Mod Options");
            close_menu_option = modPage.RegisterToggle("close_menu", "Close Menu", true, "Close the menu after starting a boss");
            health_info_option = modPage.RegisterToggle("health_info", "Show boss health info", false, "Show detailed information about a boss' health in the menu");
            heal_start_option = modPage.RegisterToggle("heal_start", "Heal before fights", false, "Heals you before starting a boss");
            menu_keybind = modPage.RegisterKeybind("menu_keybind", "Boss fight menu", Key.KEY_MINUS, 0, 0, "Button to open the menu", true);
            wait_time_option = modPage.RegisterNumber("wait_time", "Wait time between bosses", 0, 10, 1, 2, "How long to wait after beating a boss to move on to the next boss during boss rush");

            LogMessage("Registered options");
        }

        /// <summary>
        /// Seeds the save-editor fields from the just-loaded save so the sliders and checkboxes
        /// open showing the save's values; GetFlagCount yields -1 when the extra-shields flag is
        /// not acquired.
        /// </summary>
        void Load_save_suffix(Game* game)
        {
            LogMessage("Load save prefix");
            attackUpgrades = GetFlagTypeCount(game, "ATTACK_POWER", 5);
            LogMessage($"{attackUpgrades} attack upgrades");
            extraCoatings = GetFlagCount(game, "RESOURCE:EXTRA_SHIELDS");
            LogMessage($"{extraCoatings} eaxtra coatings");
            trinketSlots = GetFlagTypeCount(game, "TRINKET_SLOT_UPGRADE", 7);
            hasSlash = HasFlag(game, "UNLOCK:SLASH");
            hasHairpin = HasFlag(game, "UNLOCK:HOOK");
            hasHarvester = HasFlag(game, "UNLOCK:HIT_RECHARGE");
            hasDodge = HasFlag(game, "UNLOCK:BLOCK");
            hasGlide = HasFlag(game, "UNLOCK:GLIDE");
            hasStriders = HasFlag(game, "UNLOCK:SPIDER");
            hasSlingshot = HasFlag(game, "UNLOCK:ORB_SHOOT");
            hasFlowingSteps = HasFlag(game, "UNLOCK:SPIDER_GOO");
        }

        /// <summary>
        /// Overrides the camera only while a refight is past step 0, i.e. after boss_camera_pos has
        /// been computed and until step 3 resets the request.
        /// </summary>
        void Update_cam_prefix(Game* game)
        {
            if (Boss_refight_step > 0 && Boss_refight_request != "")
            {
                game->game_cam.position = boss_camera_pos;
            }
        }

        private void Gui_render_Prefix()
        {
            try
            {
                // Runs before the open check so the cursor is also hidden on the first frame after
                // the menu closes.
                UpdateCursor();
                if (!_isOpen) return;

                var gui_disabled = Functions.ImGui__is_gui_disabled();
                // The menu is drawn even when the game has the GUI disabled; it is enabled for
                // this call and the disabled state is put back in the finally block.
                if (gui_disabled) Functions.ImGui__enable_gui();

                try
                {
                    if (_isOpen) DrawMenu();
                }
                finally
                {
                    if (gui_disabled) Functions.ImGui__disable_gui();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so a drawing failure does not escape the game's
                // render call; the menu then simply draws again next frame.
                LogMessage("[gui] draw error: " + e);
            }
        }

        /// <summary>
        /// Copies the boss's health into fields for the menu; the previous cur_health is compared
        /// before it is overwritten, so the order of the assignments below matters.
        /// </summary>
        void Boss_health_bar_prefix(TNode_Boss_fight_node bf, Boss_analyzer_state* s)
        {
            Val_ref bossNode = bf.d->boss_node->data;
            Boss* boss = (Boss*)bossNode.mem;
            boss_name = Util.MioStringToString(*bossNode.struct_name());
            // Example: stored 100 and new 92.5 give change 7.5, which becomes last_hit_amount;
            // because of Math.Abs a rise in health also counts, and changes of 0.1 or less are
            // ignored.
            float change = Math.Abs(boss_cur_health - boss->health.rt.cur_health);
            if (change > 0.1)
            {
                last_hit_amount = change;
            }
            boss_max_health = boss->health.max_health;
            boss_init_max_health = boss->health.initial_max_health;
            boss_cur_health = boss->health.rt.cur_health;
            boss_decay_health = boss->health.decayed_health;
        }

        /// <summary>
        /// Increments first, so from -1 it requests entry 0; past the end it returns false and
        /// leaves the index at Length for the caller to reset.
        /// </summary>
        bool Start_next_boss_rush_boss()
        {
            Current_boss_index++;
            if (Current_boss_index < Current_boss_rush_order.Length)
            {
                RequestBoss(Current_boss_rush_order[Current_boss_index]);
                return true;
            }
            return false;
        }

        void Fixed_update_Prefix(Game* __this)
        {
            PollToggle();

            // Runs before the Nexus teleport and rush checks, so a refight step requested in the
            // same tick advances first.
            Handle_boss_refight(__this);

            if (Nexus_teleport)
            {
                // The new camera position is derived from the current camera before the player is
                // moved, keeping the camera's offset from the player's initial position.
                var new_camera_pos = New_camera_pos(__this->game_cam.position, __this->mio.loco.initial_position, -1388.7153f, 1551.1289f);
                __this->mio.move_to(new Vec_float_3()
                {
                    Base = new _vec_storage_float_3()
                    {
                        x = -1388.7153f,
                        y = 1551.1289f,
                        z = 0f
                    }
                });
                __this->game_cam.position = new_camera_pos;
                Nexus_teleport = false;
            }

            // Starting a rush in the menu only sets Started_boss_rush; the first boss is requested
            // here on the next fixed update, while the index is still -1.
            if (Started_boss_rush && Current_boss_index == -1)
            {
                Start_next_boss_rush_boss();
            }

            // Falling edge of the in-fight flag: true last tick, false now, and no refight in
            // progress, since the refight's own moves can leave a fight.
            if (!__this->mio_in_boss_fight && mio_in_boss_fight && Boss_refight_step == -1)
            {
                died_recently = true;
                died_recently_counter = 0;
            }
            mio_in_boss_fight = __this->mio_in_boss_fight;

            // The wait is Value × 60 fixed-update calls (600 when the option is missing). Example:
            // Value 2 gives 120, so the counter runs 0→120 and the next boss is requested on the
            // call that reaches 120; Value 0 advances on the first call.
            if (died_recently && died_recently_counter <= (wait_time_option?.Value ?? 10) * 60)
            {
                died_recently_counter++;
                if (died_recently_counter >= (wait_time_option?.Value ?? 10) * 60)
                {
                    died_recently = false;
                    died_recently_counter = -1;
                    // Only an active rush advances; an ended fight with no rush just clears the
                    // timer. When the order is exhausted the rush is ended and the index reset to
                    // -1.
                    if (Started_boss_rush && Current_boss_index >= 0)
                    {
                        if (!Start_next_boss_rush_boss())
                        {
                            Started_boss_rush = false;
                            Current_boss_index = -1;
                        }
                    }
                }
            }

            // Save edits queued by the GUI are applied here, in the game's fixed update, rather
            // than inside the render hook.
            if (updateAttackUpgrades)
            {
                updateAttackUpgrades = false;
                SetFlagTypeCount(__this, "ATTACK_POWER", attackUpgrades, 5);
            }
            if (updateExtraCoatings)
            {
                updateExtraCoatings = false;
                SetFlagCount(__this, "RESOURCE:EXTRA_SHIELDS", extraCoatings);
            }
            if (updateTrinketSlots)
            {
                updateTrinketSlots = false;
                SetFlagTypeCount(__this, "TRINKET_SLOT_UPGRADE", trinketSlots, 7);
            }
            // The switch reads the checkbox field that matches the pending name; an unmatched name
            // leaves setUnlock false, so the flag would be removed.
            if (updateUnlock != "")
            {
                bool setUnlock = false;
                switch (updateUnlock)
                {
                    case "SLASH":
                        setUnlock = hasSlash;
                        break;
                    case "HOOK":
                        setUnlock = hasHairpin;
                        break;
                    case "HIT_RECHARGE":
                        setUnlock = hasHarvester;
                        break;
                    case "BLOCK":
                        setUnlock = hasDodge;
                        break;
                    case "GLIDE":
                        setUnlock = hasGlide;
                        break;
                    case "SPIDER":
                        setUnlock = hasStriders;
                        break;
                    case "ORB_SHOOT":
                        setUnlock = hasSlingshot;
                        break;
                    case "SPIDER_GOO":
                        setUnlock = hasFlowingSteps;
                        break;
                }
                if (setUnlock)
                {
                    GiveFlag(__this, "UNLOCK:" + updateUnlock);
                }
                else
                {
                    RemoveFlag(__this, "UNLOCK:" + updateUnlock);
                }
                // Cleared after applying so the edit runs once per checkbox change.
                updateUnlock = "";
            }
        }

        /// <summary>
        /// Edge-triggered toggle: the menu flips only on a call where WasPressed is true and was
        /// false on the previous call; a null keybind reads as not pressed.
        /// </summary>
        private void PollToggle()
        {
            bool down = menu_keybind?.WasPressed == true;
            if (!_pollPrimed)
            {
                _pollPrimed = true;
                _keybindWasDown = down;
                return;
            }

            if (down && !_keybindWasDown)
                _isOpen = !_isOpen;
            _keybindWasDown = down;
        }

        /// <summary>
        /// Shows the mouse cursor while the menu is open and hides it otherwise; failures are
        /// logged so they do not stop the menu from drawing.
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

        /// <summary>
        /// Draws the menu window; buttons only change request fields, and the window's open state
        /// is kept in a local that is copied back to _isOpen at the end.
        /// </summary>
        private unsafe void DrawMenu()
        {
            var window_pos = new ImVec2()
            {
                x = 12f,
                y = 12f,
            };
            var window_pivot = new ImVec2()
            {
                x = 0,
                y = 0,
            };
            var window_size = new ImVec2()
            {
                x = 150,
                y = 700,
            };

            // FirstUseEver applies position and size only the first time, so the player can move
            // and resize the window afterwards.
            Functions.ImGui__SetNextWindowPos(&window_pos, Cond_FirstUseEver, &window_pivot);
            Functions.ImGui__SetNextWindowSize(&window_size, Cond_FirstUseEver);
            // Cond_Always forces the window uncollapsed every frame.
            Functions.ImGui__SetNextWindowCollapsed(false, Cond_Always);
            Functions.ImGui__SetNextWindowBgAlpha(0.92f);

            // The UTF-8 bytes are pinned so ImGui can read them as a NUL-terminated C string for
            // the duration of the Begin call.
            fixed (byte* title = Utf8("Boss Fights"))
            {
                // Passing the local's address lets ImGui clear it when the title-bar close button
                // is used; buttons below also set it to false.
                var open = _isOpen;
                if (Functions.ImGui__Begin((sbyte*)title, &open, WindowFlags_NoDocking))
                {
                    Functions.ImGui__Separator();
                    if (health_info_option?.Value == true)
                    {
                        Text("Boss health: " + boss_name);
                        Text($"Current/max: {boss_cur_health:f2}/{boss_max_health:f2}");
                        Text($"Decayed: {boss_decay_health:f2}");
                        Text($"Original max: {boss_init_max_health:f2}");
                        Text($"Last hit damage: {last_hit_amount:f2}");
                        Functions.ImGui__Separator();
                    }
                    if (!Started_boss_rush)
                    {
                        // Single-boss buttons are hidden during a rush so a manual refight cannot
                        // be started in the middle of it.
                        foreach (var entry in Boss_Locations)
                        {
                            // AddBossButton returns false when its button was clicked, which is
                            // when the menu may close.
                            if (!AddBossButton(entry.Key))
                            {
                                if (close_menu_option?.Value == true)
                                    open = false;
                            }
                        }
                        Functions.ImGui__Separator();
                    }
                    
                    Text("Boss rush");
                    if (!Started_boss_rush)
                    {
                        // The index stays -1 here; the fixed-update hook notices the rush and
                        // requests the first entry.
                        if (Button("Start boss rush", 120))
                        {
                            Started_boss_rush = true;
                            Current_boss_rush_order = (string[])Default_boss_rush_order.Clone();
                            if (close_menu_option?.Value == true)
                                open = false;
                        }
                        if (Button("Start random boss rush", 120))
                        {
                            Started_boss_rush = true;
                            Current_boss_rush_order = (string[])Default_boss_rush_order.Clone();
                            Random.Shared.Shuffle(Current_boss_rush_order);
                            // Checkpoints at either end are dropped after the shuffle. Example:
                            // [Checkpoint, Egis, …, Vlad, Checkpoint] loses both ends, so the rush
                            // starts and ends with a boss.
                            while (Current_boss_rush_order[^1] == "Checkpoint")
                                Current_boss_rush_order = Current_boss_rush_order[..^1];
                            while (Current_boss_rush_order[0] == "Checkpoint")
                                Current_boss_rush_order = Current_boss_rush_order[1..];
                            if (close_menu_option?.Value == true)
                                open = false;
                        }
                    }
                    if (Started_boss_rush && Current_boss_index != -1)
                    {
                        Text("Current Boss:");
                        Text(Current_boss_rush_order[Current_boss_index]);
                        // "Start next boss" appears only when the rush is paused on a checkpoint
                        // that is not the final entry.
                        if (Current_boss_index < Current_boss_rush_order.Length - 1 && Current_boss_rush_order[Current_boss_index] == "Checkpoint")
                        {
                            if (Button("Start next boss", 120))
                            {
                                Start_next_boss_rush_boss();
                                if (close_menu_option?.Value == true)
                                    open = false;
                            }
                        }

                        // Clearing died_recently cancels a pending automatic advance so the
                        // restarted fight is not skipped.
                        if (Button("Restart current boss", 120))
                        {
                            died_recently = false;
                            RequestBoss(Current_boss_rush_order[Current_boss_index]);
                            if (close_menu_option?.Value == true)
                                open = false;
                        }

                        if (Button("End boss rush", 120))
                        {
                            Started_boss_rush = false;
                            Current_boss_index = -1;
                        }
                    }
                    Functions.ImGui__Separator();
                    if (!Started_boss_rush)
                    {
                        // The save editor is only offered outside a rush; the edits are queued
                        // through the update flags and applied in the fixed-update hook.
                        if (TreeNode("Save editor"))
                        {
                            // The field is pinned because ImGui writes the new slider value
                            // straight through the pointer during the call.
                            fixed (int* attackUpgradesPtr = &attackUpgrades)
                                if (Slider("Attack Upgrades", attackUpgradesPtr, 0, 5))
                                    updateAttackUpgrades = true;
                            fixed (int* extraCoatingsPtr = &extraCoatings)
                                if (Slider("Extra Coatings", extraCoatingsPtr, 0, 6))
                                    updateExtraCoatings = true;
                            fixed (int* trinketSlotsPtr = &trinketSlots)
                                if (Slider("Mod Extensions", trinketSlotsPtr, 0, 7))
                                    updateTrinketSlots = true;

                            // Checkbox flips hasSlash in place; updateUnlock records which unlock
                            // the fixed-update hook must give or remove.
                            fixed (bool* hasSlashPtr = &hasSlash)
                                if (Checkbox("Slash", hasSlashPtr))
                                    updateUnlock = "SLASH";
                            fixed (bool* hasHairpinPtr = &hasHairpin)
                                if (Checkbox("Hairpin", hasHairpinPtr))
                                    updateUnlock = "HOOK";
                            fixed (bool* hasHarvesterPtr = &hasHarvester)
                                if (Checkbox("Harvester", hasHarvesterPtr))
                                    updateUnlock = "HIT_RECHARGE";
                            fixed (bool* hasDodgePtr = &hasDodge)
                                if (Checkbox("Dodge", hasDodgePtr))
                                    updateUnlock = "BLOCK";
                            fixed (bool* hasGlidePtr = &hasGlide)
                                if (Checkbox("Glide", hasGlidePtr))
                                    updateUnlock = "GLIDE";
                            fixed (bool* hasStridersPtr = &hasStriders)
                                if (Checkbox("Striders", hasStridersPtr))
                                    updateUnlock = "SPIDER";
                            fixed (bool* hasSlingshotPtr = &hasSlingshot)
                                if (Checkbox("Slingshot", hasSlingshotPtr))
                                    updateUnlock = "ORB_SHOOT";
                            fixed (bool* hasFlowingStepsPtr = &hasFlowingSteps)
                                if (Checkbox("Flowing Steps", hasFlowingStepsPtr))
                                    updateUnlock = "SPIDER_GOO";
                            
                            Functions.ImGui__TreePop();
                        }
                    }
                    Functions.ImGui__Separator();
                    // Only sets the request; the move happens in the fixed-update hook.
                    if (Button("Return to Nexus", 120))
                        Nexus_teleport = true;
                    if (Button("Close", 120))
                        open = false;
                }
                // Called whether or not Begin returned true, as ImGui requires a matching End for
                // every Begin.
                Functions.ImGui__End();


                // Applies closes from the title bar, the Close button or the close-after-start
                // option; when it becomes false, the next frame's UpdateCursor hides the cursor.
                _isOpen = open;
            }
        }

        /// <summary>
        /// A "Checkpoint" entry teleports the player and reopens the menu so the rush waits for
        /// "Start next boss"; any other name arms the refight at step 0.
        /// </summary>
        void RequestBoss(string name)
        {
            if (name == "Checkpoint")
            {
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
        /// Returns false when the button was clicked and the boss requested, true otherwise.
        /// </summary>
        private bool AddBossButton(string name)
        {
            if (Button(name, 120))
            {
                RequestBoss(name);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shifts the camera by the target's offset from the player's initial position. Example:
        /// camera (10, 20), initial position (4, 5), target (-1441, 1703) gives (-1435, 1718); z is
        /// kept from the camera.
        /// </summary>
        private static Vec_float_3 New_camera_pos(Vec_float_3 initial_camera_pos, Vec_float_3 initial_pos, float x, float y)
        {
            float new_camera_x = initial_camera_pos.x - initial_pos.x + x;
            float new_camera_y = initial_camera_pos.y - initial_pos.y + y;
            return new Vec_float_3()
            {
                Base = new _vec_storage_float_3()
                {
                    x = new_camera_x,
                    y = new_camera_y,
                    z = initial_camera_pos.z,
                }
            };
        }

        /// <summary>
        /// Advances the refight request one step per fixed update: step 0 moves the player away and
        /// fixes the camera target, step 1 clears the boss's save flag and related state, step 2
        /// repeats some of it for two bosses, and step 3 places the player at the boss and ends the
        /// request.
        /// </summary>
        void Handle_boss_refight(Game* game)
        {
            ref var mio = ref game->mio;
            if (Boss_refight_step != -1 && Boss_refight_request != "")
            {
                // An unknown name, such as a mistyped entry, yields null and falls through to the
                // log-and-reset branch below.
                var boss_locations_entry = Boss_Locations.GetValueOrDefault(Boss_refight_request);
                if (boss_locations_entry != null)
                {
                    var name = Boss_refight_request;
                    var entry_x = boss_locations_entry.x;
                    var entry_y = boss_locations_entry.y;
                    var entry_flag = boss_locations_entry.flag;

                    // The camera target is computed from the player's current camera and initial
                    // position before any move, and it is held by Update_cam_prefix through the
                    // following steps.
                    if (Boss_refight_step == 0)
                    {
                        boss_camera_pos = New_camera_pos(game->game_cam.position, game->mio.loco.initial_position, entry_x, entry_y);
                        // These two bosses are first moved to a separate fixed point; every other
                        // boss starts from the default (zeroed) vector.
                        if (name == "Debby" || name == "AnRa")
                        {
                            mio.move_to(new Vec_float_3()
                            {
                                Base = new _vec_storage_float_3()
                                {
                                    x = -134f,
                                    y = 2454f,
                                    z = 0f,
                                }
                            });
                        }
                        else
                        {
                            mio.move_to(new Vec_float_3());
                        }
                        Boss_refight_step = 1;
                    }
                    else if (Boss_refight_step == 1)
                    {
                        // Clearing the Acquired bit on the boss's save flag is what lets its fight
                        // be entered again.
                        RemoveFlag(game, entry_flag);
                        if (name == "Debby")
                        {
                            game->save.plotpoints.mel.quest = Plotpoints.Mel.Quest.Inactive;
                            game->save.plotpoints.mel.rambo_awoken = false;
                        }
                        if (name == "AnRa")
                        {
                            RemoveFlag(game, "VOICE:HALYN");
                        }
                        // For these two bosses the same voice flag that AnRa's refight clears is
                        // acquired instead.
                        if (name == "Ati" || name == "Shii")
                        {
                            var halynVoiceFlag = Util.StringToMioString("VOICE:HALYN");
                            game->save.acquire(&halynVoiceFlag);
                        }
                        Boss_refight_step = 2;
                    }
                    else if (Boss_refight_step == 2)
                    {
                        // The plot-point and voice-flag resets are repeated one update after step
                        // 1, and only these two bosses get the extra move to the default vector
                        // here.
                        if (name == "Debby")
                        {
                            game->save.plotpoints.mel.quest = Plotpoints.Mel.Quest.Inactive;
                            game->save.plotpoints.mel.rambo_awoken = false;
                        }
                        if (name == "AnRa")
                        {
                            RemoveFlag(game, "VOICE:HALYN");
                        }
                        if (name == "Debby" || name == "AnRa")
                        {
                            mio.move_to(new Vec_float_3());
                        }
                        Boss_refight_step = 3;
                    }
                    else if (Boss_refight_step == 3)
                    {
                        // Moves the player to the BossInfo coordinates and ends the sequence;
                        // healing, if enabled, happens after the move.
                        mio.move_to(new Vec_float_3()
                        {
                            Base = new _vec_storage_float_3()
                            {
                                x = entry_x,
                                y = entry_y,
                                z = 0f,
                            }
                        });
                        if (heal_start_option?.Value == true)
                        {
                            mio.life.health_points = mio.life.max_health_points;
                        }
                        // Resetting both fields stops the camera pin and lets new requests in.
                        Boss_refight_step = -1;
                        Boss_refight_request = "";
                    }
                }
                else
                {
                    // Clearing the request here keeps the failed name from being retried on every
                    // fixed update.
                    LogMessage("Failed to find boss '" + Boss_refight_request + "'");
                    Boss_refight_step = -1;
                    Boss_refight_request = "";
                }
            }
        }

        /// <summary>
        /// Marks the named save flag as acquired through the save's acquire call.
        /// </summary>
        static void GiveFlag(Game* game, string flag)
        {
            var mioFlag = Util.StringToMioString(flag);
            game->save.acquire(&mioFlag);
        }

        /// <summary>
        /// Clears only the Acquired bit and leaves the entry, its count and other bits in place; a
        /// flag with no entry is left alone.
        /// </summary>
        static void RemoveFlag(Game* game, string flag)
        {
            var mioFlag = Util.StringToMioString(flag);
            var entry = game->save.peek(&mioFlag);
            if (entry != null)
            {
                entry->flags &= ~Save_entry.Flags.Acquired;
            }
        }

        /// <summary>
        /// True only when the entry exists and has the Acquired bit set.
        /// </summary>
        static bool HasFlag(Game* game, string flag)
        {
            var mioFlag = Util.StringToMioString(flag);
            var entry = game->save.peek(&mioFlag);
            return entry != null && entry->flags.HasFlag(Save_entry.Flags.Acquired);
        }

        /// <summary>
        /// Returns the entry's count when the flag is acquired and -1 when it is missing or not
        /// acquired.
        /// </summary>
        static int GetFlagCount(Game* game, string flag)
        {
            var mioFlag = Util.StringToMioString(flag);
            var entry = game->save.peek(&mioFlag);
            if (entry != null && entry->flags.HasFlag(Save_entry.Flags.Acquired))
            {
                return entry->count;
            }
            return -1;
        }

        /// <summary>
        /// A missing or unacquired flag is acquired first and peeked again so the count is written
        /// to the now-existing entry.
        /// </summary>
        static void SetFlagCount(Game* game, string flag, int count)
        {
            var mioFlag = Util.StringToMioString(flag);
            var entry = game->save.peek(&mioFlag);
            if (entry == null || !entry->flags.HasFlag(Save_entry.Flags.Acquired))
            {
                GiveFlag(game, flag);
                entry = game->save.peek(&mioFlag);
            }
            entry->count = count;
        }

        /// <summary>
        /// Treats "TYPE:0" to "TYPE:max-1" as a row of flags. Example: newCount 3, maxCount 5
        /// acquires ATTACK_POWER:0 to :2 and clears :3 and :4.
        /// </summary>
        static void SetFlagTypeCount(Game* game, string flagType, int newCount, int maxCount)
        {
            for (int i = 0; i < maxCount; i++)
            {
                var currentFlag = flagType + ':' + i;
                if (i < newCount)
                {
                    var mioFlag = Util.StringToMioString(currentFlag);
                    game->save.acquire(&mioFlag);
                }
                else
                {
                    RemoveFlag(game, currentFlag);
                }
            }
        }

        /// <summary>
        /// Counts acquired flags among "TYPE:0" to "TYPE:max-1" whatever their positions; e.g. only
        /// :0 and :3 acquired gives 2.
        /// </summary>
        static int GetFlagTypeCount(Game* game, string flagType, int maxCount)
        {
            int count = 0;
            for (int i = 0; i < maxCount; i++)
            {
                var currentFlag = flagType + ':' + i;
                if (HasFlag(game, currentFlag))
                {
                    count += 1;
                }
            }
            return count;
        }

        /// <summary>
        /// Turns a managed string into the NUL-terminated UTF-8 bytes the ImGui calls expect.
        /// </summary>
        static byte[] Utf8(string s)
        {
            // The extra byte is never written and stays zero from array allocation, so it is the
            // terminator.
            var bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }

        /// <summary>
        /// A height of 0 lets ImGui choose the button height; returns true on the frame the button
        /// is clicked.
        /// </summary>
        static unsafe bool Button(string label, float width)
        {
            var size = new ImVec2 { x = width, y = 0f };
            fixed (byte* p = Utf8(label))
                return Functions.ImGui__Button((sbyte*)p, &size);
        }

        /// <summary>
        /// Passing null as the end pointer makes ImGui read the text up to its NUL terminator.
        /// </summary>
        static unsafe void Text(string s)
        {
            fixed (byte* p = Utf8(s))
                Functions.ImGui__TextUnformatted((sbyte*)p, null);
        }

        /// <summary>
        /// The label is drawn as separate text above; the "##" prefix hides the slider's own label
        /// while keeping it as its ID. Returns true when the value changed.
        /// </summary>
        unsafe bool Slider(string label, int* val, int min, int max)
        {
            Text(label + ":");
            fixed (byte* p = Utf8("##" + label))
                return Functions.ImGui__SliderInt((sbyte*)p, val, min, max, null, ImGuiSliderFlags_NoInput | ImGuiSliderFlags_ClampOnInput | ImGuiSliderFlags_ClampZeroRange);
        }

        /// <summary>
        /// Returns true on the frame the box is toggled, after ImGui has already flipped *val.
        /// </summary>
        unsafe bool Checkbox(string label, bool* val)
        {
            fixed (byte* p = Utf8(label))
                return Functions.ImGui__Checkbox((sbyte*)p, val);
        }

        /// <summary>
        /// When this returns true the caller must call TreePop, as DrawMenu does inside its if
        /// block.
        /// </summary>
        unsafe bool TreeNode(string label)
        {
            fixed (byte* p = Utf8(label))
                return Functions.ImGui__TreeNode((sbyte*)p);
        }
    }

    /// <summary>
    /// Position the player is moved to for the fight and the save flag cleared to re-enable it.
    /// </summary>
    record BossInfo(float x, float y, string flag) { }
}
