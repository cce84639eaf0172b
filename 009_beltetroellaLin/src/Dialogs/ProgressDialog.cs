/*
 * Shows a progress dialog whose title and description come from ProgressDialogParams and whose bar
 * or ring is driven by ProgressChangedMessage broadcasts. ShowAsync registers with the
 * weak-reference messenger, resets the bar and fills in the texts. OnApplyTemplate repeats the
 * filling because the template parts may not exist yet when ShowAsync runs. OnProgressChanged
 * waits for the template before it touches any control and does its work through the
 * synchronization context provider. Dismiss unregisters, cancels the caller's token source, then
 * closes.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.Dialogs;

public class ProgressDialog : BaseDialogControl<ProgressDialogParams>, IProgressDialog
{
    #region Fields

    private const string TitleTextBlockName = "TitleTextBlock";
    private const string DescriptionTextBlockName = "DescriptionTextBlock";
    private const string ProgressBarName = "ProgressBar";
    private const string ProgressRingName = "ProgressRing";

    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();

    private TextBlock? _titleTextBlock;
    private TextBlock? _descriptionTextBlock;
    private ProgressBar? _progressBar;
    private ProgressRing? _progressRing;

    private ProgressDialogParams? _currentParams;

    #endregion

    #region Public methods

    public override async Task<DialogResult> ShowAsync(ProgressDialogParams parameter)
    {
        // The check keeps repeated ShowAsync calls on the same instance from registering twice,
        // which WeakReferenceMessenger would reject with an exception.
        if (!WeakReferenceMessenger.Default.IsRegistered<ProgressChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<ProgressChangedMessage>(this, OnProgressChanged);
        }

        // Each showing starts from zero, so a value left over from the previous run is not shown.
        ResetProgressBarValues();

        _currentParams = parameter;

        if (_titleTextBlock is not null)
        {
            // Before the template is applied these fields are null; the texts are then set later
            // in OnApplyTemplate from _currentParams.
            _titleTextBlock.Text = _currentParams?.Title ?? string.Empty;
        }

        if (_descriptionTextBlock is not null)
        {
            _descriptionTextBlock.Text = _currentParams?.Description ?? string.Empty;
        }

        return await base.ShowAsync(parameter);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _titleTextBlock = GetTemplateChild(TitleTextBlockName) as TextBlock;
        _descriptionTextBlock = GetTemplateChild(DescriptionTextBlockName) as TextBlock;
        _progressBar = GetTemplateChild(ProgressBarName) as ProgressBar;
        _progressRing = GetTemplateChild(ProgressRingName) as ProgressRing;

        ResetProgressBarValues();

        if (_titleTextBlock is not null)
        {
            _titleTextBlock.Text = _currentParams?.Title ?? string.Empty;
        }

        if (_descriptionTextBlock is not null)
        {
            _descriptionTextBlock.Text = _currentParams?.Description ?? string.Empty;
        }

        _applyTemplateTaskSource.TrySetResult(true);
    }

    private void ResetProgressBarValues()
    {
        if (_progressBar is not null)
        {
            // The bounds are only widened toward 0..100, never narrowed: a template Minimum of 10
            // becomes 0, while a Maximum of 200 stays 200.
            if (_progressBar.Minimum > 0)
            {
                _progressBar.Minimum = 0;
            }

            if (_progressBar.Maximum < 100)
            {
                _progressBar.Maximum = 100;
            }

            _progressBar.Value = 0;
        }
    }

    public override void Dismiss()
    {
        if (WeakReferenceMessenger.Default.IsRegistered<ProgressChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Unregister<ProgressChangedMessage>(this);
        }

        // Cancels the token source the caller passed in the parameters; if _currentParams is null
        // because the dialog was never shown, this step is skipped.
        _currentParams?.CancellationTokenSource.Cancel();

        base.Dismiss();
    }

    private void OnProgressChanged(object recipient, ProgressChangedMessage message)
    {
        // Messages that arrive before the bar and ring are found are dropped, not queued.
        if (_progressBar is null || _progressRing is null)
        {
            return;
        }

        ProviderLocator.SynchronizationContextProvider.Run(async () =>
        {
            // Holds the update until OnApplyTemplate has completed the task.
            await _applyTemplateTaskSource.Task;

            // With a known progress value the bar is shown and the ring stops; otherwise the ring
            // spins and the bar is collapsed.
            if (message.HasProgress)
            {
                _progressBar.Visibility = Visibility.Visible;
                _progressRing.IsActive = false;

                _progressBar.Value = message.Progress;
            }
            else
            {
                _progressRing.IsActive = true;
                _progressBar.Visibility = Visibility.Collapsed;
            }

            // A blank description in a message keeps the current text instead of clearing it.
            if (_descriptionTextBlock is not null &&
                !string.IsNullOrWhiteSpace(message.Description))
            {
                _descriptionTextBlock.Text = message.Description;
            }
        });
    }

    #endregion
}
