// Written from the Windows SDK's declarations (windef.h, winnt.h) in the shape that
// Microsoft.Windows.CsWin32 generates, for the generated files beside it.
namespace Windows.Win32.Foundation
{
    internal readonly struct HANDLE
    {
        internal readonly nint Value;

        internal HANDLE(nint value) => this.Value = value;

        public static implicit operator nint(HANDLE value) => value.Value;

        public static explicit operator HANDLE(nint value) => new HANDLE(value);
    }

    /// <summary>A Win32 BOOL: four bytes, zero is false.</summary>
    internal readonly struct BOOL
    {
        private readonly int value;

        internal BOOL(bool value) => this.value = value ? 1 : 0;

        public static implicit operator bool(BOOL value) => value.value != 0;

        public static implicit operator BOOL(bool value) => new BOOL(value);
    }

    internal unsafe readonly struct PCWSTR
    {
        internal readonly char* Value;

        internal PCWSTR(char* value) => this.Value = value;

        public static implicit operator char*(PCWSTR value) => value.Value;

        public static implicit operator PCWSTR(char* value) => new PCWSTR(value);
    }

    internal unsafe readonly struct PWSTR
    {
        internal readonly char* Value;

        internal PWSTR(char* value) => this.Value = value;

        public static implicit operator char*(PWSTR value) => value.Value;

        public static implicit operator PWSTR(char* value) => new PWSTR(value);
    }
}
