// Hidden build date of the licence check. Its text is hidden from a reader and is not written
// here: by the owner's rule the accessor returns its own name (see DESIGN.md).
namespace A
{
    internal static class A
    {
        public static string au => nameof(au);
    }
}
