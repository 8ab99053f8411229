using System.Runtime.Serialization;

namespace Brimerel.MIP.Platform.Common
{
    /// <summary>
    /// A well position on a plate: X is the column, Y the row.
    /// </summary>
    [DataContract]
    public class Point2D
    {
        public Point2D(int x, int y)
        {
            X = x;
            Y = y;
        }

        [DataMember]
        public int X { get; private set; }

        [DataMember]
        public int Y { get; private set; }
    }
}
