// Plain stand-in for the game's global functions and its ImGui (a host program and a renderer, not rebuilt here).
// Nothing is rendered: the lines drawn in the last frame are kept for a host to print, and a host queues clicks on
// labels and slider values by id for the next frame, as a player's mouse would.
using System.Runtime.InteropServices;

namespace MioGame.GlobalFunctions
{
    public static unsafe class Functions
    {
        static bool gui_disabled;
        static List<string> drawing = new();
        public static readonly HashSet<string> open_tree_nodes = new();

        public static List<string> last_frame = new();
        public static readonly HashSet<string> queued_clicks = new();
        public static readonly Dictionary<string, int> queued_slides = new();

        // Starts an ImGui frame; the end returns the queued clicks and slides that matched nothing drawn.
        internal static void new_frame() => drawing = new();

        internal static List<string> end_frame()
        {
            last_frame = drawing;
            var unmatched = queued_clicks.Concat(queued_slides.Keys).ToList();
            queued_clicks.Clear();
            queued_slides.Clear();
            return unmatched;
        }

        public static bool ImGui__is_gui_disabled() => gui_disabled;
        public static void ImGui__enable_gui() => gui_disabled = false;
        public static void ImGui__disable_gui() => gui_disabled = true;

        public static void ImGui__SetNextWindowPos(ImVec2* pos, int cond, ImVec2* pivot) { }
        public static void ImGui__SetNextWindowSize(ImVec2* size, int cond) { }
        public static void ImGui__SetNextWindowCollapsed(bool collapsed, int cond) { }
        public static void ImGui__SetNextWindowBgAlpha(float alpha) { }
        public static void ImGui__End() { }
        public static void ImGui__TreePop() { }

        public static bool ImGui__Begin(sbyte* name, bool* p_open, int flags)
        {
            if (Draw(name, out var label) is not { } line) return false;
            line.Add(label);
            if (Clicked(label) && p_open != null) *p_open = false;
            return true;
        }

        public static void ImGui__Separator() => Draw(null, out _)?.Add("---");

        public static void ImGui__TextUnformatted(sbyte* text, sbyte* text_end) => Draw(text, out var s)?.Add(s);

        public static bool ImGui__Button(sbyte* label, ImVec2* size)
        {
            if (Draw(label, out var id) is not { } line) return false;
            line.Add($"[{Shown(id)}]");
            return Clicked(id);
        }

        public static bool ImGui__Checkbox(sbyte* label, bool* v)
        {
            if (Draw(label, out var id) is not { } line) return false;
            var clicked = Clicked(id);
            if (clicked) *v = !*v;
            line.Add((*v ? "[x] " : "[ ] ") + Shown(id));
            return clicked;
        }

        public static bool ImGui__TreeNode(sbyte* label)
        {
            if (Draw(label, out var id) is not { } line) return false;
            if (Clicked(id) && !open_tree_nodes.Remove(id)) open_tree_nodes.Add(id);
            line.Add("> " + Shown(id));
            return open_tree_nodes.Contains(id);
        }

        public static bool ImGui__SliderInt(sbyte* label, int* v, int v_min, int v_max, sbyte* format, int flags)
        {
            if (Draw(label, out var id) is not { } line) return false;
            var changed = queued_slides.Remove(id, out var value);
            if (changed) *v = Math.Clamp(value, v_min, v_max);
            line.Add($"<{id} {*v}>");
            return changed;
        }

        // The list to draw into (null while the game's GUI is off) and the label as a string.
        static List<string> Draw(sbyte* label, out string text)
        {
            text = label == null ? null : Marshal.PtrToStringUTF8((nint)label);
            return gui_disabled ? null : drawing;
        }

        // A label's text after "##" is part of its id but not shown.
        static string Shown(string id) => id.Split("##")[0];

        static bool Clicked(string id) => queued_clicks.Remove(Shown(id)) | queued_clicks.Remove(id);
    }
}

namespace MioGame.GlobalFunctions.engine
{
    public static class gui
    {
        public static bool mouse_cursor_shown;
        public static List<string> unmatched = new();

        public static void toggle_mouse_cursor(bool show) => mouse_cursor_shown = show;

        // The game's GUI render: one ImGui frame, in which the hooks draw.
        public static void gui_render()
        {
            Functions.new_frame();
            On.MioGame.GlobalFunctions.engine.On_gui.gui_render.Prefix?.Invoke();
            unmatched = Functions.end_frame();
        }
    }
}

namespace MioGame.GlobalFunctions.game
{
    public static unsafe class boss
    {
        public static void default_boss_health_bar(TNode_Boss_fight_node bf, Boss_analyzer_state* s)
        {
            On.MioGame.GlobalFunctions.game.On_boss.default_boss_health_bar.Prefix?.Invoke(bf, s);
        }
    }
}
