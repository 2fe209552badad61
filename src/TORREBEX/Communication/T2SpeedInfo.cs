/*
 * Plain data holder for a connection count, network delay and network speed.
 */
namespace TORREBEX.Communication

{
    public class T2SpeedInfo

    {

        public int ConnectCount { get;  set; }



        public double NetDelay { get; set; }



        public double NetSpeed { get; set; }

    }

}
