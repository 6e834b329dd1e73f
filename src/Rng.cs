/*
 * A deterministic xorshift64 generator seeded from an int, with helpers for floats, ranges, ints,
 * odds and signs, plus Fork for sub-streams and an FNV-1a style string hash.
 */
namespace SkyfallIsles
{
    /// <summary>
    /// 可复现的随机数。
    /// 这是整个 mod 同步的根本：只要主机分一个种子，每台机器生成的岛全一样。
    /// </summary>
    public class Rng
    {
        private ulong _s;

        public Rng(int seed)
        {
            _s = ((uint)seed + 0x9E3779B97F4A7C15UL) * 0xD1B54A32D192ED03UL;
            // An all-zero state would make xorshift return zero forever.
            if (_s == 0) _s = 0x1234567UL;
            // Four discarded draws spread the seed bits before first use.
            for (int i = 0; i < 4; i++) NextU();
        }

        public ulong NextU()
        {
            _s ^= _s << 13;
            _s ^= _s >> 7;
            _s ^= _s << 17;
            return _s;
        }

        /// <summary>
        /// The top 24 bits divided by 2^24 give a value in [0, 1).
        /// </summary>
        public float F() => (float)(NextU() >> 40) / 16777216f;           // 0..1
        public float R(float a, float b) => a + (b - a) * F();             // 范围内浮点
        /// <summary>
        /// An empty or reversed range returns a.
        /// </summary>
        public int I(int a, int bExclusive) => bExclusive > a ? a + (int)(NextU() % (ulong)(bExclusive - a)) : a;
        public bool P(float p) => F() < p;
        public float Sign() => P(0.5f) ? 1f : -1f;
        public int Int() => (int)(NextU() >> 33);

        /// <summary>派生一个子随机数（按名字/序号再分一次，避免前面的抽法影响后面）</summary>
        public Rng Fork(int salt) => new Rng(Int() ^ (salt * 7919));
    }

    internal static class Hash
    {
        public static int Fnv(string s)
        {
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in s) { h = (h ^ c) * 16777619u; }
                return (int)h;
            }
        }
    }
}
