/*
 * Fills a WPF page with news cards once the page has loaded. Loading first puts a placeholder in
 * NewsContainer, then gets items from the content service or from a built-in list, then rebuilds
 * the container as cards or as an empty-state message. Any exception on that path replaces the
 * view with an error panel that shows the exception message. Each of the three render methods
 * clears NewsContainer before adding to it, so every call fully replaces the previous view.
 * _newsItems holds the last loaded list and is read only by UpdateNewsUI.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Shapes;
using System.Threading.Tasks;

namespace BraleDex
{
    public partial class NewsPage : Page
    {
        /// <summary>
        /// Starts as an empty list, so UpdateNewsUI's Count check is valid even before a load. Each
        /// load replaces the whole list rather than appending to it.
        /// </summary>
        private List<NewsItem> _newsItems = new List<NewsItem>();
        /// <summary>
        /// A null service is allowed and selects the static fallback list in LoadNewsAsync.
        /// </summary>
        private readonly ContentService _contentService;

        public NewsPage(ContentService contentService = null)
        {
            try
            {
                InitializeComponent();
                // The Loaded handler attached below starts LoadNewsAsync without awaiting it. WPF
                // can raise Loaded again when the page re-enters a visual tree, and each time it
                // does the news is fetched and rendered again.
                _contentService = contentService;
                
                // Load news items when page loads
                Loaded += (s, e) => LoadNewsAsync();
            }
            catch (Exception)
            {

                throw;
            }
           
        }

        /// <summary>
        /// Runs on the UI thread. After the await, execution resumes on that thread through WPF's
        /// synchronization context, which lets the render methods touch NewsContainer. Exceptions
        /// from the service, from rendering or from card styling all end in the catch below.
        /// </summary>
        private async Task LoadNewsAsync()
        {
            try
            {
                // Show loading state
                ShowLoadingState();

                // With no service, the hardcoded list is used and no await happens.
                if (_contentService != null)
                {
                    // Load news from dynamic content
                    _newsItems = await _contentService.GetNewsAsync();
                }
                else
                {
                    // Fallback to static news if no content service
                    _newsItems = GetStaticNews();
                }

                // If the service returns null, the Count check in UpdateNewsUI throws, and the
                // catch below turns that into the error panel.
                UpdateNewsUI();
            }
            catch (Exception ex)
            {
                // Only the exception's Message is shown to the user; the exception is not logged
                // or rethrown.
                ShowErrorState(ex.Message);
            }
        }

        /// <summary>
        /// Clearing first stops a repeat load from stacking a second placeholder under old cards.
        /// The gold RGB(228,197,113) is the same accent used for tag chips.
        /// </summary>
        private void ShowLoadingState()
        {
            NewsContainer.Children.Clear();
            
            var loadingPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 50, 0, 0)
            };
            
            var loadingText = new TextBlock
            {
                Text = "Loading latest news...",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 18,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Color.FromRgb(228, 197, 113)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            var loadingDots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // Adds three dots with a fixed Opacity of 0.3. Nothing in this code animates them, so
            // they stay still until the next render clears the container.
            for (int i = 0; i < 3; i++)
            {
                var dot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(Color.FromRgb(228, 197, 113)),
                    Margin = new Thickness(4, 0, 4, 0),
                    Opacity = 0.3
                };
                loadingDots.Children.Add(dot);
            }

            loadingPanel.Children.Add(loadingText);
            loadingPanel.Children.Add(loadingDots);
            NewsContainer.Children.Add(loadingPanel);
        }

        /// <summary>
        /// Built the same way as the loading panel, with the same centring and a 50-unit top
        /// margin. It replaces whatever was in the container, including partly added cards.
        /// </summary>
        private void ShowErrorState(string errorMessage)
        {
            NewsContainer.Children.Clear();
            
            var errorPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 50, 0, 0)
            };
            
            var errorIcon = new TextBlock
            {
                Text = "⚠️",
                FontSize = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20)
            };
            
            var errorText = new TextBlock
            {
                Text = "Failed to load news",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Wrapping within a 400-unit MaxWidth keeps a long exception message from stretching
            // the panel across the page.
            var errorDetails = new TextBlock
            {
                Text = errorMessage,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14,
                Foreground = Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 400
            };

            errorPanel.Children.Add(errorIcon);
            errorPanel.Children.Add(errorText);
            errorPanel.Children.Add(errorDetails);
            NewsContainer.Children.Add(errorPanel);
        }

        /// <summary>
        /// Rebuilds the container from _newsItems in list order, with no sorting or filtering. For
        /// the static list that order is newest first.
        /// </summary>
        private void UpdateNewsUI()
        {
            NewsContainer.Children.Clear();
            
            // An empty list shows a message panel and returns early, so no cards are created.
            if (_newsItems.Count == 0)
            {
                var noNewsPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 50, 0, 0)
                };
                
                var noNewsIcon = new TextBlock
                {
                    Text = "📰",
                    FontSize = 48,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 20)
                };
                
                var noNewsText = new TextBlock
                {
                    Text = "No news available at the moment.",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 18,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.LightGray,
                    TextAlignment = TextAlignment.Center
                };

                noNewsPanel.Children.Add(noNewsIcon);
                noNewsPanel.Children.Add(noNewsText);
                NewsContainer.Children.Add(noNewsPanel);
                return;
            }

            // Create a card for each news item
            foreach (var newsItem in _newsItems)
            {
                // Each card is built fresh on every render, so nothing is reused between loads.
                var newsCard = CreateNewsCard(newsItem);
                NewsContainer.Children.Add(newsCard);
            }
        }

        /// <summary>
        /// FindResource throws if "NewsCardStyle" cannot be resolved, and the caller's catch shows
        /// that as the error panel. The "as Style" cast yields null, which means no style, when the
        /// resource exists but is not a Style.
        /// </summary>
        private Border CreateNewsCard(NewsItem newsItem)
        {
            var card = new Border
            {
                Style = FindResource("NewsCardStyle") as Style
            };

            var contentPanel = new StackPanel();

            // Title
            var titleText = new TextBlock
            {
                Text = newsItem.Title,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            contentPanel.Children.Add(titleText);

            // Date and Author
            var metaText = new TextBlock
            {
                Text = $"{newsItem.Date:MMMM dd, yyyy} • By {newsItem.Author}",
                FontSize = 12,
                Foreground = Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 15)
            };
            contentPanel.Children.Add(metaText);

            // Content
            var contentText = new TextBlock
            {
                Text = newsItem.Content,
                FontSize = 14,
                Foreground = Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22
            };
            contentPanel.Children.Add(contentText);
            
            // Tags (if any)
            if (newsItem.Tags.Count > 0)
            {
                // The WrapPanel moves chips onto new lines when they overflow. Each chip's 8-unit
                // right margin spaces them apart.
                var tagsPanel = new WrapPanel { Margin = new Thickness(0, 15, 0, 0) };
                foreach (var tag in newsItem.Tags)
                {
                    var tagBorder = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(228, 197, 113)),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(8, 4, 8, 4),
                        Margin = new Thickness(0, 0, 8, 0)
                    };
                    
                    var tagText = new TextBlock
                    {
                        Text = tag,
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.Black
                    };
                    
                    tagBorder.Child = tagText;
                    tagsPanel.Children.Add(tagBorder);
                }
                contentPanel.Children.Add(tagsPanel);
            }

            card.Child = contentPanel;
            return card;
        }

        /// <summary>
        /// Returns a new list on every call. The dates are 2, 5 and 8 days before the current time,
        /// so the items always look recent. Summary, Category and IsImportant are set here but are
        /// not shown by CreateNewsCard.
        /// </summary>
        private List<NewsItem> GetStaticNews()
        {
            return new List<NewsItem>
            {
                new NewsItem
                {
                    Id = 1,
                    Title = "🎉 Grand Opening Event!",
                    Content = "Join us for the grand opening celebration with epic rewards, special events, and exclusive prizes for all players! Experience the ultimate PvP adventure with custom events, daily rewards, and a thriving community. Don't miss out on this incredible opportunity!",
                    Summary = "Join us for the grand opening celebration with epic rewards and exclusive prizes!",
                    Date = DateTime.Now.AddDays(-2),
                    Category = "event",
                    Author = "Serenity Team",
                    IsImportant = true,
                    Tags = new List<string> { "event", "opening", "rewards" }
                },
                new NewsItem
                {
                    Id = 2,
                    Title = "⚔️ PvP Tournament Announced",
                    Content = "Get ready for the most epic PvP tournament in Serenity history! Compete against the best players and win amazing prizes including exclusive items, titles, and more. Registration opens next week!",
                    Summary = "Epic PvP tournament with amazing prizes and exclusive rewards!",
                    Date = DateTime.Now.AddDays(-5),
                    Category = "tournament",
                    Author = "Serenity Team",
                    IsImportant = true,
                    Tags = new List<string> { "pvp", "tournament", "prizes" }
                },
                new NewsItem
                {
                    Id = 3,
                    Title = "🔧 Server Maintenance & Updates",
                    Content = "We will be performing scheduled maintenance on Sunday from 2:00 AM to 4:00 AM UTC. During this time, the server will be offline for updates and improvements including performance optimizations, new custom items, balance adjustments, and enhanced anti-cheat system.",
                    Summary = "Scheduled maintenance with performance improvements and new features.",
                    Date = DateTime.Now.AddDays(-8),
                    Category = "maintenance",
                    Author = "Serenity Team",
                    IsImportant = false,
                    Tags = new List<string> { "maintenance", "updates", "performance" }
                }
            };
        }
    }
}
