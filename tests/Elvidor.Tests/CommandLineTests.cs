using Xunit;

namespace Elvidor.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ReadsOptionsAndValuesOfTheStartLine()
        {
            var line = new CommandLine(new[] { "MisaVan.exe", "-open_source=desktop_icon", "-silent", "-empty=" });

            Assert.Equal(CommandLineConstants.KeyMainOpenSource_DesktopIcon, line.GetOptionValue(CommandLineConstants.KeyMainOpenSource));
            Assert.True(line.HasOption("silent"));
            Assert.Equal("", line.GetOptionValue("silent"));
            Assert.Equal("", line.GetOptionValue("empty"));
        }

        [Fact]
        public void IgnoresPlainWordsAndDoubleDashOptions()
        {
            var line = new CommandLine(new[] { "MisaVan.exe", "--verbose", "-", "C:\\a.apk" });

            Assert.False(line.HasOption("-verbose"));
            Assert.False(line.HasOption("verbose"));
            Assert.False(line.HasOption(""));
            Assert.Null(line.GetOptionValue("C:\\a.apk"));
        }
    }
}
