/*
 * Option values that choose the result format, the request body kind and the cookie handling.
 */
namespace Formats
{
    public enum ResultFormat { Text, BinaryArray }
}

namespace Bodies
{
    public enum BodyKind { Text, Buffer, FilePath }
}

namespace Cookies
{
    public enum CookieMode { Default, ManualHeader }
}
