using System;
using System.Diagnostics;
using Android.Webkit;
using Java.Interop;
using QuasaBex.WorkTasks.Framework;

namespace QuasaBex.WorkTasks.BindingDataTypes
{
    /// <summary>
    /// A wrapper to hold information about a class instance that can be bound to UI
    /// </summary>
    [DebuggerNonUserCode]
    public class BindingInfo : Java.Lang.Object
    {
        /// <summary>
        /// String to be used as a separator.
        /// </summary>
        private const string PipeSeparator = "|";

        /// <summary>
        /// the bindable name
        /// </summary>
        private string bindableName;

        /// <summary>
        /// Type of the Bindable name
        /// </summary>
        private BindingType memberType;

        /// <summary>
        /// Type of the data bound. This may decide type of controls supported for binding.
        /// </summary>
        private BindingDataType dataType;

        /// <summary>
        /// Flag to indicate if the data type can be set to null
        /// </summary>
        private bool nullable;

        /// <summary>
        /// Initializes a new instance of the <see cref="BindingInfo" /> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">The type.</param>
        /// <exception cref="System.ArgumentNullException">name - Bindable Name cannot be empty</exception>
        public BindingInfo(string name, BindingType type, BindingDataType dataType, bool isNullable)
        {
            // An empty name is rejected as well as null, even though the exception type is
            // ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name", "Bindable Name cannot be empty");
            }

            this.bindableName = name;
            this.memberType = type;
            this.dataType = dataType;
            this.nullable = isNullable;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            [Export]
            [JavascriptInterface]
            get
            {
                return this.bindableName;
            }
        }

        /// <summary>
        /// Gets the type of the member.
        /// </summary>
        /// <value>
        /// The type of the member.
        /// </value>
        public BindingType MemberType
        {
            [Export]
            [JavascriptInterface]
            get
            {
                return this.memberType;
            }
        }

        /// <summary>
        /// Gets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        public BindingDataType DataType
        {
            [Export]
            [JavascriptInterface]
            get
            {
                return this.dataType;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is nullable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is nullable; otherwise, <c>false</c>.
        /// </value>
        public bool IsNullable
        {
            [Export]
            [JavascriptInterface]
            get
            {
                return this.nullable;
            }
        }

        /// <summary>
        /// Dispose the object for java interface from UI
        /// </summary>
        [Export("disposeObject")]
        [JavascriptInterface]
        public void DisposeObject()
        {
            // Releases the Java peer on request from the web page; the instance must not be used
            // from JavaScript after this.
            base.Dispose();
        }

        /// <summary>
        /// Implementation of ToString
        /// </summary>
        /// <returns>Pipe separaated string info</returns>
        public override string ToString()
        {
            // The format is Name|memberTypeInt|True/False|dataTypeInt, e.g. "Amount|2|False|2".
            // Enum values go out as integers, so reordering either enum changes what the web page
            // reads.
            return this.Name +
                BindingInfo.PipeSeparator +
                ((int)this.MemberType).ToString() +
                BindingInfo.PipeSeparator +
                this.IsNullable.ToString() +
                BindingInfo.PipeSeparator +
                ((int)this.DataType).ToString();
        }

        /// <summary>
        /// Type of the Binding Data
        /// </summary>
        public enum BindingDataType
        {
            /// <summary>
            /// Bool based data
            /// </summary>
            Boolean,

            /// <summary>
            /// Text based data
            /// </summary>
            String,

            /// <summary>
            /// Number based data.
            /// </summary>
            Number,

            /// <summary>
            /// Array of runtime types
            /// </summary>
            Array,

            /// <summary>
            /// Complex type that needs to serialized to string (JSON) when sending to the UI
            /// </summary>
            ComplexTypeAsString,

            /// <summary>
            /// The complex type JSON array
            /// </summary>
            ComplexTypeAsJsonArray,

            /// <summary>
            /// Object complex type that can be bound
            /// </summary>
            ComplexType,

            /// <summary>
            /// An array of complex types
            /// </summary>
            ComplexTypeObjectArray,

            /// <summary>
            /// Virtualized type
            /// </summary>
            VirtualizedStringList,
        }
    }
}
