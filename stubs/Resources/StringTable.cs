// Stand-in for the program's hidden string table: it decodes nothing and
// returns a placeholder naming the offset asked for, "#" and the offset.
namespace Resources
{
    static class StringTable
    {
        internal static string jg(int offset)
        {
            return "#" + offset;
        }
    }
}
