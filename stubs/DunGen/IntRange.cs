// Stand-in for DunGen's IntRange: an integer range (min and max included).
namespace DunGen
{
    public partial class IntRange
    {
        public int Min;
        public int Max;

        public IntRange()
        {
        }

        public IntRange(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }
}
