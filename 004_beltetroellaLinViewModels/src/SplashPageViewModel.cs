/*
 * Mirrors application status broadcasts onto a bindable progress line for the splash screen. The
 * constructor subscribes at once, and each non-error status replaces ProgressText with its first
 * message text, or empty if there is none. When the progress type is Loading, the localized
 * loading word goes in front. Error statuses leave the last text in place.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.ViewModels
{
	public class SplashPageViewModel : ObservableObject
	{
		private string _progressText;

		public SplashPageViewModel()
		{
			WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);

		}
		public string ProgressText
		{
			get => _progressText;
			private set => SetProperty(ref _progressText, value);
		}

		private void OnStatusChanged(object recipient, StatusChangedMessage message)
		{
			if (message.Status == StatusType.Error) return;
			string progressText = message.Messages.FirstOrDefault() ?? string.Empty;
			if (message.ProgressStatusType == ProgressStatusType.Loading)
				progressText = $"{Application.Current.TryFindResource("LoadingString")} {progressText}";

			ProgressText = progressText;
		}
	}
}
