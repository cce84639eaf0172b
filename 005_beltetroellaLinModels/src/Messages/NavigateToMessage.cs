/*
 * Requests navigation to a page, with a navigation key, an onboarding flag, an optional parameter
 * and an optional size.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class NavigateToMessage
{
    public NavigateToMessage(PagesEnum page, NavigationKeys navigationKey = NavigationKeys.Auth, bool needOnboarding = false)
    {
        Page = page;
        NavigationKey = navigationKey;
        NeedOnboarding = needOnboarding;
        // -1 marks width and height as not given; callers override them with an object
        // initializer.
        Width = -1;
        Height = -1;
    }

    public PagesEnum Page { get; }

    public NavigationKeys NavigationKey { get; }

    public bool NeedOnboarding { get; }

    public object? Parameter { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }
}
