// Plain stand-in for the game engine (a host program, not rebuilt here): the structs the mod reads and writes, kept
// in native memory where the mod holds them by pointer, the game functions it hooks, and one frame step for a host.
using System.Runtime.InteropServices;

namespace MioGame
{
    public enum Key { KEY_MINUS }

    public static class Keyboard
    {
        static readonly HashSet<Key> held = new();

        public static void press(Key key) => held.Add(key);
        public static void release(Key key) => held.Remove(key);
        public static bool is_down(Key key) => held.Contains(key);
    }

    public unsafe struct String
    {
        public byte* data;
        public int length;

        public bool equals(String* other) => new Span<byte>(data, length).SequenceEqual(new Span<byte>(other->data, other->length));
    }

    public struct _vec_storage_float_3
    {
        public float x, y, z;
    }

    public struct Vec_float_3
    {
        public _vec_storage_float_3 Base;

        public float x => Base.x;
        public float y => Base.y;
        public float z => Base.z;
    }

    public struct ImVec2
    {
        public float x, y;
    }

    public struct Loco
    {
        public Vec_float_3 initial_position;
    }

    public struct Life
    {
        public float health_points;
        public float max_health_points;
    }

    public struct Mio
    {
        public Loco loco;
        public Life life;

        public void move_to(Vec_float_3 position) => loco.initial_position = position;
    }

    public struct Game_cam
    {
        public Vec_float_3 position;
    }

    public unsafe struct Save_entry
    {
        public enum Flags { None = 0, Acquired = 1 }

        public String name;
        public Flags flags;
        public int count;
        public Save_entry* next;
    }

    public struct Plotpoints
    {
        public struct Mel
        {
            public enum Quest { Inactive, Active }

            public Quest quest;
            public bool rambo_awoken;
        }

        public Mel mel;
    }

    public unsafe struct Save
    {
        public Save_entry* first;
        public Plotpoints plotpoints;

        public Save_entry* peek(String* flag)
        {
            for (var entry = first; entry != null; entry = entry->next)
                if (entry->name.equals(flag))
                    return entry;
            return null;
        }

        public void acquire(String* flag)
        {
            var entry = peek(flag);
            if (entry == null)
            {
                entry = (Save_entry*)NativeMemory.AllocZeroed((nuint)sizeof(Save_entry));
                entry->name = *flag;
                entry->next = first;
                first = entry;
            }
            entry->flags |= Save_entry.Flags.Acquired;
            entry->count++;
        }
    }

    public struct Boss_health_rt
    {
        public float cur_health;
    }

    public struct Boss_health
    {
        public Boss_health_rt rt;
        public float max_health;
        public float initial_max_health;
        public float decayed_health;
    }

    public struct Boss
    {
        public Boss_health health;
    }

    public unsafe struct Val_ref
    {
        public void* mem;
        public String* name;

        public String* struct_name() => name;
    }

    public struct Val_node
    {
        public Val_ref data;
    }

    public unsafe struct Boss_fight_node
    {
        public Val_node* boss_node;
    }

    public unsafe struct TNode_Boss_fight_node
    {
        public Boss_fight_node* d;

        public Boss* boss => (Boss*)d->boss_node->data.mem;
    }

    public struct Boss_analyzer_state { }

    public unsafe struct Game
    {
        public Mio mio;
        public Game_cam game_cam;
        public Save save;
        public bool mio_in_boss_fight;
        public TNode_Boss_fight_node boss_fight;

        public static Game* create() => (Game*)NativeMemory.AllocZeroed((nuint)sizeof(Game));

        public void fixed_update()
        {
            fixed (Game* self = &this) On.MioGame.On_Game.fixed_update.Prefix?.Invoke(self);
        }

        public void update_camera()
        {
            fixed (Game* self = &this) On.MioGame.On_Game.update_camera.Prefix?.Invoke(self);
        }

        // Loads a save: each line of the file is a flag and an optional count, all held.
        public void load_save(string path)
        {
            save.first = null;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                var flag = MioModdingApi.Util.StringToMioString(parts[0]);
                save.acquire(&flag);
                if (parts.Length > 1) save.peek(&flag)->count = int.Parse(parts[1]);
            }
            fixed (Game* self = &this) On.MioGame.On_Game.load_save.Suffix?.Invoke(self);
        }

        public void begin_boss_fight(string name, float health)
        {
            var boss = (Boss*)NativeMemory.AllocZeroed((nuint)sizeof(Boss));
            boss->health.rt.cur_health = boss->health.max_health = boss->health.initial_max_health = health;
            var node = (Val_node*)NativeMemory.AllocZeroed((nuint)sizeof(Val_node));
            node->data.mem = boss;
            node->data.name = (String*)NativeMemory.Alloc((nuint)sizeof(String));
            *node->data.name = MioModdingApi.Util.StringToMioString(name);
            boss_fight.d = (Boss_fight_node*)NativeMemory.AllocZeroed((nuint)sizeof(Boss_fight_node));
            boss_fight.d->boss_node = node;
            mio_in_boss_fight = true;
        }

        // One frame: fixed update, camera update, the boss health bar while in a boss fight, then the GUI render.
        // A player moved during the fixed update has left the boss arena, which ends a boss fight.
        public void frame()
        {
            var position = mio.loco.initial_position;
            fixed_update();
            if (!position.Equals(mio.loco.initial_position)) mio_in_boss_fight = false;
            update_camera();
            if (mio_in_boss_fight)
            {
                var state = new Boss_analyzer_state();
                GlobalFunctions.game.boss.default_boss_health_bar(boss_fight, &state);
            }
            GlobalFunctions.engine.gui.gui_render();
        }
    }
}
