/*
 * Decodes bytes 52 to 66 of the array into a 25-character key in five dash-separated groups,
 * overwriting those bytes as it works.
 */
namespace At.Dorsazo.WinSight.Services;

public static class ProductKeyDecoder
{
    public static string Decode(byte[] digitalId)
    {
        var containsN = digitalId[66] / 6 & 1;
        digitalId[66] = (byte)((digitalId[66] & 0xF7) | ((containsN & 2) * 4));
        var productKey = string.Empty;
        var maxDigit = 0;
        for (var i = 24; i >= 0; i--)
        {
            var current = 0;
            // This is long division of the 15 bytes, read as one base-256 number, by 24; the
            // remainder picks the next character from the right.
            for (var j = 14; j >= 0; j--)
            {
                current *= 256;
                current = digitalId[j + 52] + current;
                digitalId[j + 52] = (byte)(current / 24);
                current %= 24;
            }
            var digit = "BCDFGHJKMPQRTVWXY2346789"[current];
            productKey = digit + productKey;
            maxDigit = current;
        }
        if (containsN == 1)
        {
            // Drops the first character and puts N after maxDigit characters, so with 3, "ABCDE…"
            // becomes "BCDNE…".
            productKey = productKey.Substring(1, maxDigit) + "N" + productKey[(maxDigit + 1)..];
        }
        return string.Join('-', productKey[..5], productKey[5..10], productKey[10..15], productKey[15..20], productKey[20..25]);
    }
}
