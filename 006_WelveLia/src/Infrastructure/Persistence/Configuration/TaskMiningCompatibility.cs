/*
 * Holds a single System.Version value, MinMonitorVersion.
 */
using System;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    public class TaskMiningCompatibility
    {
        public System.Version MinMonitorVersion { set; get; }

    }
}
