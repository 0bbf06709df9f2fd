using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using Elvidor.IPC;
using Xunit;

namespace Elvidor.Tests
{
    public class ShellTests
    {
        [Fact]
        public void SecondInstanceHandsItsArgumentsAndApkFilesToTheRunningOne()
        {
            var received = new BlockingCollection<string>();
            var server = new IPCServer();
            server.IPCOpenProcessEvent += (sender, e) => received.Add("open " + e.CommandArguments);
            server.IPCApkUtilEvent += (sender, e) => received.Add("apk " + e.Data);
            Assert.True(server.Start());
            try
            {
                using (var first = new SingleProcess())
                using (var second = new SingleProcess())
                {
                    Assert.True(first.IsFirstInstance);
                    Assert.False(second.IsFirstInstance);
                    second.HandOverToFirstInstance("-open_source=popup_usb_plugin -screen_splash=no", false);
                }
                string message;
                Assert.True(received.TryTake(out message, 10000));
                Assert.Equal("open -open_source=popup_usb_plugin -screen_splash=no", message);
                // the running side (MainWindow.WhenIPCUserOpenProcessRequest) reads the source so and requests the USB plug-in popup
                var options = new CommandLine(message.Substring(5).Split(' '));
                Assert.Equal(CommandLineConstants.KeyMainOpenSource_StartFromUsbPlugin, options.GetOptionValue(CommandLineConstants.KeyMainOpenSource));

                using (var apkUtil = new NamedPipeClientStream(".", "MisaVan_IPCPipe", PipeDirection.Out))
                {
                    apkUtil.Connect(2000);
                    byte[] command = Encoding.Default.GetBytes("MisaVanAppInstaller /home/u*a.apk");
                    apkUtil.Write(command, 0, command.Length);
                }
                Assert.True(received.TryTake(out message, 10000));
                Assert.Equal("apk /home/u*a.apk", message);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
