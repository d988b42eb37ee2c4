// Plain stand-in for the hook events of the game's mod loader: each game function of the stand-in game runs the
// handlers added here when it is called.
using MioGame;

namespace On.MioGame
{
    public unsafe delegate void Game_hook(Game* __this);

    public static class On_Game
    {
        public static class fixed_update { public static Game_hook Prefix; }
        public static class update_camera { public static Game_hook Prefix; }
        public static class load_save { public static Game_hook Suffix; }
    }
}

namespace On.MioGame.GlobalFunctions.engine
{
    public static class On_gui
    {
        public static class gui_render { public static Action Prefix; }
    }
}

namespace On.MioGame.GlobalFunctions.game
{
    public unsafe delegate void Boss_health_bar_hook(TNode_Boss_fight_node bf, Boss_analyzer_state* s);

    public static class On_boss
    {
        public static class default_boss_health_bar { public static Boss_health_bar_hook Prefix; }
    }
}
