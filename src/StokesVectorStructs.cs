/*
 * Plain value records for intensity and phase samples and for Hall sensor readings, each with a
 * Count constant and an Order array that counts from zero up to that length.
 */
namespace StokesUI
{
    public struct IvPVector
    {
        public const int Count = 2;
        public int I;
        public float P;

        public static int[] Order = new int[] { 0, 1 };
    }

    public struct HallVector
    {
        public const int Count = 6;
        public float H0;
        public float H1;
        public int H1_neg;
        public int H0_neg;
        public int H1_pos;
        public int H0_pos;

        public static int[] Order = new int[] { 0, 1, 2, 3, 4, 5 };
    }
}
