/*
 * Lets a configuration panel register itself for tracking, and ends that tracking.
 */
namespace QUANETIX.Controls
{
    public interface IConfigTracker
    {
        void CfgTrackerStart(IConfigControl control);
        void CfgTrackerStop();
    }
}
