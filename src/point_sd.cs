/*
 * Holds one second-difference sample: its index, its value and the matching first difference.
 */
namespace Qualero.LineGene.Algorithms
{
    public class point_sd
    {
        public int X;
        public double Y;
        public double fd_Y;

        public point_sd(int x, double y, double fd)
        {
            X = x;
            Y = y;
            fd_Y = fd;
        }
    }
}
