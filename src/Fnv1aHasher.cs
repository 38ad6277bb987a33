/*
 * Hashes a string to 32 bits, FNV-1a style, over its UTF-16 chars rather than bytes.
 */
namespace Hashing
{
    internal sealed class Fnv1aHasher
    {
        internal static uint ComputeHash(string k)
        {
            uint hash = default(uint);
            // Null yields zero, while an empty string returns the starting value unchanged.
            if(k != null) {
                hash = 2166136261;

                for(int i = 0; i < k.Length; i++)
                {
                    // The product wraps modulo 2^32 unless checked arithmetic is enabled.
                    hash = (k[i] ^ hash) * 16777619;
                }
            }

            return hash;
        }
    }
}
