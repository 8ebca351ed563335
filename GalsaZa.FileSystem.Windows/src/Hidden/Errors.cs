// Hidden error texts of the engine. The text of each accessor is hidden from a reader and is
// not written here: by the owner's rule each accessor returns its own name (see DESIGN.md).
namespace GalsaZa.FileSystem.Windows
{
    internal static class Errors
    {
        public static string E449() => nameof(E449);
        public static string E511() => nameof(E511);
        public static string E525() => nameof(E525);
        public static string E526() => nameof(E526);
        public static string E527() => nameof(E527);
        public static string E533() => nameof(E533);
        public static string E534() => nameof(E534);
        public static string E535() => nameof(E535);
        public static string E536() => nameof(E536);
    }
}
