/*
 * Payload holding string-to-string file entries in a thread-safe dictionary.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
    [DebuggerNonUserCode]
    public class CustomFileResource : AppResourceBase
    {
        public ConcurrentDictionary<string, string> FileCollection { get => fileCollection; set => fileCollection = value; }

        /// <summary>
        /// Initialized empty so entries can be added without assigning a dictionary first.
        /// </summary>
        private ConcurrentDictionary<string, string> fileCollection = new ConcurrentDictionary<string, string>();
    }
}
