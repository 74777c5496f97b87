using Xunit;

namespace BrisaNex.Tests;

public class DeviceIdentityTests
{
    [Fact]
    public void NormalizesBracesAndCaseAndRejectsBadInput()
    {
        var plain = DeviceIdentity.FromMachineGuid("6f9619ff-8b86-d011-b42d-00c04fc964ff");
        Assert.Equal(plain, DeviceIdentity.FromMachineGuid(" {6F9619FF-8B86-D011-B42D-00C04FC964FF} "));
        Assert.True(DeviceIdentity.IsStableDeviceId(plain));
        Assert.False(DeviceIdentity.IsStableDeviceId(plain.ToUpperInvariant().Replace("DEVICE_V2_", "device_v2_")));
        Assert.Equal("", DeviceIdentity.FromMachineGuid("  "));
        Assert.Equal("", DeviceIdentity.FromMachineGuid("not-a-guid"));
        Assert.False(DeviceIdentity.IsStableDeviceId(""));
    }
}
