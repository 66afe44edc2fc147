using System;
using System.Diagnostics;

namespace RemoteHubAgent
{
    /// <summary>
    /// Due times are absolute milliseconds on one clock. They start at 0, so everything is due at
    /// first check.
    /// </summary>
    internal sealed class AgentSchedule
    {
        private readonly Func<long> clock;
        private long capture,input,metadata,heartbeat;
        private readonly Stopwatch lifetime=Stopwatch.StartNew();
        public AgentSchedule(Func<long> elapsedMilliseconds=null){clock=elapsedMilliseconds??delegate{return lifetime.ElapsedMilliseconds;};}
        public bool CaptureDue{get{return clock()>=capture;}}
        public bool InputDue{get{return clock()>=input;}}
        public bool MetadataDue{get{return clock()>=metadata;}}
        public bool HeartbeatDue{get{return clock()>=heartbeat;}}
        /// <summary>
        /// Negative delays throw, and checked overflow throws instead of wrapping to a past time.
        /// </summary>
        private long After(int delay){if(delay<0)throw new ArgumentOutOfRangeException("delay");return checked(clock()+delay);}
        public void DelayCapture(int milliseconds){capture=After(milliseconds);}
        public void DelayInput(int milliseconds){input=After(milliseconds);}
        public void DelayMetadata(int milliseconds){metadata=After(milliseconds);}
        public void DelayHeartbeat(int milliseconds){heartbeat=After(milliseconds);}
        /// <summary>
        /// A session reset leaves the heartbeat untouched.
        /// </summary>
        public void ResetSession(){capture=input=metadata=0;}
        public void HeartbeatNow(){heartbeat=0;}
    }
}
