/*
 * Requests navigation to a page with a navigation key; Width and Height stay -1 unless an
 * initializer sets them, and Parameter stays null unless set.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class NavigateToMessage(PagesEnum page, NavigationKeys navigationKey, bool needOnboarding = false)
{
    public PagesEnum Page { get; } = page;
    public int Width { get; init; } = -1;
    public int Height { get; init; } = -1;
    public NavigationKeys NavigationKey { get; } = navigationKey;
    public bool NeedOnboarding { get; } = needOnboarding;
    public object? Parameter { get; init; }
}
