// Part of the stand-in for the vendor's web services: what its data folder holds (apps of the store with their
// versions, OTA packages by phone model and version, popup and clean configs), read at each request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace WebServices
{
    /// <summary>商店目录 catalogue.txt 的一行，APK在 apps/包名.apk，图标在 icons/包名.png</summary>
    internal sealed class StoreApp
    {
        public string Package, Name, VersionName, Type, Category;
        public int VersionCode, InstallCount, RecommendOrder, WebId;
        public long FileSize;

        /// <summary>文件大小（KB，向上取整），服务的应答都以KB计</summary>
        public int FileSizeInKb
        {
            get { return (int)((FileSize + 1023) / 1024); }
        }
    }

    /// <summary>ota.txt 的一行：机型的某个版本可升级到的新版本及其升级包（ota/下的文件）</summary>
    internal sealed class OtaPackage
    {
        public string Model, FromVersion, NewVersion, PatchFile, Description, Md5;
        public long Size;
    }

    internal sealed class Catalogue
    {
        private readonly string _folder;

        public Catalogue(string folder)
        {
            _folder = folder;
        }

        public string Folder
        {
            get { return _folder; }
        }

        public List<StoreApp> Apps()
        {
            var apps = new List<StoreApp>();
            int webId = 0;
            foreach (string[] cells in Rows("catalogue.txt", 8))
            {
                webId++;
                var apk = new FileInfo(Path.Combine(_folder, "apps", cells[0] + ".apk"));
                apps.Add(new StoreApp
                {
                    Package = cells[0], Name = cells[1], VersionCode = int.Parse(cells[2]), VersionName = cells[3],
                    Type = cells[4], Category = cells[5], InstallCount = int.Parse(cells[6]),
                    RecommendOrder = int.Parse(cells[7]), WebId = 10000 + webId, FileSize = apk.Exists ? apk.Length : 0,
                });
            }
            return apps;
        }

        public List<OtaPackage> OtaPackages()
        {
            var packages = new List<OtaPackage>();
            foreach (string[] cells in Rows("ota.txt", 5))
            {
                string path = Path.Combine(_folder, "ota", cells[3]);
                packages.Add(new OtaPackage
                {
                    Model = cells[0], FromVersion = cells[1], NewVersion = cells[2], PatchFile = cells[3], Description = cells[4],
                    Size = new FileInfo(path).Length, Md5 = Md5Of(path),
                });
            }
            return packages;
        }

        /// <summary>key=value 形式的配置文件（popupconfig.txt）</summary>
        public Dictionary<string, string> Settings(string name)
        {
            return Lines(name).Select(line => line.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : "");
        }

        /// <summary>清理配置：第一行为更新时间，其后每行“包名 操作类型”</summary>
        public DateTime CleanConfig(string name, List<KeyValuePair<string, int>> apps)
        {
            List<string> lines = Lines(name);
            foreach (string line in lines.Skip(1))
            {
                string[] cells = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                apps.Add(new KeyValuePair<string, int>(cells[0], int.Parse(cells[1])));
            }
            return ParseTime(lines[0]);
        }

        public static DateTime ParseTime(string text)
        {
            return DateTime.ParseExact(text.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private IEnumerable<string[]> Rows(string name, int columns)
        {
            return Lines(name).Select(line => line.Split('|').Select(cell => cell.Trim()).ToArray())
                .Where(cells => cells.Length >= columns);
        }

        private List<string> Lines(string name)
        {
            string path = Path.Combine(_folder, name);
            if (!File.Exists(path))
            {
                return new List<string>();
            }
            return File.ReadAllLines(path).Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#")).ToList();
        }

        private static string Md5Of(string path)
        {
            using (var md5 = MD5.Create())
            using (var file = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
