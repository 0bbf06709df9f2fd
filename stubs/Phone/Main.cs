// 替代：手机（设备）。手动运行：mono PhoneStandIn.exe <数据文件夹> [电脑地址:端口]
// 打印 ADB 端口和序列号；给了电脑的 Wi-Fi 地址时还通过 Wi-Fi 报到。按回车拔掉手机。
using System;

namespace Elvidor.Stubs
{
    public static class PhoneStandInProgram
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: PhoneStandIn.exe <data folder> [pc-address:port]");
                return 2;
            }
            using (PhoneStandIn phone = PhoneStandIn.Start(args[0]))
            {
                Console.WriteLine("adb server: MISAVAN_PHONE_ADB=127.0.0.1:{0}", PhoneStandIn.AdbServerPort);
                Console.WriteLine("serial: " + phone.Serial);
                Console.WriteLine("sdcard: " + phone.SdCardFolder);
                if (args.Length > 1)
                {
                    string[] pc = args[1].Split(':');
                    Console.WriteLine("wifi service port: " + phone.ConnectWifi(pc[0], int.Parse(pc[1])));
                }
                Console.WriteLine("Press Enter to unplug the phone.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
