// Stand-in for Mono.Android's Android.Views (+ .InputMethods) and Android.Widget: plain views made by
// Activity.FindViewById.
namespace Android.Views
{
    using Android.Content;

    public enum ScrollbarStyles { OutsideOverlay = 33554432 }

    public enum SoftInput { AdjustResize = 16 }

    public class View : Java.Lang.Object
    {
        public View(Context context) { }

        public ScrollbarStyles ScrollBarStyle { get; set; }
        public bool ScrollbarFadingEnabled { get; set; }
    }
}

namespace Android.Views.InputMethods
{
    /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    public class InputMethodManager : Java.Lang.Object { }
}

namespace Android.Widget
{
    using Android.Content;
    using Android.Graphics;
    using Android.Views;

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }

        public Typeface Typeface { get; set; }
    }
}
