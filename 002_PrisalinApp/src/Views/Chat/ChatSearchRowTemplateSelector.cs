using Prisalin.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Prisalin.App.Views.Chat
{
    // Selects the DataTemplate per row so a single list renders
    // category headers, one-line results, and two-line results with a subtitle.
    public sealed class ChatSearchRowTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Templates are set from markup; default! leaves them null until then.
        /// </summary>
        public DataTemplate HeaderTemplate { get; set; } = default!;
        public DataTemplate ResultTemplate { get; set; } = default!;
        public DataTemplate ResultWithSubtitleTemplate { get; set; } = default!;

        protected override DataTemplate SelectTemplateCore(object item)
        {
            // Anything that is not a ChatSearchRow, including null, falls back to the one-line
            // result template rather than returning no template.
            if (item is not ChatSearchRow row) return ResultTemplate;
            if (row.IsHeader) return HeaderTemplate;
            return row.HasSubtitle ? ResultWithSubtitleTemplate : ResultTemplate;
        }

        /// <summary>
        /// The container overload defers to the item-only overload, so both selection paths give
        /// the same template.
        /// </summary>
        protected override DataTemplate SelectTemplateCore(object item, DependencyObject container)
            => SelectTemplateCore(item);
    }
}
