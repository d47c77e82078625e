/*
 * Exposes a .NET object to JavaScript in an Android WebView through reflection, so that members
 * marked with BindableMemberAttribute can be listed, read, written and invoked by name.
 * hasBindables must run first, because it fills the cached property and method sequences; until
 * then every other accessor returns null, false, zero or an empty string. getAllBindables
 * describes each member as BindingInfo text, using the kind chosen by GetBindingDataType, and
 * joins the entries with "/". Property changes on the target, and set loads on virtualized lists,
 * are forwarded to Navigator.DefaultInstance under this proxy's Id. disposeObject detaches those
 * handlers and disposes every BindableList that was handed out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Android.Webkit;
using Java.Interop;
using QuasaBex.WorkTasks.Droid;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;
using JavaObject = Java.Lang.Object;
using System.Reflection;

namespace QuasaBex.WorkTasks.BindingDataTypes
{
    [DebuggerNonUserCode]
    public class BindingProxy : JavaObject
    {
        /// <summary>
        /// Guards Dispose so that handlers are detached and base.Dispose runs only once.
        /// </summary>
        bool isDisposed;
        /// <summary>
        /// Stays null until HasBindables runs; the lookups check for null to tell whether discovery
        /// has happened. It holds a deferred LINQ query, so each lookup filters the reflected
        /// property array again.
        /// </summary>
        IEnumerable<PropertyInfo> bindableProperties;
        IEnumerable<MethodInfo> bindableMethods;
        /// <summary>
        /// Caches HasBindables' answer, which is reused once bindableProperties is non-null.
        /// </summary>
        bool hasBindables;
        /// <summary>
        /// Every BindableList returned to the page is kept here so that Dispose can dispose it.
        /// </summary>
        List<BindableList> boundLists = new List<BindableList>();
        /// <summary>
        /// Keys are VirtualizedList instances and values are their OnCurrentSetLoaded handlers.
        /// This lets GetAllBindables replace a handler instead of stacking a second one, and lets
        /// Dispose unsubscribe each handler.
        /// </summary>
        Dictionary<object, Delegate> virtualizedListChangedHandlersMap = new Dictionary<object, Delegate>();
        /// <summary>
        /// The handler forwarding the target's property changes; Dispose removes it.
        /// </summary>
        PropertyChangedEventHandler propertyChangedHandler;

        public BindingProxy(object target)
        {
            // The target must exist, because every accessor reflects on BindingTarget.
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            var notifyPropChange = target as INotifyPropertyChange;
            if (notifyPropChange != null)
            {
                // An Id is generated only for targets that report property changes. Otherwise Id
                // keeps its default value unless it is assigned through the public setter.
                Id = System.Guid.NewGuid();
                propertyChangedHandler = ((sender, args) =>
                {
                    // Broadcast it to all of the Navigator Instances
                    Navigator.DefaultInstance.RaisePropertyChanged(Id, args.PropertyName);
                });
                // The handler is stored in a field so that Dispose can unsubscribe the same
                // delegate instance.
                notifyPropChange.PropertyChangedEvent += propertyChangedHandler;
            }
            BindingTarget = target;
        }

        public object BindingTarget
        {
            get;
            private set;
        }

        public Guid Id
        {
            get;
            set;
        }

        [Export("getAllBindables")]
        [JavascriptInterface]
        public virtual string GetAllBindables()
        {
            // Entries are appended with a "/" separator. For example, properties A and B and
            // method M produce "A-info/B-info/M-info". An empty result means either that there are
            // no bindables or that HasBindables has not run yet.
            var bindableInfo = string.Empty;
            BindingInfo itemInfo = null;
            if (bindableProperties != null)
            {
                foreach (var property in bindableProperties)
                {
                    var bindingType = property.GetCustomAttribute<BindableMemberAttribute>().BindingType;
                    var bindingDataType = GetBindingDataType(property.PropertyType);
                    // The last argument flags Nullable<T> property types. For example, int? is
                    // reported as nullable with the Number kind, because GetBindingDataType
                    // unwraps it.
                    itemInfo = new BindingInfo(property.Name, bindingType, bindingDataType, Nullable.GetUnderlyingType(property.PropertyType) != null);
                    // The virtualized list raises its own event when a set is loaded; forward it as a property change.
                    if (bindingDataType == BindingInfo.BindingDataType.VirtualizedStringList)
                    {
                        // Add an event handler
                        var virtualizedStringList = property.GetValue(BindingTarget) as VirtualizedList;
                        if (virtualizedStringList != null)
                        {
                            Delegate eventHandler;
                            // The event is found by reflection on the declared property type;
                            // Dispose later removes it through VirtualizedList directly.
                            var eventListener = property.PropertyType.GetEvent("OnCurrentSetLoaded");
                            // GetAllBindables can run more than once, so an existing handler is
                            // removed and re-added to keep exactly one subscription per list
                            // instance. If the property later returns a different list instance, a
                            // new handler is created for it, and the old list's handler stays
                            // until Dispose.
                            if (virtualizedListChangedHandlersMap.ContainsKey(virtualizedStringList))
                            {
                                // Remove the current event handler
                                eventHandler = virtualizedListChangedHandlersMap[virtualizedStringList];
                                eventListener.RemoveEventHandler(virtualizedStringList, eventHandler);
                            }
                            else
                            {
                                eventHandler = new EventHandler<EventArgs>((sender, args) =>
                                {
                                    // foreach gives each iteration its own property variable, so
                                    // each handler raises the name of its own list property.
                                    Navigator.DefaultInstance.RaisePropertyChanged(Id, property.Name);
                                });
                                // Preserve it
                                virtualizedListChangedHandlersMap.Add(virtualizedStringList, eventHandler);
                            }
                            // Now add it back in
                            eventListener.AddEventHandler(virtualizedStringList, eventHandler);
                        }
                    }
                    if (String.IsNullOrEmpty(bindableInfo))
                    {
                        bindableInfo += itemInfo.ToString();
                    }
                    else
                    {
                        bindableInfo += ("/" + itemInfo.ToString());
                    }
                }
            }
            // Process the methods on bindable properties
            if (bindableMethods != null)
            {
                foreach (var bindableMethod in bindableMethods)
                {
                    // Methods are always reported as OneTime and non-nullable, with a kind taken
                    // from their return type.
                    itemInfo = new BindingInfo(bindableMethod.Name, BindingType.OneTime, GetBindingDataType(bindableMethod.ReturnType), false);
                    if (String.IsNullOrEmpty(bindableInfo))
                    {
                        bindableInfo += itemInfo.ToString();
                    }
                    else
                    {
                        bindableInfo += ("/" + itemInfo.ToString());
                    }
                }
            }
            return bindableInfo;
        }

        [Export("hasBindables")]
        [JavascriptInterface]
        public virtual bool HasBindables()
        {
            if (bindableProperties != null)
            {
                return hasBindables;
            }
            // Both queries are deferred, and Any forces them here. If neither finds a member,
            // hasBindables stays false, and later calls return that cached false without
            // reflecting again.
            bindableProperties = BindingTarget.GetType().GetProperties().Where(eachProp => eachProp.IsDefined(typeof(BindableMemberAttribute)));
            bindableMethods = BindingTarget.GetType().GetMethods().Where(eachProp => eachProp.IsDefined(typeof(BindableMemberAttribute)));
            if (bindableProperties.Any() || bindableMethods.Any())
            {
                hasBindables = true;
            }
            return hasBindables;
        }

        [Export("getPeerIdentifier")]
        [JavascriptInterface]
        public string GetPeerIdentifier()
        {
            // Guid is formatted with its default textual form; the culture argument does not alter
            // that form.
            return System.Convert.ToString(Id, CultureInfo.InvariantCulture);
        }

        [Export("getListPropertyValue")]
        [JavascriptInterface]
        public BindableList GetListPropertyValue(string propName)
        {
            if (bindableProperties != null)
            {
                // The lookup is by exact, case-sensitive name; an unknown name falls through to
                // return null.
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    BindableList list = null;
                    // Only a property declared exactly as VirtualizedList takes this branch. Any
                    // other type is cast with "as Array", which yields null when the value is not
                    // an array.
                    if (prop.PropertyType == typeof(VirtualizedList))
                    {
                        list = new BindableList(prop.GetValue(BindingTarget) as VirtualizedList);
                    }
                    else
                    {
                        list = new BindableList(prop.GetValue(BindingTarget) as Array);
                    }
                    // A new wrapper is created and tracked on every call, so repeated calls for
                    // the same name add more entries for Dispose to clean up.
                    boundLists.Add(list);
                    return list;
                }
            }
            return null;
        }

        [Export("getComplexListPropertyValue")]
        [JavascriptInterface]
        public BindableList GetComplexListPropertyValue(string propName)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // The value is passed through "as IList", so a value that is not an IList
                    // reaches BindableList as null.
                    BindableList list = new BindableList(prop.GetValue(BindingTarget) as System.Collections.IList);
                    boundLists.Add(list);
                    return list;
                }
            }
            return null;
        }

        [Export("getStringPropertyValue")]
        [JavascriptInterface]
        public string GetStringPropertyValue(string propName)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // A value that is not a string is returned as null rather than converted.
                    return prop.GetValue(BindingTarget) as string;
                }
            }
            return null;
        }

        [Export("setStringPropertyValue")]
        [JavascriptInterface]
        public void SetStringPropertyValue(string propName, string value)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // SetValue needs the property to accept a string; other property types make
                    // reflection throw.
                    prop.SetValue(BindingTarget, value);
                }
            }
        }

        [Export("getIntegerPropertyValue")]
        [JavascriptInterface]
        public int GetIntegerPropertyValue(string propName)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // The unboxing cast needs a boxed int. A null value or any other type throws
                    // instead of returning the default.
                    return (int)prop.GetValue(BindingTarget);
                }
            }
            return default(int);
        }
        
        [Export("getNullablePropertyValue")]
        [JavascriptInterface]
        public string GetNullablePropertyValue(string propName)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // A null result means the property is not Nullable<T>. Such a property is
                    // rejected with an exception rather than read.
                    Type t = Nullable.GetUnderlyingType(prop.PropertyType);
                    if (t == null)
                    {
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Trying to set a non null property {0}", prop.Name));
                    }
                    else if (t.GetTypeInfo().IsPrimitive)
                    {
                        // Only double? and int? are handled. Other nullable primitives such as
                        // bool? or long?, and non-primitive ones such as decimal?, fall through
                        // and return null.
                        if (t == typeof(System.Double)) 
                        {
                            // A missing double yields null, while a missing int yields an empty
                            // string.
                            return GetNullableDoublePropertyValue(prop);
                        } 
                        else if (t == typeof(int)) 
                        {
                            return GetNullableIntegerPropertyValue(prop);
                        }	
                    }
                }
            }
            return null;
        }

        [Export("setIntegerPropertyValue")]
        [JavascriptInterface]
        public void SetIntegerPropertyValue(string propName, int value)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // A boxed int is also accepted by an int? property, because reflection
                    // converts it to the nullable type.
                    prop.SetValue(BindingTarget, value);
                }
            }
        }
        
        [Export("setNullablePropertyValue")]
        [JavascriptInterface]
        public void SetNullablePropertyValue(string propName, string value)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // This mirrors GetNullablePropertyValue: non-nullable properties throw, and
                    // nullable types other than double? and int? are silently ignored.
                    Type t = Nullable.GetUnderlyingType(prop.PropertyType);
                    if (t == null)
                    {
                        throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Trying to set a non null property {0}", prop.Name));
                    }
                    else if (t.GetTypeInfo().IsPrimitive)
                    {
                        if (t == typeof(System.Double)) 
                        {
                            SetNullableDoublePropertyValue(prop, value);
                        } 
                        else if (t == typeof(int)) 
                        {
                            SetNullableIntegerPropertyValue(prop, value);
                        }	
                    }
                }
            }
        }

        [Export("getBoolPropertyValue")]
        [JavascriptInterface]
        public bool GetBoolPropertyValue(string propName)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // This needs a boxed bool; a null value or another type throws on unboxing.
                    return (bool)prop.GetValue(BindingTarget);
                }
            }
            return false;
        }

        [Export("setBoolPropertyValue")]
        [JavascriptInterface]
        public void SetBoolPropertyValue(string propName, bool value)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    prop.SetValue(BindingTarget, value);
                }
            }
        }

        [Export("getComplexPropertyValue")]
        [JavascriptInterface]
        public BindingProxy GetComplexPropertyValue(string propName)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    // A null property value makes the new proxy's constructor throw. Each call
                    // creates a fresh proxy with its own Id and subscription, which the page must
                    // release through disposeObject.
                    return new BindingProxy(prop.GetValue(BindingTarget));
                }
            }
            return null;
        }

        [Export("getComplexPropertyValueAsString")]
        [JavascriptInterface]
        public string GetComplexPropertyValueAsString(string propName)
        {
            if (bindableProperties != null)
            {
                var prop = bindableProperties.FirstOrDefault(p => p.Name == propName);
                if (prop != null)
                {
                    var value = prop.GetValue(BindingTarget);
                    // A null value is sent as "{}", the text of an empty JSON object; anything
                    // else goes through its own ToString.
                    return (value == null) ? "{}" : value.ToString();
                }
            }
            return null;
        }

        [Export("invokeMethod")]
        [JavascriptInterface]
        public string InvokeMethod(string methodName)
        {
            if (bindableMethods != null)
            {
                // The first method with the given name is used regardless of its signature.
                // Calling a method that takes parameters with null arguments makes Invoke throw.
                var method = bindableMethods.FirstOrDefault(mi => mi.Name == methodName);
                if (method != null)
                {
                    // A void method or a null result yields null to the caller.
                    var returnValue = method.Invoke(BindingTarget, null);
                    if (returnValue != null)
                    {
                        return returnValue.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Both overloads are exported under the same JavaScript name and differ only in argument
        /// count.
        /// </summary>
        [Export("invokeMethod")]
        [JavascriptInterface]
        public string InvokeMethod(string methodName, string methodParameter)
        {
            if (bindableMethods != null)
            {
                var method = bindableMethods.FirstOrDefault(mi => mi.Name == methodName);
                if (method != null)
                {
                    // The single string argument is passed positionally. The chosen method must
                    // take exactly one parameter that can accept a string, or Invoke throws.
                    var returnValue = method.Invoke(BindingTarget, new string[] { methodParameter });
                    if (returnValue != null)
                    {
                        return returnValue.ToString();
                    }
                }
            }
            return null;
        }

        [Export("disposeObject")]
        [JavascriptInterface]
        public void DisposeObject()
        {
            Dispose(true);
        }

        protected override void Dispose(bool disposing)
        {
            // The lock and the isDisposed flag make repeated calls from JavaScript and from the
            // runtime do the cleanup only once.
            lock (this)
            {
                if (!isDisposed)
                {
                    // The handlers on the target and its lists are removed, and bound lists
                    // disposed, only on an explicit dispose, not during finalization.
                    if (disposing)
                    {
                        var notifyPropChange = BindingTarget as INotifyPropertyChange;
                        if (notifyPropChange != null)
                        {
                            notifyPropChange.PropertyChangedEvent -= propertyChangedHandler;
                        }
                        foreach (var eachHandler in virtualizedListChangedHandlersMap)
                        {
                            ((VirtualizedList)eachHandler.Key).OnCurrentSetLoaded -= (EventHandler<EventArgs>)eachHandler.Value;
                        }
                        virtualizedListChangedHandlersMap.Clear();
                        // The loop runs over a copy, so it is not disturbed if disposing a
                        // BindableList changes boundLists.
                        foreach (BindableList eachBinding in boundLists.ToArray())
                        {
                            eachBinding.Dispose();
                        }
                        boundLists.Clear();
                    }
                    // base.Dispose releases the Java peer. isDisposed is set afterwards, so if the
                    // base call throws, the flag stays false.
                    base.Dispose(disposing);
                    isDisposed = true;
                }
            }
        }

        /// <summary>
        /// The order of checks matters. Nullable types are unwrapped first, and arrays are tested
        /// before IList because every array implements IList. For example, string[] maps to Array,
        /// Foo[] to ComplexTypeAsJsonArray and List&lt;Foo&gt; to ComplexTypeObjectArray.
        /// </summary>
        static BindingInfo.BindingDataType GetBindingDataType(Type dotnetType)
        {
            Type baseType = Nullable.GetUnderlyingType(dotnetType);
            if (baseType != null)
            {
                return GetBindingDataType(baseType);
            }
            else if (typeof(VirtualizedList).IsAssignableFrom(dotnetType))
            {
                return BindingInfo.BindingDataType.VirtualizedStringList;
            }
            else if (dotnetType == typeof(int) || dotnetType == typeof(short) || dotnetType == typeof(long) || dotnetType == typeof(float) || dotnetType == typeof(double) || dotnetType == typeof(decimal) || dotnetType.GetTypeInfo().IsEnum)
            {
                return BindingInfo.BindingDataType.Number;
            }
            else if (dotnetType.IsArray)
            {
                if (dotnetType == typeof(string[]))
                {
                    return BindingInfo.BindingDataType.Array;
                }
                else
                {
                    return BindingInfo.BindingDataType.ComplexTypeAsJsonArray;
                }
            }
            else if (typeof(System.Collections.IList).IsAssignableFrom(dotnetType))
            {
                return BindingInfo.BindingDataType.ComplexTypeObjectArray;
            }
            if (dotnetType == typeof(bool))
            {
                return BindingInfo.BindingDataType.Boolean;
            }
            else if (dotnetType == typeof(string))
            {
                return BindingInfo.BindingDataType.String;
            }
            else if (dotnetType.GetMethod("ToString") != null && dotnetType.GetMethod("ToString").DeclaringType == dotnetType)
            {
                return BindingInfo.BindingDataType.ComplexTypeAsString;
            }
            return BindingInfo.BindingDataType.ComplexType;
        }

        private void SetNullableDoublePropertyValue(PropertyInfo propInfo, string value)
        {
            // A null or empty string clears the property. A string that cannot be parsed leaves
            // the property unchanged and raises no error.
            if (!string.IsNullOrEmpty(value))
            {	
                double valD;
                // NumberStyles.Any with the invariant culture accepts group separators, exponents
                // and parentheses. For example, "1,234.5" sets 1234.5 and "(2)" sets -2.
                if (double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out valD))
                {
                    propInfo.SetValue(BindingTarget, valD);
                    return;
                }
            }
            else
            {
                propInfo.SetValue(BindingTarget, null);
            }
        }

        private void SetNullableIntegerPropertyValue(PropertyInfo propInfo, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {   
                int valI;
                // With the same styles, "1,000" sets 1000. Text that cannot be parsed, or that
                // overflows int, leaves the property unchanged.
                if (int.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out valI))
                {
                    propInfo.SetValue(BindingTarget, valI);
                    return;
                }
            }
            else
            {
                propInfo.SetValue(BindingTarget, null);
            }
        }

        private string GetNullableIntegerPropertyValue(PropertyInfo propInfo)
        {
            // This cast needs the property value to be a boxed int or null; a null value becomes a
            // Nullable<int> without a value.
            var value = (Nullable<int>)(propInfo.GetValue(BindingTarget));
            if (value.HasValue)
            {
                return value.Value.ToString(CultureInfo.InvariantCulture);
            }

            // A missing value is returned as an empty string here, whereas the double reader
            // returns null.
            return string.Empty;
        }

        private string GetNullableDoublePropertyValue(PropertyInfo propInfo)
        {
            var value = (Nullable<double>)(propInfo.GetValue(BindingTarget));
            if (value.HasValue)
            {
                // Rounded to 15 significant digits, keeping any exponent. For example,
                // 1.2345678901234567E+20 becomes "1.23456789012346E+20".
                return value.Value.ToString("G15", CultureInfo.InvariantCulture);
            }
            // A missing double yields null, which GetNullablePropertyValue passes on unchanged.
            return null;
        }
    }
}
