/*
 * Sequential-layout struct laid out like the native accent policy: an accent state followed by
 * three 32-bit integer fields, in order.
 */
using System.Runtime.InteropServices;

namespace beltetro.ellaLin.Native;

[StructLayout(LayoutKind.Sequential)]
internal struct AccentPolicy
{
    public AccentState AccentState;
    public Int32 AccentFlags;
    public Int32 GradientColor;
    public Int32 AnimationId;
}
