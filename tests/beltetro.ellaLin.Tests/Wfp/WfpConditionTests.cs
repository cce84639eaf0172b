using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using H.Wfp;
using H.Wfp.Extensions;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Xunit;

namespace beltetro.ellaLin.Tests.Wfp;

/// <summary>
/// The rules that turn addresses, networks and ports into filter conditions, checked without
/// the filtering engine (fwpuclnt.dll), which only Windows has.
/// </summary>
public class WfpConditionTests
{
    private static readonly Guid RemoteAddress = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    private static readonly Guid LocalAddress = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
    private static readonly Guid Protocol = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    private static readonly Guid RemotePort = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");

    [Fact]
    public void ToInteger_GivesTheAddressInHostOrder()
    {
        Assert.Equal(0x0A010203u, IPAddress.Parse("10.1.2.3").ToInteger());
        Assert.Throws<ArgumentNullException>(() => ((IPAddress)null!).ToInteger());
    }

    [Fact]
    public void Addresses_EachBecomeAnEqualRemoteAddressCondition()
    {
        using var conditions = WfpMethods.AddressV4Conditions([IPAddress.Parse("1.2.3.4"), IPAddress.Parse("192.168.0.1")]);
        var items = conditions.Items.ToArray();

        Assert.All(items, c => Assert.Equal(
            (RemoteAddress, FWP_MATCH_TYPE.FWP_MATCH_EQUAL, FWP_DATA_TYPE.FWP_UINT32),
            (c.fieldKey, c.matchType, c.conditionValue.type)));
        Assert.Equal([0x01020304u, 0xC0A80001u], items.Select(c => c.conditionValue.Anonymous.uint32));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SubNetwork_BecomesAnAddressAndMaskOnTheChosenSide(bool isLocal)
    {
        using var conditions = WfpMethods.SubNetworkV4Conditions(IPAddress.Parse("172.16.0.0"), IPAddress.Parse("255.240.0.0"), isLocal);
        var condition = Assert.Single(conditions.Items.ToArray());

        Assert.Equal(isLocal ? LocalAddress : RemoteAddress, condition.fieldKey);
        Assert.Equal(FWP_DATA_TYPE.FWP_V4_ADDR_MASK, condition.conditionValue.type);
        var value = Marshal.PtrToStructure<FWP_V4_ADDR_AND_MASK>(PointerOf(condition.conditionValue));
        Assert.Equal((0xAC100000u, 0xFFF00000u), (value.addr, value.mask));
    }

    [Fact]
    public void Ports_UdpNeedsProtocolAndRemotePort_DnsOnlyThePort()
    {
        using var udp = WfpMethods.UdpPortConditions(67);
        var items = udp.Items.ToArray();
        Assert.Equal((Protocol, FWP_DATA_TYPE.FWP_UINT8, (byte)17), (items[0].fieldKey, items[0].conditionValue.type, items[0].conditionValue.Anonymous.uint8));
        Assert.Equal((RemotePort, FWP_DATA_TYPE.FWP_UINT16, (ushort)67), (items[1].fieldKey, items[1].conditionValue.type, items[1].conditionValue.Anonymous.uint16));

        using var dns = WfpMethods.DnsConditions();
        var port = Assert.Single(dns.Items.ToArray());
        Assert.Equal((RemotePort, (ushort)53), (port.fieldKey, port.conditionValue.Anonymous.uint16));
    }

    [Fact]
    public void Actions_MapToTerminatingEngineActions()
    {
        Assert.Equal(0x1001u, (uint)ActionType.Block.ToFwpActionType());
        Assert.Equal(0x1002u, (uint)ActionType.Permit.ToFwpActionType());
    }

    private static nint PointerOf(FWP_CONDITION_VALUE0 value)
    {
        return Unsafe.As<FWP_CONDITION_VALUE0._Anonymous_e__Union, nint>(ref value.Anonymous);
    }
}
