/*
 * Wraps the context object given to a state's view model. Guid, string, enum and bool values are
 * turned into "code:value" text that StateManager persists and later parses back through the
 * internal string constructor. Values of any other type are never serialized, so they are missing
 * once the stack is rebuilt.
 */
using System;
using System.Globalization;

namespace QuasaBex.WorkTasks.Framework
{
    public sealed class StateContext
    {
        /// <summary>
        /// These codes are the part before the separator in saved text; changing them would stop
        /// earlier saved values from being read.
        /// </summary>
        private const string GuidType = "0";
        private const string StringType = "1";
        private const string EnumType = "2";
        private const string BoolType = "3";
        /// <summary>
        /// The text after the first separator is taken as the value, so a string may hold this
        /// character.
        /// </summary>
        private const string Separator = ":";

        private object context;

        public StateContext(object context)
        {
            this.context = context;
        }

        internal StateContext(string serializedContext)
        {
            this.DeserializeContext(serializedContext);
        }

        public object Context
        {
            get { return this.context; }
        }

        internal bool IsSerializable
        {
            get { return this.CanSerialize(); }
        }

        internal string GetSerializedContext()
        {
            if (this.IsSerializable)
            {
                if (this.context is Guid) return GuidType + Separator + this.context;
                if (this.context is string) return StringType + Separator + this.context;
                // An enum is stored as its integer, and reading it back yields an int rather than
                // the enum type.
                if (this.context is Enum) return EnumType + Separator + (int)this.context;
                if (this.context is bool) return BoolType + Separator + this.context;
            }

            return null;
        }

        private void DeserializeContext(string serializedContext)
        {
            // Blank text or text without a separator leaves the context null.
            if (string.IsNullOrWhiteSpace(serializedContext) || serializedContext.IndexOf(Separator, StringComparison.CurrentCulture) == -1)
            {
                return;
            }
            var serializedToken = serializedContext.Split(new[] { Separator }, 2, StringSplitOptions.None);
            if (serializedToken.Length != 2)
            {
                return;
            }

            switch (serializedToken[0])
            {
                case GuidType:
                    // A malformed value makes the Parse call throw out of the constructor.
                    this.context = Guid.Parse(serializedToken[1]);
                    break;
                case StringType:
                    this.context = serializedToken[1];
                    break;
                case EnumType:
                    this.context = int.Parse(serializedToken[1], CultureInfo.CurrentCulture);
                    break;
                case BoolType:
                    this.context = bool.Parse(serializedToken[1]);
                    break;
                // An unknown type code leaves the context null.
                default:
                    break;
            }
        }

        private bool CanSerialize()
        {
            // A null context is never serializable, so GetSerializedContext returns null for it.
            return this.context != null && (
                this.context is Guid ||
                    this.context is string ||
                    this.context is Enum ||
                    this.context is bool);
        }
    }
}
