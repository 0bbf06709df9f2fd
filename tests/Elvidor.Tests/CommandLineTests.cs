using Xunit;

namespace Elvidor.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void ReadsOptionsAndValuesOfTheStartLine()
        {
            // The first entry is the program path. "-empty=" gives an option with an empty value.
            var line = new CommandLine(new[] { "MisaVan.exe", "-open_source=desktop_icon", "-silent", "-empty=", "--verbose" });

            Assert.Equal(CommandLineConstants.KeyMainOpenSource_DesktopIcon, line.GetOptionValue(CommandLineConstants.KeyMainOpenSource));
            Assert.True(line.HasOption("silent"));
            // An option given without "=" reads back as an empty string, the same as "-empty=".
            Assert.Equal("", line.GetOptionValue("silent"));
            Assert.Equal("", line.GetOptionValue("empty"));
            Assert.False(line.HasOption("-verbose")); // a double-dash word is no option
        }
    }
}
