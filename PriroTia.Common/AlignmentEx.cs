/*
 * Turns an alignment axis into a float by dividing its enum integer by 100, so 25 becomes 0.25.
 */
namespace PriroTia.Common
{
    public static class AlignmentEx
    {
        public static float FloatValue(this Orderliness orderliness) => (int)orderliness / 100f;
        public static float FloatValue(this Morality morality) => (int)morality / 100f;
    }
}
