/*
 * Sequential-layout struct that pairs a composition attribute id with a pointer to that
 * attribute's data and the data's size.
 */
using System.Runtime.InteropServices;

namespace beltetro.ellaLin.Native;

[StructLayout(LayoutKind.Sequential)]
internal struct WindowCompositionAttributeData
{
    public WindowCompositionAttribute Attribute;
    public IntPtr Data;
    public Int32 SizeOfData;
}
