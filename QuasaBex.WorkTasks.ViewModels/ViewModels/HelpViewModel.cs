using System.Collections.Generic;
using System.Globalization;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Security;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    /// <summary>
    /// Help page ViewModel
    /// </summary>
    [MapsToState("HELP")]
    public class HelpViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds current help page name
        /// </summary>
        private string currentHelpPage;

        /// <summary>
        /// Holds the previously visited help pages
        /// </summary>
        private Stack<string> stack = new Stack<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="HelpViewModel"/> class.
        /// </summary>
        /// <param name="securityService">The security service, for the inherited bindables.</param>
        /// <param name="cacheProvider">The cache provider, for the inherited bindables.</param>
        public HelpViewModel(ISecurityService securityService, ICacheProvider cacheProvider) : base(securityService, null, cacheProvider, null)
        {
        }

        /// <summary>
        /// Gets the relative path of the help templates.
        /// </summary>
        [BindableMember(BindingType.PropertyBinding)]
        public static string RelativePath
        {
            // Linked pages are resolved under this folder, so Push expects names relative to it.
            get { return @"app/help/partial-layout"; }
        }

        /// <summary>
        /// Gets or sets the current help page.
        /// </summary>
        /// <value>
        /// The help page to render on form
        /// </value>
        [BindableMember(BindingType.PropertyBinding)]
        public string CurrentHelpPage
        {
            get
            {
                return this.currentHelpPage;
            }

            // Only code in this assembly can set the page; the view just reads it.
            internal set
            {
                this.currentHelpPage = value;
                this.OnPropertyChanged("CurrentHelpPage");
            }
        }

        /// <inheritdoc />
        public override void Load(object context)
        {
            // A null context keeps the page already shown.
            if (context != null)
            {
                this.CurrentHelpPage = (string)context;
            }
        }

        /// <summary>
        /// Help link page
        /// </summary>
        /// <param name="linkedPage">URL of linked page</param>
        [BindableMember(BindingType.CommandBinding)]
        public void Push(string linkedPage)
        {
            // The current page is saved before navigating, so Pop returns to it; the first push
            // may store a null page.
            this.stack.Push(this.CurrentHelpPage);
            this.CurrentHelpPage = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", RelativePath, linkedPage);
        }

        /// <summary>
        /// Help back page
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public void Pop()
        {
            if (this.stack.Count == 0)
            {
                // With no history left, back closes help instead of leaving an empty page.
                this.Done();
                return;
            }

            this.CurrentHelpPage = this.stack.Pop();
        }

        /// <summary>
        /// Close Help window 
        /// </summary>
        [BindableMember(BindingType.CommandBinding)]
        public override void Done()
        {
            this.OnStateCompleted(null);
        }
    }
}
