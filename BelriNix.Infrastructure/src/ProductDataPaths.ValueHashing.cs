using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BelriNix.Infrastructure;

public static partial class ProductDataPaths
{
    /// <summary>
    /// Hashes one SQLite value as a type tag followed by its length-prefixed bytes, so values of
    /// different types or lengths can never produce the same stream.
    /// </summary>
    private static void AppendValue(IncrementalHash hash, object value)
    {
        switch (value)
        {
            case null or DBNull:
                AppendBoundary(hash, 0x00);
                break;
            case long integer:
                AppendBoundary(hash, 0x01);
                AppendBytes(hash, BitConverter.GetBytes(integer));
                break;
            case double real:
                AppendBoundary(hash, 0x02);
                AppendBytes(hash, BitConverter.GetBytes(real));
                break;
            case string text:
                AppendBoundary(hash, 0x03);
                AppendBytes(hash, Encoding.UTF8.GetBytes(text));
                break;
            case byte[] blob:
                AppendBoundary(hash, 0x04);
                AppendBytes(hash, blob);
                break;
            default:
                AppendBoundary(hash, 0x05);
                AppendBytes(hash, Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""));
                break;
        }
    }
}
