/*
 * Shows a title, a description and either a progress bar or a spinning ring while an operation
 * runs. ShowAsync subscribes to ProgressChangedMessage through WeakReferenceMessenger and fills
 * the texts from ProgressDialogParams. Each message then switches between the determinate bar and
 * the indeterminate ring and may replace the description. Dismiss unsubscribes and cancels the
 * operation's CancellationTokenSource before ending the dialog with Cancel.
 */
#nullable enable

using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Dialogs;

public class ProgressDialog : BaseDialogControl<ProgressDialogParams>, IProgressDialog
{
    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();
    
    private TextBlock? _titleTextBlock;
    private TextBlock? _descriptionTextBlock;
    private ProgressBar? _progressBar;
    private ProgressRing? _progressRing;
    
    private const string TitleTextBlockName = "TitleTextBlock";
    private const string DescriptionTextBlockName = "DescriptionTextBlock";
    private const string ProgressBarName = "ProgressBar";
    private const string ProgressRingName = "ProgressRing";
    
    private ProgressDialogParams? _currentParams;

    public override async Task<DialogResult> ShowAsync(ProgressDialogParams parameter)
    {
        // WeakReferenceMessenger throws when the same recipient registers twice for one message
        // type, so this check lets ShowAsync run again for a later operation.
        if (!WeakReferenceMessenger.Default.IsRegistered<ProgressChangedMessage>(this))
            WeakReferenceMessenger.Default.Register<ProgressChangedMessage>(this, OnProgressChanged);

        ResetProgressBarValues();
        
        // The texts are set here when the template is already applied, and again in
        // OnApplyTemplate when it is applied later. Either way they come from _currentParams, and
        // a null title or description becomes empty.
        _currentParams = parameter;
        
        if (_titleTextBlock is not null)
            _titleTextBlock.Text = _currentParams?.Title ?? string.Empty;
        
        if (_descriptionTextBlock is not null)
            _descriptionTextBlock.Text = _currentParams?.Description ?? string.Empty;
        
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
            _titleTextBlock.Text = _currentParams?.Title ?? string.Empty; 
        
        if (_descriptionTextBlock is not null)
            _descriptionTextBlock.Text = _currentParams?.Description ?? string.Empty; 
        
        _applyTemplateTaskSource.TrySetResult(true);
    }

    /// <summary>
    /// Widens the range to include 0 to 100 and zeroes the value. For example, Minimum 10 and
    /// Maximum 50 become 0 and 100, while a Maximum of 200 is kept; a missing bar is skipped.
    /// </summary>
    private void ResetProgressBarValues()
    {
        if (_progressBar is not null)
        {
            if (_progressBar.Minimum > 0D)
                _progressBar.Minimum = 0D;
            
            if (_progressBar.Maximum < 100D)
                _progressBar.Maximum = 100D;
            
            _progressBar.Value = 0D;
        }
    }

    public override void Dismiss()
    {
        if (WeakReferenceMessenger.Default.IsRegistered<ProgressChangedMessage>(this))
            WeakReferenceMessenger.Default.Unregister<ProgressChangedMessage>(this);
        
        // Cancels the token source the operation was given, so dismissing the dialog also asks
        // that operation to stop; with no parameters nothing is cancelled.
        _currentParams?.CancellationTokenSource.Cancel();
        base.Dismiss();
    }

    /// <summary>
    /// Messages that arrive before both the bar and the ring exist are dropped. The update runs
    /// through SynchronizationContextProvider and first waits for the template to be applied.
    /// </summary>
    private void OnProgressChanged(object recipient, ProgressChangedMessage message)
    {
        if (_progressBar is null || _progressRing is null)
            return;
        
        ProviderLocator.SynchronizationContextProvider.Run(async () =>
        {
            await _applyTemplateTaskSource.Task;
            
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

            // A blank description keeps the current text, so a message can update progress alone.
            if (_descriptionTextBlock is not null && !string.IsNullOrWhiteSpace(message.Description))
                _descriptionTextBlock.Text = message.Description;
        });
    }
}
