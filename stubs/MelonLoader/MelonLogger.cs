// Stand-in for MelonLoader's MelonLogger: a mod's logger writes each line to standard output,
// tagged with the mod's name and, for warnings and errors, the level.
namespace MelonLoader;

public static class MelonLogger
{
    public sealed class Instance
    {
        private readonly string _name;

        public Instance(string name) => _name = name;

        public void Msg(string message) => Console.WriteLine($"[{_name}] {message}");

        public void Warning(string message) => Console.WriteLine($"[{_name}] [Warning] {message}");

        public void Error(string message) => Console.WriteLine($"[{_name}] [Error] {message}");
    }
}
