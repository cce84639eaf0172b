/*
 * Error dialog that shows a title, up to two error messages and an optional block of technical
 * details built from its parameters and app settings. Parameters can arrive before or after the
 * template is applied, so ShowAsync and OnApplyTemplate both run ConfigureUi, which updates only
 * the parts found in the template. The primary button text and the page it opens both depend on
 * the error status type, while the secondary button only dismisses. Each detail row is hidden when
 * its value is blank, and the whole detail block is hidden when every value is blank.
 */
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Settings;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Dialogs;

public class StatusErrorDialog : BaseDialogControl<StatusErrorDialogParams>, IStatusErrorDialog
{
    /// <summary>
    /// These names must match the part names in the control template. Otherwise the matching field
    /// stays null and that part is left untouched.
    /// </summary>
    private const string TitleTextBlockName = "TitleTextBlock";
    private const string FirstErrorTextBlockName = "FirstErrorTextBlock";
    private const string SecondErrorTextBlockName = "SecondErrorTextBlock";

    private const string DividerBorderName = "DividerBorder";
    private const string TechBlockBorderName = "TechBlockBorder";

    private const string TechDetailsTitleTextBlockName = "TechDetailsTitleTextBlock";

    private const string EndpointRowName = "EndpointRow";
    private const string EndpointValueTextBlockName = "EndpointValueTextBlock";

    private const string StatusRowName = "StatusRow";
    private const string StatusValueTextBlockName = "StatusValueTextBlock";

    private const string RequestIdRowName = "RequestIdRow";
    private const string RequestIdValueTextBlockName = "RequestIdValueTextBlock";

    private const string ServerReplyRowName = "ServerReplyRow";
    private const string ServerReplyValueTextBlockName = "ServerReplyValueTextBlock";

    private const string DomainRowName = "DomainRow";
    private const string DomainValueTextBlockName = "DomainValueTextBlock";

    private const string BuildRowName = "BuildRow";
    private const string BuildValueTextBlockName = "BuildValueTextBlock";

    /// <summary>
    /// These are resource keys for the primary button text, not the text itself.
    /// </summary>
    private const string ContactSupportString = "ContactSupportString";
    private const string BuyNewCodeString = "BuyNewCodeString";

    private TextBlock _titleTextBlock;
    private TextBlock _firstErrorTextBlock;
    private TextBlock _secondErrorTextBlock;

    private Border _dividerBorder;
    private Border _techBlockBorder;

    private TextBlock _techDetailsTitleTextBlock;
    private FrameworkElement _endpointRow;
    private TextBlock _endpointValueTextBlock;

    private FrameworkElement _statusRow;
    private TextBlock _statusValueTextBlock;

    private FrameworkElement _requestIdRow;
    private TextBlock _requestIdValueTextBlock;

    private FrameworkElement _serverReplyRow;
    private TextBlock _serverReplyValueTextBlock;

    private FrameworkElement _domainRow;
    private TextBlock _domainValueTextBlock;

    private FrameworkElement _buildRow;
    private TextBlock _buildValueTextBlock;

    /// <summary>
    /// Keeps a repeated template application from attaching a second Dismiss handler to the
    /// secondary button.
    /// </summary>
    private bool _secondaryButtonSubscribed;
    private StatusErrorDialogParams _params;

    /// <summary>
    /// Stores the parameters and fills any parts already found before the base class shows the
    /// dialog. The base task is returned as is.
    /// </summary>
    public override Task<Models.DialogResult> ShowAsync(StatusErrorDialogParams parameter)
    {
        _params = parameter;
        ConfigureUi();

        return base.ShowAsync(parameter);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _titleTextBlock = GetTemplateChild(TitleTextBlockName) as TextBlock;
        _firstErrorTextBlock = GetTemplateChild(FirstErrorTextBlockName) as TextBlock;
        _secondErrorTextBlock = GetTemplateChild(SecondErrorTextBlockName) as TextBlock;

        _dividerBorder = GetTemplateChild(DividerBorderName) as Border;
        _techBlockBorder = GetTemplateChild(TechBlockBorderName) as Border;

        _techDetailsTitleTextBlock = GetTemplateChild(TechDetailsTitleTextBlockName) as TextBlock;

        _endpointRow = GetTemplateChild(EndpointRowName) as FrameworkElement;
        _endpointValueTextBlock = GetTemplateChild(EndpointValueTextBlockName) as TextBlock;

        _statusRow = GetTemplateChild(StatusRowName) as FrameworkElement;
        _statusValueTextBlock = GetTemplateChild(StatusValueTextBlockName) as TextBlock;

        _requestIdRow = GetTemplateChild(RequestIdRowName) as FrameworkElement;
        _requestIdValueTextBlock = GetTemplateChild(RequestIdValueTextBlockName) as TextBlock;

        _serverReplyRow = GetTemplateChild(ServerReplyRowName) as FrameworkElement;
        _serverReplyValueTextBlock = GetTemplateChild(ServerReplyValueTextBlockName) as TextBlock;

        _domainRow = GetTemplateChild(DomainRowName) as FrameworkElement;
        _domainValueTextBlock = GetTemplateChild(DomainValueTextBlockName) as TextBlock;

        _buildRow = GetTemplateChild(BuildRowName) as FrameworkElement;
        _buildValueTextBlock = GetTemplateChild(BuildValueTextBlockName) as TextBlock;

        // If SecondaryButton is null here, the flag stays false and the subscription is tried
        // again on the next template application.
        if (!_secondaryButtonSubscribed && SecondaryButton != null)
        {
            SecondaryButton.Click += (_, _) => Dismiss();
            _secondaryButtonSubscribed = true;
        }

        ConfigureUi();
    }

    private void ConfigureUi()
    {
        if (_titleTextBlock != null)
        {
            // A missing title clears the text instead of keeping an earlier value.
            _titleTextBlock.Text = _params?.Title ?? string.Empty;
        }

        if (_firstErrorTextBlock != null)
        {
            // A null or empty message collapses its block. Whitespace-only text still counts as
            // content here, unlike the detail rows, which use IsNullOrWhiteSpace.
            if (!string.IsNullOrEmpty(_params?.FirstErrorMessage))
            {
                _firstErrorTextBlock.Text = _params.FirstErrorMessage;
                _firstErrorTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                _firstErrorTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        if (_secondErrorTextBlock != null)
        {
            if (!string.IsNullOrEmpty(_params?.SecondErrorMessage))
            {
                _secondErrorTextBlock.Text = _params.SecondErrorMessage;
                _secondErrorTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                _secondErrorTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        if (PrimaryButton != null)
        {
            // Success picks the contact-support text. Any other status, or no parameters at all,
            // picks the buy-new-code text. This pairs with ApproveClose, which opens the order
            // page only for Fail.
            var resourceName = _params?.ErrorStatusType == ErrorStatusType.Success
                ? ContactSupportString
                : BuyNewCodeString;

            // If the resource is absent or blank, the button keeps whatever content it already
            // had.
            var resource = Application.Current.TryFindResource(resourceName)?.ToString();
            if (!string.IsNullOrWhiteSpace(resource))
            {
                PrimaryButton.Content = resource;
            }
        }

        ConfigureTechBlock();
    }

    private void ConfigureTechBlock()
    {
        if (_techDetailsTitleTextBlock != null)
        {
            // Falls back to a fixed English title when the resource is not found.
            var title = Application.Current.TryFindResource("TechnicalDetailsString")?.ToString()
                        ?? "TECHNICAL DETAILS";

            _techDetailsTitleTextBlock.Text = title;
        }

        SetKvRow(_endpointRow, _endpointValueTextBlock, _params?.Endpoint);
        SetKvRow(_statusRow, _statusValueTextBlock, _params?.StatusCode);
        SetKvRow(_requestIdRow, _requestIdValueTextBlock, _params?.RequestId);
        SetKvRow(_serverReplyRow, _serverReplyValueTextBlock, _params?.ServerReply);
        // Domain and build values come from settings rather than from the dialog parameters.
        SetKvRow(_domainRow, _domainValueTextBlock, GetMaskedDomain());
        SetKvRow(_buildRow, _buildValueTextBlock, GetBuildVersion());

        // For domain and build the check reads the value text blocks. SetKvRow writes those only
        // when the row and text block exist and the value is not blank, so a missing text block
        // does not count toward showing the block.
        var hasAny =
            !string.IsNullOrWhiteSpace(_params?.Endpoint) ||
            !string.IsNullOrWhiteSpace(_params?.StatusCode) ||
            !string.IsNullOrWhiteSpace(_params?.RequestId) ||
            !string.IsNullOrWhiteSpace(_params?.ServerReply) ||
            !string.IsNullOrWhiteSpace(_domainValueTextBlock?.Text) ||
            !string.IsNullOrWhiteSpace(_buildValueTextBlock?.Text);

        // The divider and the detail border share one visibility, so they show or hide together.
        var visibility = hasAny ? Visibility.Visible : Visibility.Collapsed;

        if (_dividerBorder != null) _dividerBorder.Visibility = visibility;
        if (_techBlockBorder != null) _techBlockBorder.Visibility = visibility;
    }

    /// <summary>
    /// Hides the row for a null, empty or whitespace value. The text block is written only for a
    /// value to show, and a missing row skips both steps.
    /// </summary>
    private static void SetKvRow(FrameworkElement row, TextBlock valueTextBlock, string value)
    {
        if (row == null) return;

        if (string.IsNullOrWhiteSpace(value))
        {
            row.Visibility = Visibility.Collapsed;
            return;
        }

        if (valueTextBlock != null) valueTextBlock.Text = value;
        row.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Passes the raw ApiDomain setting to DomainMasker. A blank result hides the domain row.
    /// </summary>
    private static string GetMaskedDomain()
    {
        var raw = SettingsProvider.Instance.GetSetting<string>("ApiDomain");
        return DomainMasker.Mask(raw);
    }

    /// <summary>
    /// Builds a version label from AppVersion, a letter for the group number and the first
    /// character of the region. For example, GroupNumber 2 and Region "eu" give 'a'+2 = 'c'
    /// followed by 'e', so the label is "{AppVersion}.wce". With the default group number -1, only
    /// the region character follows ".w". An empty region gives the character '\0'.
    /// </summary>
    private static string GetBuildVersion()
    {
        var groupNumber = SettingsProvider.Instance.GetSetting("GroupNumber", -1);
        var region = SettingsProvider.Instance.GetSetting<string>("Region");
        var postfix = !string.IsNullOrEmpty(region) ? region[0] : '\0';

        if (groupNumber == -1) return $"{Constants.AppVersion}.w{postfix}";

        var build = $"{(char)('a' + groupNumber)}{postfix}";
        return $"{Constants.AppVersion}.w{build}";
    }

    /// <summary>
    /// Fail opens the order page. Any other status, or no parameters, opens the feedback page. The
    /// page opens before the base class closes the dialog.
    /// </summary>
    public override void ApproveClose()
    {
        var url = _params?.ErrorStatusType == ErrorStatusType.Fail
            ? "{0}/order/vpn/"
            : "{0}/feedback/";

        ProviderLocator.UrlProvider.NavigateTo(url, true);
        base.ApproveClose();
    }
}
