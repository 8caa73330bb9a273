#region Using Directives
#endregion

namespace Agilent.Velmevio.Apps.SATA2
{
    /// <summary>
    /// Holds the edge time stamps of one OOB burst.
    /// </summary>
    public class BurstProperty
    {
        /// <summary>
        /// One instance exists per burst. A time stamp is meaningful only when its matching flag is
        /// set, and it defaults to 0 otherwise.
        /// </summary>
        public string TypeOfOOB;
        public bool FirstEdgeObtainedFlag;
        public bool LastEdgeObtainedFlag;
        public float TimeStampOfFirstEdge;
        public float TimeStampOfLastEdge;
        public BurstProperty()
        {
        }
    }
}
