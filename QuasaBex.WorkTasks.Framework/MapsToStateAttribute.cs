/*
 * Tags a view model type with the state name StateManager enters it under, plus an optional menu
 * role, menu order and checkpoint flag; StateManager reads these once when building its state map.
 */
using System;
using QuasaBex.WorkTasks.Framework.Exceptions;

namespace QuasaBex.WorkTasks.Framework
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class MapsToStateAttribute : Attribute
    {
        public MapsToStateAttribute()
        {
            // Applying the attribute without arguments fails when it is read by reflection, so a
            // state name is mandatory.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Shorter forms default to no menu role, order -1 and no checkpoint.
        /// </summary>
        public MapsToStateAttribute(string mappedState) : this(mappedState, LocatorState.None, -1, false)
        {
        }

        public MapsToStateAttribute(string mappedState, bool cacheCheckpoint) : this(mappedState, LocatorState.None, -1, cacheCheckpoint)
        {
        }

        public MapsToStateAttribute(string mappedState, LocatorState locatorState, int locatorOrderIndex) : this(mappedState, locatorState, locatorOrderIndex, false)
        {
        }

        public MapsToStateAttribute(string mappedState, LocatorState locatorState, int locatorOrderIndex, bool cacheCheckpoint)
        {
            // A blank name throws when reflection instantiates the attribute, not when the code is
            // compiled.
            if (string.IsNullOrWhiteSpace(mappedState))
            {
                throw new FrameworkException("Cannot map a View Model to an empty state");
            }
            this.MappedState = mappedState;
            this.LocatorState = locatorState;
            this.LocatorOrderIndex = locatorOrderIndex;
            this.CacheCheckpoint = cacheCheckpoint;
        }

        public string MappedState { get; private set; }

        public LocatorState LocatorState { get; private set; }

        public int LocatorOrderIndex { get; private set; }

        public bool CacheCheckpoint { get; private set; }
    }
}
