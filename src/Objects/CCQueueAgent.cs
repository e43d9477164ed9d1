/*
 * Ties an agent entry to one queue with a level and position; the queue is fixed at construction,
 * while level, position and logout reason can be changed later.
 */
namespace CALBEREL.Atlas.CallCenter.Objects
{
    internal class CCQueueAgent
    {
        internal CCQueue Queue { get; private set; }

        internal int Level { get; set; }

        internal int Position { get; set; }

        internal LogOutReason Reason { get; set; }

        public CCQueueAgent(int level, int position, CCQueue queue)
        {
            Level = level;
            Position = position;
            Queue = queue;
        }
    }
}
