namespace VpnManager.Utilities.Enums
{
    /// <summary>
    /// Why a client's control connection (a management socket or a helper process) failed.
    /// </summary>
    public enum ManagementSocketError
    {
        ConnectionFail
    }
}
