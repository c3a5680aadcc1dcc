/*
 * Code-behind for a WPF page that fills the EventsContainer panel with event cards. When the page
 * loads, it first shows a loading placeholder. It then gets the list from the injected content
 * service, or from a built-in list when no service was given, and rebuilds the container as cards,
 * an empty-state message, or an error panel. Each of these views clears the container first, so
 * only one of them is ever visible.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BraleDex
{
    public partial class EventsPage : Page
    {
        /// <summary>
        /// Optional source of events; when null, the page uses the built-in list from
        /// GetStaticEvents instead.
        /// </summary>
        private readonly ContentService? _contentService;
        /// <summary>
        /// Holds the most recent result of LoadEventsAsync; UpdateEventsUI reads it to build the
        /// cards. It starts as an empty list, so it is never null before the first load.
        /// </summary>
        private List<EventItem> _eventItems = new();

        /// <summary>
        /// The service parameter defaults to null, so the page can be built without one and still
        /// show the built-in events.
        /// </summary>
        public EventsPage(ContentService? contentService = null)
        {
            try
            {
                InitializeComponent();
                _contentService = contentService;
                
                // Loading starts on the Loaded event rather than in the constructor, so the XAML
                // elements are ready. WPF can raise Loaded again when the page is shown again, and
                // each time the list is fetched and redrawn. The task is discarded on purpose,
                // because LoadEventsAsync catches its own exceptions.
                this.Loaded += (s, e) => { _ = LoadEventsAsync(); };
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs the loading sequence: placeholder, then fetch, then render. Any exception from the
        /// fetch or the rendering is shown in the error panel instead of reaching the caller.
        /// </summary>
        private async Task LoadEventsAsync()
        {
            try
            {
                // Show loading state
                ShowLoadingState();

                // With no service there is nothing to await, so the built-in list is used at once.
                if (_contentService != null)
                {
                    // The await returns on the UI thread, so the code after it can touch
                    // EventsContainer directly.
                    _eventItems = await _contentService.GetEventsAsync();
                }
                else
                {
                    // Fallback to static content
                    _eventItems = GetStaticEvents();
                }

                // Replaces the loading placeholder with the cards, or with the empty-state panel
                // when the list is empty.
                UpdateEventsUI();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, under a fixed title.
                ShowErrorState(ex.Message);
            }
        }

        /// <summary>
        /// Draws a centred "loading" text over a row of dots, replacing whatever the container held
        /// before.
        /// </summary>
        private void ShowLoadingState()
        {
            // Clearing first stops the placeholder from stacking on top of earlier cards or an
            // earlier error panel.
            EventsContainer.Children.Clear();
            
            var loadingPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 50, 0, 0)
            };
            
            var loadingText = new TextBlock
            {
                Text = "Loading upcoming events...",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 18,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Color.FromRgb(228, 197, 113)),
                Margin = new Thickness(0, 0, 0, 20)
            };

            var dotsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Adds three gold dots at reduced opacity; nothing here animates them.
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
                dotsPanel.Children.Add(dot);
            }

            loadingPanel.Children.Add(loadingText);
            loadingPanel.Children.Add(dotsPanel);
            EventsContainer.Children.Add(loadingPanel);
        }

        /// <summary>
        /// Builds the error view: a warning icon, a bold title, and the given message wrapped to at
        /// most 400 pixels wide.
        /// </summary>
        private void ShowErrorState(string errorMessage)
        {
            EventsContainer.Children.Clear();
            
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
            
            var errorTitle = new TextBlock
            {
                Text = "Failed to load events",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 10)
            };

            // Wrapping plus MaxWidth keeps a long exception message in a centred column instead of
            // one very wide line.
            var errorMessageBlock = new TextBlock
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
            errorPanel.Children.Add(errorTitle);
            errorPanel.Children.Add(errorMessageBlock);
            EventsContainer.Children.Add(errorPanel);
        }

        /// <summary>
        /// Clears the container and adds one card per event, in list order. An empty list instead
        /// gets a single "no events" panel.
        /// </summary>
        private void UpdateEventsUI()
        {
            EventsContainer.Children.Clear();

            // An empty list is shown as a message, not a blank area.
            if (_eventItems.Count == 0)
            {
                var noEventsPanel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 50, 0, 0)
                };
                
                var noEventsIcon = new TextBlock
                {
                    Text = "🎯",
                    FontSize = 48,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 20)
                };
                
                var noEventsText = new TextBlock
                {
                    Text = "No events available at the moment.",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontSize = 18,
                    FontWeight = FontWeights.Medium,
                    Foreground = Brushes.LightGray,
                    TextAlignment = TextAlignment.Center
                };

                noEventsPanel.Children.Add(noEventsIcon);
                noEventsPanel.Children.Add(noEventsText);
                EventsContainer.Children.Add(noEventsPanel);
                // Returning here keeps the card loop from running on the empty list.
                return;
            }

            // Cards appear in the same order the service or the built-in list returned them.
            foreach (var eventItem in _eventItems)
            {
                var eventCard = CreateEventCard(eventItem);
                EventsContainer.Children.Add(eventCard);
            }
        }

        /// <summary>
        /// Builds one card as a Border around a vertical stack: title, status and type, dates,
        /// description, then rewards and participants when they apply.
        /// </summary>
        private Border CreateEventCard(EventItem eventItem)
        {
            // FindResource throws if no resource has this key. The "as" cast leaves Style null if
            // the resource is not a Style.
            var card = new Border
            {
                Style = FindResource("EventCardStyle") as Style
            };

            var mainPanel = new StackPanel();

            // Title
            var titleText = new TextBlock
            {
                Text = eventItem.Title,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            mainPanel.Children.Add(titleText);

            // Status and Type
            var statusColor = GetStatusColor(eventItem.Status);
            // Shows the status in upper case with the type after a bullet, coloured by
            // GetStatusColor. For example, "upcoming" and "tournament" become "UPCOMING •
            // tournament" in amber.
            var statusText = new TextBlock
            {
                Text = $"{eventItem.Status.ToUpper()} • {eventItem.Type}",
                FontSize = 12,
                Foreground = statusColor,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            mainPanel.Children.Add(statusText);

            // Dates
            var datesText = new TextBlock
            {
                Text = $"{eventItem.StartDate:MMMM dd, yyyy} - {eventItem.EndDate:MMMM dd, yyyy}",
                FontSize = 12,
                Foreground = Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 15)
            };
            // The dates line above shows the month name, a two-digit day and a four-digit year for
            // both the start and the end date.
            mainPanel.Children.Add(datesText);

            // Description
            var descriptionText = new TextBlock
            {
                Text = eventItem.Description,
                FontSize = 14,
                Foreground = Brushes.LightGray,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                Margin = new Thickness(0, 0, 0, 15)
            };
            mainPanel.Children.Add(descriptionText);

            // Rewards (only if not empty)
            if (!string.IsNullOrEmpty(eventItem.Rewards))
            {
                // This line is added only when Rewards is neither null nor empty.
                var rewardsText = new TextBlock
                {
                    Text = $"Rewards: {eventItem.Rewards}",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(228, 197, 113)),
                    FontWeight = FontWeights.Medium,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                mainPanel.Children.Add(rewardsText);
            }

            // Participants (if applicable)
            if (eventItem.MaxParticipants > 0)
            {
                // Shown only when MaxParticipants is above zero. The built-in tournament shows
                // "Participants: 0/100", while the daily event (-1) and maintenance (0) show no
                // participants line.
                var participantsText = new TextBlock
                {
                    Text = $"Participants: {eventItem.Participants}/{eventItem.MaxParticipants}",
                    FontSize = 12,
                    Foreground = Brushes.LightGray,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                mainPanel.Children.Add(participantsText);
            }

            card.Child = mainPanel;
            return card;
        }

        /// <summary>
        /// Matches the status without regard to case, so "Ongoing" and "ongoing" both get green.
        /// Any other value falls through to white.
        /// </summary>
        private Brush GetStatusColor(string status)
        {
            // Upcoming and ongoing get new brushes on each call. Completed and unknown statuses
            // use the shared system brushes.
            return status.ToLower() switch
            {
                "upcoming" => new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                "ongoing" => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                "completed" => Brushes.LightGray,
                _ => Brushes.White
            };
        }

        /// <summary>
        /// Returns the built-in list used when no content service is injected. Its dates are
        /// computed from DateTime.Now on every call, so the items keep their relative timing
        /// whenever the page loads.
        /// </summary>
        private List<EventItem> GetStaticEvents()
        {
            // The three items cover the card layout's cases: one with a participant cap, one
            // uncapped (-1), and one with no participant line (0).
            return new List<EventItem>
            {
                new EventItem
                {
                    // The daily event starts five days in the past and ends in 25 days, so it
                    // spans the present. Its Status strings are fixed here and are not computed
                    // from the dates.
                    Id = 1,
                    Title = "⚔️ PvP Tournament",
                    Description = "Epic PvP tournament with amazing rewards and exclusive prizes for all participants. Compete against the best players and prove your skills!",
                    StartDate = DateTime.Now.AddDays(7),
                    EndDate = DateTime.Now.AddDays(9),
                    Status = "upcoming",
                    Type = "tournament",
                    Rewards = "Exclusive items, titles, and special rewards",
                    Participants = 0,
                    MaxParticipants = 100,
                    IsRegistrationRequired = true
                },
                new EventItem
                {
                    Id = 2,
                    Title = "🎁 Daily Rewards Event",
                    Description = "Log in daily to receive amazing rewards including experience boosters, special items, and exclusive cosmetics!",
                    StartDate = DateTime.Now.AddDays(-5),
                    EndDate = DateTime.Now.AddDays(25),
                    Status = "ongoing",
                    Type = "special",
                    Rewards = "Daily login rewards and exclusive items",
                    Participants = 150,
                    MaxParticipants = -1,
                    IsRegistrationRequired = false
                },
                new EventItem
                {
                    Id = 3,
                    Title = "🔧 Server Maintenance",
                    Description = "Scheduled maintenance for server improvements and updates. The server will be offline during this time.",
                    StartDate = DateTime.Now.AddDays(3),
                    EndDate = DateTime.Now.AddDays(3).AddHours(2),
                    Status = "upcoming",
                    Type = "maintenance",
                    Rewards = "Compensation rewards after maintenance",
                    Participants = 0,
                    MaxParticipants = 0,
                    IsRegistrationRequired = false
                }
            };
        }
    }
}
