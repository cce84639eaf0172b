using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace beltetro.ellaLin.Services
{
    public class NavigationEventArgs : EventArgs
    {
        public FrameworkElement View { get; }

        public NavigationEventArgs(FrameworkElement view)
        {
            View = view;
        }
    }

    /// <summary>
    /// Shows Page types in a Frame and other FrameworkElements in a ContentControl. Each type is
    /// created once and cached, so returning to it reuses the same instance and its state.
    /// </summary>
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// One history shared by pages and views. Pages are pushed once, when first created; views
        /// push the previous view on each change.
        /// </summary>
        private readonly Stack<FrameworkElement> _viewHistory = new();
        private readonly Dictionary<Type, Page> _pageCache = new();
        private readonly Dictionary<Type, FrameworkElement> _viewCache = new();
        private Frame? _frame;
        private ContentControl? _contentControl;

        /// <summary>
        /// Gets the currently displayed view.
        /// </summary>
        /// <remarks>Use this property to access the actively rendered view.</remarks>
        public FrameworkElement? CurrentView => _currentView;

        private FrameworkElement? _currentView;
        public event EventHandler<NavigationEventArgs>? NavigatedViewChanged;

        /// <summary>
        /// Sets the frame to be used for rendering content.
        /// </summary>
        /// <remarks>Call this method to assign a specific frame for rendering content within the
        /// application. This is typically used to control where dynamic content is displayed.</remarks>
        /// <param name="frame">The frame object that defines the rendering area for content.</param>
        public void SetFrame(Frame frame)
        {
            _frame = frame;
        }

        /// <summary>
        /// Sets the content control to display dynamic content.
        /// </summary>
        /// <remarks>Use this method to assign a specific content control to be used for rendering
        /// dynamic content within the application context.</remarks>
        /// <param name="contentControl">The content control instance that defines where content will be displayed.</param>
        public void SetContentControl(ContentControl contentControl)
        {
            _contentControl = contentControl;
        }

        /// <summary>
        /// Navigates to a page or view of the specified type, optionally passing a parameter and controlling the
        /// navigation animation.
        /// </summary>
        /// <remarks>The view will be constructed if it is not already cached.</remarks>
        /// <typeparam name="T">The type of the page or view to navigate to. Must be assignable to System.Windows.Controls.Page or
        /// System.Windows.FrameworkElement.</typeparam>
        /// <param name="parameter">An optional parameter to pass to the target page or view.</param>
        /// <param name="slide">true to enable a slide animation during navigation; otherwise, false. The default is true.</param>
        /// <param name="pageType">The page type associated with the navigation. If specified, a navigation message is sent with the provided
        /// value.</param>
        /// <exception cref="InvalidOperationException">Thrown if the ContentControl or Frame required for navigation is not set, or if
        /// the target type is not supported.</exception>
        public void NavigateTo<T>(object? parameter = null, bool slide = true, PagesEnum pageType = PagesEnum.None)
        {
            // Re-enters on the UI thread, because WPF elements may only be created and touched
            // there.
            var dispatcher = Application.Current?.Dispatcher;

            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => NavigateTo<T>(parameter, slide, pageType));
                return;
            }

            var viewType = typeof(T);

            if (typeof(Page).IsAssignableFrom(viewType))
            {
                if (_frame == null)
                    throw new InvalidOperationException("Frame is not set.");

                // Navigating to the page already shown does nothing, and OnNavigatedTo is not
                // raised again.
                if (_frame.Content is Page current && current.GetType() == viewType)
                    return;

                if (!_pageCache.TryGetValue(viewType, out var page))
                {
                    page = (Page)Activator.CreateInstance(viewType)!;
                    _pageCache[viewType] = page;
                    _viewHistory.Push(page);
                }

                _frame.Navigate(page);

                if (page is INavigable navigable)
                {
                    navigable.OnNavigatedTo(parameter);
                }
            }
            else if (typeof(FrameworkElement).IsAssignableFrom(viewType))
            {
                if (_contentControl == null)
                    throw new InvalidOperationException("ContentControl is not set.");

                // For the view already shown, only the navigation message is sent, so listeners
                // still learn of the request.
                if (_currentView?.GetType() == viewType)
                {
                    if(pageType != PagesEnum.None)
                        WeakReferenceMessenger.Default.Send(new NavigatedMessage(pageType, parameter));

                    return;
                }

                if (!_viewCache.TryGetValue(viewType, out var view))
                {
                    view = (FrameworkElement)Activator.CreateInstance(viewType)!;
                    _viewCache[viewType] = view;
                }

                try
                {
                    // An InvalidOperationException thrown here is caught straight away, so the
                    // check never stops navigation.
                    if (view == _contentControl || IsAncestor(view, _contentControl))
                        throw new InvalidOperationException("Cannot assign control as its own child or ancestor.");
                }
                catch (InvalidOperationException)
                {
                }

                // Pushed before the switch so GoBack can return to the view being left.
                if (_currentView != null)
                {
                    _viewHistory.Push(_currentView);
                }

                NavigateToView(view, slide);

                if (view is INavigable navigable)
                {
                    navigable.OnNavigatedTo(parameter);
                }

                // Raised here at the start of a slide, and again from the storyboard when the
                // slide completes.
                NavigatedViewChanged?.Invoke(this, new NavigationEventArgs(view));

                if (pageType != PagesEnum.None)
                    WeakReferenceMessenger.Default.Send(new NavigatedMessage(pageType, parameter));
            }
            else
            {
                throw new InvalidOperationException("Unsupported navigation type.");
            }
        }
        public void NavigateTo(Type targetType, object? parameter = null, bool slide = true, PagesEnum page = PagesEnum.None)
        {
            var method = typeof(NavigationService)
                .GetMethods()
                .FirstOrDefault(m => m?.Name == "NavigateTo" && m.IsGenericMethod && m.GetParameters().Length == 3);

            if (method == null)
                throw new InvalidOperationException("Matching NavigateTo<T> method not found.");

            var generic = method.MakeGenericMethod(targetType);
            generic.Invoke(this, new object?[] { parameter, slide, page });
        }


        /// <summary>
        /// Navigates to the previous view in the history, if available.
        /// </summary>
        /// <remarks>If navigation to the splash screen is attempted, the method silently ignores the
        /// request. This prevents returning to the splash screen after navigation has occurred.</remarks>
        public void GoBack()
        {
            // Reads the top entry of the history, which is the one shown next.
            if (_contentControl != null && _viewHistory.Count > 0)
            {
                // Stack.Peek returns the top entry without removing it.
                var previousView = _viewHistory.Peek();
                if (previousView is SplashPage)
                    return;

                // The top entry is shown and removed. Showing it does not push the current view,
                // so going back cannot be undone by going forward.
                var lastView = _viewHistory.Pop();
                if (lastView is Page lastPage)
                    _frame?.Navigate(lastPage);
                else
                    NavigateToView(lastView, slide: true);
            }
            else if (_frame?.CanGoBack == true)
            {
                _frame.GoBack();
            }
        }

        /// <summary>
        /// Navigates to the specified view, optionally animating the transition between views.
        /// </summary>
        /// <remarks>If both the current view and the target view carry coordinates in their Tag property,
        /// the slide direction is determined by comparing them. If there is no current view or if slide is set to
        /// false, the view is displayed immediately without animation.</remarks>
        /// <param name="view">The view to navigate to. If equal to the current view, navigation is not performed.</param>
        /// <param name="slide">true to animate the transition using a slide effect; otherwise, false to display the view immediately.</param>
        /// <exception cref="InvalidOperationException">Thrown if the content control is not set.</exception>
        private void NavigateToView(FrameworkElement view, bool slide)
        {
            if (_contentControl == null)
                throw new InvalidOperationException("ContentControl is not set.");

            // The first view, or content that is not a FrameworkElement, is shown directly with no
            // animation.
            if (_contentControl.Content is FrameworkElement currentView)
            {
                if (currentView == view)
                    return;

                // Tags hold "x,y" grid positions. For example, moving from "0,0" to "1,0" slides
                // left, and moving from "0,1" to "0,0" slides down. The x difference is checked
                // before y.
                var (hasCoords1, x1, y1) = ParseCoordinates(currentView.Tag?.ToString());
                var (hasCoords2, x2, y2) = ParseCoordinates(view.Tag?.ToString());

                var newFrame = new Grid();

                if (slide)
                {
                    var direction = NavigationDirection.None;

                    if (direction == NavigationDirection.None && hasCoords1 && hasCoords2)
                    {
                        if (x2 > x1)
                            direction = NavigationDirection.Left;
                        else if (x2 < x1)
                            direction = NavigationDirection.Right;
                        else if (y2 > y1)
                            direction = NavigationDirection.Up;
                        else if (y2 < y1)
                            direction = NavigationDirection.Down;
                    }

                    // Both views sit in one Grid so the old view can fade out while the new one
                    // fades in on top.
                    var currentPresenter = new ContentPresenter
                    {
                        Content = currentView,
                        Opacity = 1,
                        RenderTransform = new TranslateTransform(0, 0)
                    };

                    var newPresenter = new ContentPresenter
                    {
                        Content = view,
                        Opacity = 0,
                        RenderTransform = new TranslateTransform()
                    };

                    // Sets the start offset of the incoming view. When no direction is found,
                    // AnimateContent still starts it from the right.
                    ApplyDirectionTransform(newPresenter, direction);

                    newFrame.Children.Add(currentPresenter);
                    newFrame.Children.Add(newPresenter);

                    _contentControl.Content = newFrame;

                    AnimateContent(newPresenter, currentPresenter, view, direction);
                }
                else
                {
                    _contentControl.Content = view;
                }
            }
            else
            {
                _contentControl.Content = view;
            }

            // Set straight away so repeat calls during the 150 ms slide see the target as current.
            _currentView = view;
        }

        /// <summary>
        /// Outgoing and incoming views move 100 units in the same direction while their opacity
        /// crosses over. When finished, the view is placed directly in the ContentControl and the
        /// temporary Grid is dropped.
        /// </summary>
        private void AnimateContent(ContentPresenter newFrame, ContentPresenter oldFrame, object view, NavigationDirection direction)
        {
            double newStartX, newStartY, oldEndX, oldEndY;
            switch (direction)
            {
                case NavigationDirection.Left:
                    (newStartX, newStartY, oldEndX, oldEndY) = (100.0, 0.0, -100.0, 0.0); break;
                case NavigationDirection.Right:
                    (newStartX, newStartY, oldEndX, oldEndY) = (-100.0, 0.0, 100.0, 0.0); break;
                case NavigationDirection.Up:
                    (newStartX, newStartY, oldEndX, oldEndY) = (0.0, 100.0, 0.0, -100.0); break;
                case NavigationDirection.Down:
                    (newStartX, newStartY, oldEndX, oldEndY) = (0.0, -100.0, 0.0, 100.0); break;
                default:
                    (newStartX, newStartY, oldEndX, oldEndY) = (100.0, 0.0, -100.0, 0.0); break;
            }

            ((TranslateTransform)newFrame.RenderTransform).X = newStartX;
            ((TranslateTransform)newFrame.RenderTransform).Y = newStartY;

            var storyboard = new System.Windows.Media.Animation.Storyboard();
            var duration = TimeSpan.FromMilliseconds(150);

            storyboard.Children.Add(CreateDoubleAnimation(oldFrame, "Opacity", 1, 0, duration));
            storyboard.Children.Add(CreateDoubleAnimation(oldFrame, "(RenderTransform).(TranslateTransform.X)", 0, oldEndX, duration));
            storyboard.Children.Add(CreateDoubleAnimation(oldFrame, "(RenderTransform).(TranslateTransform.Y)", 0, oldEndY, duration));
            storyboard.Children.Add(CreateDoubleAnimation(newFrame, "Opacity", 0, 1, duration));
            storyboard.Children.Add(CreateDoubleAnimation(newFrame, "(RenderTransform).(TranslateTransform.X)", newStartX, 0, duration));
            storyboard.Children.Add(CreateDoubleAnimation(newFrame, "(RenderTransform).(TranslateTransform.Y)", newStartY, 0, duration));

            storyboard.Completed += (s, e) =>
            {
                // Takes the view out of the temporary Grid's presenter and makes it the control's
                // content again.
                if (!ReferenceEquals(_currentView, view))
                    return;

                _contentControl.Content = view;
                _currentView = view as FrameworkElement;
                NavigatedViewChanged?.Invoke(this, new NavigationEventArgs((FrameworkElement)view));
            };

            storyboard.Begin();
        }

        /// <summary>
        /// Accepts only exactly two comma-separated integers. Anything else, including null, counts
        /// as having no coordinates.
        /// </summary>
        private static (bool, int, int) ParseCoordinates(string? tag)
        {
            var parts = tag?.Split(',');
            if (parts != null && parts.Length == 2 &&
                int.TryParse(parts[0], out int x) &&
                int.TryParse(parts[1], out int y))
            {
                return (true, x, y);
            }
            return (false, 0, 0);
        }

        private static void ApplyDirectionTransform(ContentPresenter frame, NavigationDirection direction)
        {
            var transform = (TranslateTransform)frame.RenderTransform;
            switch (direction)
            {
                case NavigationDirection.Left: transform.X = 100; break;
                case NavigationDirection.Right: transform.X = -100; break;
                case NavigationDirection.Up: transform.Y = 100; break;
                case NavigationDirection.Down: transform.Y = -100; break;
            }
        }

        /// <summary>
        /// Walks up the logical tree, not the visual tree. A node counts as its own ancestor.
        /// </summary>
        private static bool IsAncestor(DependencyObject child, DependencyObject parent)
        {
            while (child != null)
            {
                if (child == parent) return true;
                child = LogicalTreeHelper.GetParent(child);
            }
            return false;
        }

        private static System.Windows.Media.Animation.DoubleAnimation CreateDoubleAnimation(
            DependencyObject target, string property, double from, double to, TimeSpan duration)
        {
            var animation = new System.Windows.Media.Animation.DoubleAnimation(from, to, duration);
            System.Windows.Media.Animation.Storyboard.SetTarget(animation, target);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            return animation;
        }
    }
}
