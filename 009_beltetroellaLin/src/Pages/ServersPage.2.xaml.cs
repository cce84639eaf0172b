/*
 * Shows the server list and the favourite servers in two framed containers and switches between
 * them with a combined slide and fade. The constructor takes the servers view model from the
 * locator, resolves both child pages from the service provider and loads each into its frame.
 * ShowFavouritePage and ShowServersListPage run the animation and keep IsFavVisible and
 * IsListVisible set opposite to each other. OnNavigatedTo replaces the view model's added servers
 * with a passed list of strings and then asks it to check them.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.ServersPage;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for ServersPage.xaml
/// </summary>
public partial class ServersPage : UserControl, INavigable
{
	/// <summary>
	/// The two methods differ only in direction; in WPF positive Y points down. With offsetY 40,
	/// SlideAndFade starts the shown element 40 px higher and the hidden one moves 40 px down,
	/// while SlideDownAndFade starts the shown element 40 px lower and moves the hidden one 40 px
	/// up.
	/// </summary>
	public static class AnimationHelper
	{
        public static void SlideAndFade(
            FrameworkElement elementToShow,
            FrameworkElement elementToHide,
            double offsetY,
            double durationMs = 1500,
            Action? onComplete = null)
        {
            // The casts below need a TranslateTransform, so this must run first or they throw
            // InvalidCastException.
            EnsureTranslateTransform(elementToShow);
            EnsureTranslateTransform(elementToHide);

            var showUp = (TranslateTransform)elementToShow.RenderTransform;
            var hideDown = (TranslateTransform)elementToHide.RenderTransform;

            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

            var slideInY = new DoubleAnimation
            {
                From = -offsetY,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            var slideOutY = new DoubleAnimation
            {
                From = 0,
                To = offsetY,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            // Only the slide-out's Completed is handled, so the hidden element stays laid out
            // until its animation ends, then collapses and onComplete runs.
            slideOutY.Completed += (s, e) =>
            {
                elementToHide.Visibility = Visibility.Collapsed;
                onComplete?.Invoke();
            };

            // An element left collapsed by an earlier call would not render its animation, so it
            // is made visible before starting.
            elementToShow.Visibility = Visibility.Visible;

            // Each animation sets an explicit From, so a repeated call restarts cleanly from the
            // start values whatever the last held value was.
            showUp.BeginAnimation(TranslateTransform.YProperty, slideInY);
            elementToShow.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            hideDown.BeginAnimation(TranslateTransform.YProperty, slideOutY);
            elementToHide.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

		public static void SlideDownAndFade(
			FrameworkElement elementToShow,
			FrameworkElement elementToHide,
			double offsetY,
			double durationMs = 1500,
			Action? onComplete = null)
		{
			EnsureTranslateTransform(elementToShow);
			EnsureTranslateTransform(elementToHide);

			var showTransform = (TranslateTransform)elementToShow.RenderTransform;
			var hideTransform = (TranslateTransform)elementToHide.RenderTransform;

			var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

			var slideInY = new DoubleAnimation
			{
				From = offsetY,
				To = 0,
				Duration = TimeSpan.FromMilliseconds(durationMs),
				EasingFunction = easing
			};

			var slideOutY = new DoubleAnimation
			{
				From = 0,
				To = -offsetY,
				Duration = TimeSpan.FromMilliseconds(durationMs),
				EasingFunction = easing
			};

			var fadeIn = new DoubleAnimation
			{
				From = 0,
				To = 1,
				Duration = TimeSpan.FromMilliseconds(durationMs),
				EasingFunction = easing
			};

			var fadeOut = new DoubleAnimation
			{
				From = 1,
				To = 0,
				Duration = TimeSpan.FromMilliseconds(durationMs),
				EasingFunction = easing
			};

			slideOutY.Completed += (s, e) =>
			{
				elementToHide.Visibility = Visibility.Collapsed;
				onComplete?.Invoke();
			};

			elementToShow.Visibility = Visibility.Visible;

			showTransform.BeginAnimation(TranslateTransform.YProperty, slideInY);
			elementToShow.BeginAnimation(UIElement.OpacityProperty, fadeIn);

			hideTransform.BeginAnimation(TranslateTransform.YProperty, slideOutY);
			elementToHide.BeginAnimation(UIElement.OpacityProperty, fadeOut);
		}

		/// <summary>
		/// An existing TranslateTransform is reused; a null or any other transform is replaced and
		/// lost.
		/// </summary>
		private static void EnsureTranslateTransform(UIElement element)
		{
			if (element.RenderTransform is not TranslateTransform)
			{
				element.RenderTransform = new TranslateTransform();
			}
		}
	}

	/// <summary>
	/// Starts true with IsFavVisible false; the animated show methods return early when their flag
	/// is already set.
	/// </summary>
	public bool IsListVisible { get; private set; } = true;

	private readonly ServersViewModel _viewModel;

	ServersListPage _serversListPage;
	FavouriteServersPage _favouriteServersPage;

	public ServersPage()
	{
		// DataContext is set before InitializeComponent so bindings created by the XAML find the
		// view model at once.
		_viewModel = ViewModelLocator.ServersViewModel;
		DataContext = _viewModel;

		InitializeComponent();

		// GetRequiredService throws if either page is not registered.
		_serversListPage = AppServiceProvider.Provider.GetRequiredService<ServersListPage>();
		_favouriteServersPage = AppServiceProvider.Provider.GetRequiredService<FavouriteServersPage>();

		// Only the list page gets this view model here.
		_serversListPage.DataContext = _viewModel;
		ServersList.Navigate(_serversListPage);
		FavouriteServers.Navigate(_favouriteServersPage);
	}

	public bool IsFavVisible { get; private set; } = false;
	/// <summary>
	/// With skipAnimation the list is collapsed at once and the animation uses offset 0, so nothing
	/// slides but opacity still fades over 150 ms; this path does not check IsFavVisible and runs
	/// even when favourites are already shown.
	/// </summary>
	public void ShowFavouritePage(bool skipAnimation)
	{
		if (skipAnimation)
		{
			FrameContainerList.Visibility = Visibility.Collapsed;
			AnimationHelper.SlideDownAndFade(FrameContainerFav, FrameContainerList, 0, 150, () =>
			{
				Console.WriteLine("Transition complete.");
			});

			FavouriteServers.Visibility = Visibility.Visible;

			IsFavVisible = true;
			IsListVisible = false;
			return;
		}

		// The frame is made visible before the early return, so this holds even when favourites
		// are already marked visible.
		FavouriteServers.Visibility = Visibility.Visible;
		if (IsFavVisible)
			return;
		IsFavVisible = true;
		IsListVisible = false;
		AnimationHelper.SlideDownAndFade(FrameContainerFav, FrameContainerList, 40, 150, () =>
		{
			Console.WriteLine("Transition complete.");
		});
	}

	/// <summary>
	/// Mirrors ShowFavouritePage with SlideAndFade and the containers swapped, but leaves the
	/// ServersList frame's own visibility untouched.
	/// </summary>
	public void ShowServersListPage(bool skipAnimation)
	{
		if (skipAnimation)
		{
			FrameContainerFav.Visibility = Visibility.Collapsed;

			AnimationHelper.SlideAndFade(FrameContainerList, FrameContainerFav, 0, 150, () =>
			{
				Console.WriteLine("Transition complete.");
			});

			IsListVisible = true;
			IsFavVisible = false;
			return;
		}

		if (IsListVisible)
			return;

		IsListVisible = true;
		IsFavVisible = false;

		AnimationHelper.SlideAndFade(FrameContainerList, FrameContainerFav, 40, 150, () =>
		{
			Console.WriteLine("Transition complete.");
		});
	}

	/// <summary>
	/// Only a List&lt;string&gt; parameter has an effect; null or any other type is ignored. Clear
	/// then AddRange replaces the previous entries rather than appending, and CheckRequestServers
	/// runs only after the new list is in place.
	/// </summary>
	public void OnNavigatedTo(object parameter)
	{
		if (parameter is List<string> servers)
		{
			_viewModel.ServersAdded.Clear();
			_viewModel.ServersAdded.AddRange(servers);
			_viewModel.CheckRequestServers();
		}
	}
}
