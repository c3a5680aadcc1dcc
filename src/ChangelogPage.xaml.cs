/*
 * Shows the changelog as a column of cards. When the page loads, it hands ChangelogContainer a
 * key, a loader and a card factory, and ShowCardsAsync builds one card per item through
 * CreateChangelogCard. The loader falls back to a finished task holding an empty list when no
 * content service was given, so ShowCardsAsync gets a task even then.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraleDex
{
    /// <summary>
    /// One card per launcher version. Without a content service it shows the empty state.
    /// </summary>
    public partial class ChangelogPage : Page
    {
        /// <summary>
        /// Null when the page is built without a service; every load then yields an empty list.
        /// </summary>
        private readonly ContentService? _contentService;

        public ChangelogPage(ContentService? contentService = null)
        {
            InitializeComponent();
            _contentService = contentService;

            // This runs on each Loaded event, so the cards are fetched and built again every time
            // the page is loaded.
            Loaded += (s, e) =>
            {
                // The task is discarded so the Loaded handler returns at once while ShowCardsAsync
                // carries on asynchronously. If _contentService is null, the ?. call gives null
                // and ?? substitutes the empty list.
                _ = ChangelogContainer.ShowCardsAsync("changelog",
                    () => _contentService?.GetChangelogAsync() ?? Task.FromResult(new List<ChangelogItem>()),
                    CreateChangelogCard);
            };
        }

        /// <summary>
        /// Version and date, title and description, then each change as a bullet.
        /// </summary>
        private UIElement CreateChangelogCard(ChangelogItem changelogItem)
        {
            var contentPanel = new StackPanel();
            // The header line joins a version such as 2.1.0 into "v2.1.0 • " followed by the full
            // month name, a two-digit day and the year, formatted in the current culture.
            contentPanel.Children.Add(new TextBlock
            {
                Text = $"v{changelogItem.Version} • {changelogItem.Date:MMMM dd, yyyy}",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(228, 197, 113)),
                Margin = new Thickness(0, 0, 0, 6)
            });
            contentPanel.Children.Add(new TextBlock
            {
                Text = changelogItem.Title,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            contentPanel.Children.Add(new TextBlock
            {
                Text = changelogItem.Description,
                FontSize = 14,
                Foreground = Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Each change gets its own bullet line, indented 10 units. An empty Changes list
            // leaves only the three header blocks.
            foreach (var change in changelogItem.Changes)
            {
                contentPanel.Children.Add(new TextBlock
                {
                    Text = $"• {change}",
                    FontSize = 13,
                    Foreground = Brushes.LightGray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(10, 2, 0, 0)
                });
            }

            // FindResource throws if no ChangelogCardStyle resource is found for the page. The as
            // cast yields null only when the resource found is not a Style.
            return new Border
            {
                Style = FindResource("ChangelogCardStyle") as Style,
                Child = contentPanel
            };
        }
    }
}
