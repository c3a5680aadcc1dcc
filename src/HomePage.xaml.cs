using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BraleDex
{
    /// <summary>
    /// The page the launcher opens on: a summary card for each news item. Without a content
    /// service it stays empty.
    /// </summary>
    public partial class HomePage : Page
    {
        private readonly ContentService? _contentService;

        public HomePage(ContentService? contentService = null)
        {
            InitializeComponent();
            _contentService = contentService;

            // Like the News page, it loads again each time Loaded fires.
            Loaded += (s, e) =>
            {
                if (_contentService != null)
                {
                    _ = NewsContainer.ShowCardsAsync("news", _contentService.GetNewsAsync, CreateNewsCard);
                }
            };
        }

        /// <summary>
        /// Title, date and Summary, the short text that the News page leaves out.
        /// </summary>
        private UIElement CreateNewsCard(NewsItem newsItem)
        {
            var contentPanel = new StackPanel();
            contentPanel.Children.Add(new TextBlock
            {
                Text = newsItem.Title,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
            contentPanel.Children.Add(new TextBlock
            {
                Text = $"{newsItem.Date:MMMM dd, yyyy}",
                FontSize = 12,
                Foreground = Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 10)
            });
            contentPanel.Children.Add(new TextBlock
            {
                Text = newsItem.Summary,
                FontSize = 14,
                Foreground = Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap
            });

            return new Border
            {
                Style = FindResource("NewsCardStyle") as Style,
                Child = contentPanel
            };
        }
    }
}
