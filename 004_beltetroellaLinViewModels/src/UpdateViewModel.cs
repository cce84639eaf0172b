/*
 * Drives the update banner. It holds the change log, the download link and visibility flags, and
 * runs the download and install when the update command fires. The change log follows language
 * changes by picking the matching entry from ChangeLogs. UpdateUrl and ChangeLogs are filled from
 * outside.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using static beltetro.ellaLin.Core.DialogLocator;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.ViewModels
{
	public class UpdateViewModel : ObservableObject
	{
		private bool _isUpdateVisible;
		private bool _isDownloading;
		private int _downloadProgress;
		private string _changeLog = string.Empty;

		public UpdateViewModel()
		{
			UpdateCommand = new AsyncRelayCommand(UpdateExecuteAsync);
			CloseCommand = new RelayCommand(CloseExecute);
			// The guard keeps the recipient from registering twice, which the messenger rejects
			// with an exception.
			if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
				WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
		}
		public IRelayCommand UpdateCommand { get; }
		public IRelayCommand CloseCommand { get; }
		public string ChangeLog
		{
			get => _changeLog;
			set => SetProperty(ref _changeLog, value);
		}
		public string UpdateUrl { get; set; } = string.Empty;
		public bool IsUpdateVisible
		{
			get => _isUpdateVisible;
			set => SetProperty(ref _isUpdateVisible, value);
		}
		public bool IsDownloading
		{
			get => _isDownloading;
			set => SetProperty(ref _isDownloading, value);
		}
		
		public Dictionary<string, string> ChangeLogs { get; } = new Dictionary<string, string>();

		#region Update Model

		/// <summary>
		/// Nothing happens without UpdateUrl. The progress dialog is not awaited and shares the
		/// cancellation source with the download. Installation is tried only after a successful
		/// download. On either result the dialog is dismissed and IsDownloading is reset.
		/// </summary>
		private async Task UpdateExecuteAsync()
		{
			if (string.IsNullOrEmpty(UpdateUrl))
				return;
			IsDownloading = true;

			var cts = new CancellationTokenSource();
			ProgressDialog.ShowAsync(new ProgressDialogParams(
					Application.Current.TryFindResource("UpdatingString")?.ToString() ?? "Updating...",
					Application.Current.TryFindResource("UpdatingDialogDescriptionString")?.ToString() ?? "Please wait while the application is being updated.",
					cts)
			{ });

			var result = await ProviderLocator.UpdateProvider.TryDownloadUpdateAsync(UpdateUrl, cts.Token);
			if (result)
			{
				await ProviderLocator.UpdateProvider.TryUpdateAsync();
			}
			ProgressDialog.Dismiss();
			IsDownloading = false;
		}

		private void CloseExecute()
		{
			IsUpdateVisible = false;
		}
		#endregion

		/// <summary>
		/// An unknown language code falls back to the first entry in the dictionary's enumeration
		/// order. With an empty dictionary that entry is the default pair, so ChangeLog becomes
		/// null.
		/// </summary>
		private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
		{
			// обновление ChangeLog
			ChangeLog = ChangeLogs.TryGetValue(message.LanguageCode, out var changeLog) ?
				changeLog :
				// если ничего не нашли, то берем первое значение из словаря
				ChangeLogs.FirstOrDefault().Value;
		}
	}
}
