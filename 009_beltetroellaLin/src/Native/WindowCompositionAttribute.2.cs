/*
 * Native window composition attribute ids; the accent policy, value 19, is the only one declared.
 */
namespace beltetro.ellaLin.Native;

internal enum WindowCompositionAttribute
{
    WCA_ACCENT_POLICY = 19
}
