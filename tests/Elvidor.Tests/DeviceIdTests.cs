using Elvidor.DeviceMonitor.Internal;
using Xunit;

namespace Elvidor.Tests
{
    public class DeviceIdTests
    {
        private const string DevicePath = @"\\?\usb#vid_18d1&pid_4ee7#0123456789abcdef#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

        [Fact]
        public void TurnsADevicePathIntoItsInstanceId()
        {
            // The "\\?\" prefix and the trailing interface GUID are dropped, and the '#'
            // separators become '\'.
            Assert.Equal(@"usb\vid_18d1&pid_4ee7\0123456789abcdef", StaticFunctionTools.DevicePathToInstanceId(DevicePath));
        }

        [Fact]
        public void MatchesDevicesByTheirVendorAndProductPart()
        {
            // Only the vendor and product part decides the match. The serial after it differs here
            // and still matches.
            Assert.True(StaticFunctionTools.MatchingFunctionByInstanceId(@"USB\VID_18D1&PID_4EE7\0123", DevicePath));
            Assert.False(StaticFunctionTools.MatchingFunctionByInstanceId(@"USB\VID_0BB4&PID_0C02\0123", DevicePath));
            Assert.True(StaticFunctionTools.MatchingFunctionByDevicePath(DevicePath, @"USB\VID_18D1&PID_4EE7\0123"));
            // A path as short as "short" gives false rather than a match.
            Assert.False(StaticFunctionTools.MatchingFunctionByDevicePath("short", @"USB\VID_18D1&PID_4EE7\0123"));
            // The comparison ignores case.
            Assert.True(StaticFunctionTools.CompareMatchingInfo(@"USB\VID_18D1&PID_4EE7", @"USB\vid_18d1&pid_4ee7"));
        }
    }
}
