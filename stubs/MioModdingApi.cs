// Small working replacement for the mod-menu API (outside code that no registry serves): a mod's options page whose
// options keep their values, and conversion between .NET strings and the game's UTF-8 string.
using System.Runtime.InteropServices;
using System.Text;
using MioGame;
using MioModLoader;

namespace MioModdingApi
{
    public static class ModMenu
    {
        static readonly Dictionary<Mod, ModMenuPage> pages = new();

        public static ModMenuPage RegisterMod(Mod mod, string title, string description)
        {
            return pages[mod] = new ModMenuPage { Title = title, Description = description };
        }

        public static ModMenuPage GetPage(Mod mod) => pages.GetValueOrDefault(mod);
    }

    public class ModMenuPage
    {
        public string Title;
        public string Description;
        readonly Dictionary<string, ModOption> options = new();

        public ToggleOption RegisterToggle(string id, string name, bool defaultValue, string description)
        {
            return Add(new ToggleOption { Value = defaultValue }, id, name, description);
        }

        public KeybindOption RegisterKeybind(string id, string name, Key defaultKey, int modifiers, int gamepadButton, string description, bool blocksGameInput)
        {
            return Add(new KeybindOption { Key = defaultKey }, id, name, description);
        }

        public NumberOption RegisterNumber(string id, string name, int min, int max, int step, int defaultValue, string description)
        {
            return Add(new NumberOption(min, max) { Value = defaultValue }, id, name, description);
        }

        public ModOption Find(string id) => options.GetValueOrDefault(id);

        T Add<T>(T option, string id, string name, string description) where T : ModOption
        {
            option.Id = id;
            option.Name = name;
            option.Description = description;
            options[id] = option;
            return option;
        }
    }

    public abstract class ModOption
    {
        public string Id;
        public string Name;
        public string Description;
    }

    public class ToggleOption : ModOption
    {
        public bool Value;
    }

    public class NumberOption(int min, int max) : ModOption
    {
        public readonly int Min = min, Max = max;
        int value;

        public int Value
        {
            get => value;
            set => this.value = Math.Clamp(value, Min, Max);
        }
    }

    public class KeybindOption : ModOption
    {
        public Key Key;

        public bool WasPressed => Keyboard.is_down(Key);
    }

    public static unsafe class Util
    {
        public static MioGame.String StringToMioString(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            var data = (byte*)NativeMemory.Alloc((nuint)bytes.Length + 1);
            bytes.CopyTo(new Span<byte>(data, bytes.Length));
            data[bytes.Length] = 0;
            return new MioGame.String { data = data, length = bytes.Length };
        }

        public static string MioStringToString(MioGame.String s) => Encoding.UTF8.GetString(s.data, s.length);
    }
}
