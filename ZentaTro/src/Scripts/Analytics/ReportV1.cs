/*
 * Holds one analytics event: its name, UTC creation time, program version and optional info,
 * stored by Json.NET under these lowercase property names in the saved files.
 */
using System;
using System.Collections.Concurrent;
using Downloader.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZentaTro.Scripts.Analytics;

namespace ZentaTro.Scripts.Analytics
{
    public class ReportV1
    {
        public string eventName { get; set;  }
        public DateTime date { get; set;  }
        public string version { get; set;  }
        public object info { get; set;  }
        
        /// <summary>
        /// Used with object initializers when reading files and creating reports.
        /// </summary>
        public ReportV1() {}
        
        public ReportV1(string eventName, DateTime date, string version, object info)
        {
            this.eventName = eventName;
            this.date = date;
            this.version = version;
            this.info = info;
        }
    }
}
