namespace PeltaNo.Sky.Presentation.Utility
{
    using System.Windows;
    using System.Windows.Controls;
    using PeltaNo.Sky.Presentation.ViewModels;

    /// <summary>
    /// A DataTemplateSelector that selects templates for chats, callable items and list box headers
    /// </summary>
    public class ChatSearchDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Select a template resource depending on the type of item
        /// </summary>
        /// <param name="item">item</param>
        /// <param name="container">container</param>
        /// <returns>DataTemplate for item</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // An item of any other type leaves the name null, and the base selector's template is
            // used.
            string templateName = null;

            if (item is ChatViewModel)
            {
                templateName = "ChatContactTemplate";
            }
            else if (item is CallableViewModel)
            {
                templateName = "callableItemTemplate";
            }
            else if (item is ListboxHeaderViewModel)
            {
                templateName = "listboxHeaderTemplate";
            }

            if (templateName == null)
            {
                return base.SelectTemplate(item, container);
            }

            // Templates are looked up from the container, so they must be defined in the resources
            // of the list or one of its ancestors; FindResource throws when no key matches.
            return ((FrameworkElement)container).FindResource(templateName) as DataTemplate;
        }
    }
}
