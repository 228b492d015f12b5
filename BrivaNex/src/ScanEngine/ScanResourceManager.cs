/*
 * Limits how many scan sessions may be tracked at once to four. It counts distinct session Guids
 * in a set that is guarded by one lock. A caller reserves a slot with TryAllocateResources before
 * a run and frees it with ReleaseResources afterwards. GetResourceUsage gives a snapshot for
 * display.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.ScanEngine
{
    public class ScanResourceManager
    {
        private readonly HashSet<Guid> _activeSessions = new HashSet<Guid>();
        /// <summary>
        /// The lock is reentrant, so the nested lock taken in ActiveScanCount and CanStartScan
        /// succeeds on the same thread, and the check and the add in TryAllocateResources happen as
        /// one step.
        /// </summary>
        private readonly object _lock = new object();

        public int ActiveScanCount
        {
            get
            {
                lock (_lock)
                {
                    return _activeSessions.Count;
                }
            }
        }

        public bool CanStartScan()
        {
            lock (_lock)
            {
                return ActiveScanCount < 4;
            }
        }

        public bool TryAllocateResources(Guid sessionId)
        {
            lock (_lock)
            {
                if (!CanStartScan())
                {
                    return false;
                }
                // If the Guid is already present, the set stays unchanged and true is still
                // returned.
                _activeSessions.Add(sessionId);
                return true;
            }
        }

        public void ReleaseResources(Guid sessionId)
        {
            lock (_lock)
            {
                // Removing a Guid that is not in the set does nothing.
                _activeSessions.Remove(sessionId);
            }
        }

        public ResourceUsage GetResourceUsage()
        {
            lock (_lock)
            {
                // Reads the count under one lock so the three values agree; with three active this
                // gives 3, 4 and 1.
                return new ResourceUsage
                {
                    ActiveScans = ActiveScanCount,
                    MaxScans = 4,
                    AvailableScans = 4 - ActiveScanCount
                };
            }
        }
    }

    public class ResourceUsage
    {
        public int ActiveScans { get; set; }
        public int MaxScans { get; set; }
        public int AvailableScans { get; set; }

        public string DisplayText => $"{ActiveScans}/{MaxScans} scans";
        /// <summary>
        /// True only when every slot is taken, that is at 4 of 4.
        /// </summary>
        public bool IsNearLimit => ActiveScans >= MaxScans;
    }
}
