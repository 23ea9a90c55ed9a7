/*
 * Hashes a path, lowercased with slashes turned into backslashes: multiply-then-XOR per character,
 * then the top three bits are forced to 101.
 */
namespace ManageLegion.Source.Classes.Values.Hashes
{
    public static class CRC64_WD2
    {
        public static ulong Compute(string value)
        {
            string text = value.Replace("/", "\\").ToLower();
            ulong num = 14695981039346656037uL;
            foreach (char c in text)
            {
                num *= 1099511628211uL;
                num ^= c;
            }
            return (num & 0x1FFFFFFFFFFFFFFFL) | 0xA000000000000000u;
        }
    }
}
