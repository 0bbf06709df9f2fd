// Stand-in for the vendor's web services, which cannot be had here: the ws protobuf services of WebServiceApi
// (feedback, top apps, popup config, memory and autorun clean configs, recommended apps, app upgrade query), the
// two OTA queries of OtaModule with the update description page, the files that Yzf.Http downloads (store APKs and
// icons, OTA packages, the USB driver) with their length and Range requests, and a plain store page. Every answer
// is computed from the request and the data folder; a request it cannot read gets 400 Bad Request.
// Listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace WebServices
{
    public sealed class WebStandIn : IDisposable
    {
        // 文件按块发送，块间稍停，下载进度才会一步步到达客户端（本机回环上文件会瞬间传完）
        private const int FileChunkSize = 1024;

        private readonly HttpListener _listener = new HttpListener();
        private readonly Catalogue _data;
        private readonly string _feedbackFolder;
        private int _feedbackCount;

        private WebStandIn(string dataFolder, string feedbackFolder, int port)
        {
            _data = new Catalogue(Path.GetFullPath(dataFolder));
            _feedbackFolder = feedbackFolder ?? Path.Combine(_data.Folder, "feedback");
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseAddress = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "WebStandIn" }.Start();
        }

        /// <summary>根地址，如 http://127.0.0.1:5123/ ；ws服务在 ws/ 下，OTA查询在 ota-xml/ 与 ota-json/ 下，文件在 files/ 下，商店页在 store/ 下</summary>
        public string BaseAddress { get; private set; }

        /// <summary>文件每发送1KB后停顿的毫秒数</summary>
        public int ChunkDelayMs { get; set; } = 20;

        /// <summary>在127.0.0.1的空闲端口上启动，返回服务根地址。反馈存放在 feedbackFolder（默认为数据目录下的feedback）</summary>
        public static WebStandIn Start(string dataFolder, string feedbackFolder = null, int port = 0)
        {
            return new WebStandIn(dataFolder, feedbackFolder, port);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebServicesData");
            using (WebStandIn standIn = Start(folder, null, args.Length > 1 ? int.Parse(args[1]) : 8080))
            {
                Console.WriteLine("Web stand-in on " + standIn.BaseAddress + " serving " + Path.GetFullPath(folder));
                Console.WriteLine("Program settings: WebServiceBaseUrl=" + standIn.BaseAddress + "ws/  OtaXmlQueryUrl=" + standIn.BaseAddress +
                    "ota-xml/getapi/Query_Update  OtaJsonQueryUrl=" + standIn.BaseAddress + "ota-json/getapi/Query_Update  StoreUrl=" +
                    standIn.BaseAddress + "store/  DriverDownloadUrl=" + standIn.BaseAddress + "files/binary/ODB_Driver.exe");
                Console.WriteLine("Press Enter to stop.");
                if (Console.ReadLine() == null)
                {
                    // 没有标准输入（在后台运行）：一直运行到进程被结束
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerRequest request = context.Request;
                byte[] body = ReadBody(request);
                string path = request.Url.AbsolutePath;
                if (path.StartsWith("/files/"))
                {
                    SendFile(request, response, Uri.UnescapeDataString(path.Substring("/files/".Length)));
                    return;
                }
                if (path.StartsWith("/store/"))
                {
                    Send(response, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(StorePage(request)));
                    return;
                }
                byte[] answer;
                switch (path)
                {
                    case "/ws/advice": answer = Advice(body); break;
                    case "/ws/apptop": answer = AppTop(request.QueryString["count"]); break;
                    case "/ws/popupconfig": answer = PopupConfig(); break;
                    case "/ws/memorycleanconfig": answer = CleanConfig("memorycleanconfig.txt", request.QueryString["updateTime"]); break;
                    case "/ws/autoruncleanconfig": answer = CleanConfig("autoruncleanconfig.txt", request.QueryString["updateTime"]); break;
                    case "/ws/recommendapps": answer = RecommendApps(); break;
                    case "/ws/appupgrade": answer = AppUpgrade(body); break;
                    case "/ota-xml/getapi/Query_Update": answer = OtaXml(body); break;
                    case "/ota-json/getapi/Query_Update": answer = OtaJson(body); break;
                    default:
                        if (path.StartsWith("/ota/desc/"))
                        {
                            answer = OtaDescription(Uri.UnescapeDataString(path.Substring("/ota/desc/".Length)));
                            Send(response, answer == null ? 404 : 200, "text/html; charset=utf-8", answer ?? new byte[0]);
                            return;
                        }
                        Send(response, 404, "text/plain", Encoding.ASCII.GetBytes("Not found: " + path));
                        return;
                }
                Send(response, 200, path.StartsWith("/ws/") ? "application/x-protobuf" : "text/plain; charset=utf-8", answer);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is XmlException
                || ex is Google.Protobuf.InvalidProtocolBufferException || ex is InvalidCastException || ex is OverflowException)
            {
                // 读不懂的请求
                Send(response, 400, "text/plain", Encoding.UTF8.GetBytes("Bad request: " + ex.Message));
            }
            catch (Exception ex)
            {
                try
                {
                    Send(response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
                catch (Exception)
                {
                    // 客户端已断开（如暂停下载）
                }
            }
        }

        #region ws 服务（protobuf）

        /// <summary>ws.Advice → 存入反馈目录，答 ws.AdviceReturn{1 result, 2 errorMessage}</summary>
        private byte[] Advice(byte[] body)
        {
            Dictionary<int, List<object>> advice = Wire.Read(body);
            string content = Wire.Text(advice, 2);
            if (string.IsNullOrWhiteSpace(content))
            {
                return new Wire().Add(1, false).Add(2, "反馈内容为空").ToArray();
            }
            System.IO.Directory.CreateDirectory(_feedbackFolder);
            string name = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Interlocked.Increment(ref _feedbackCount);
            string[] labels = { "clientVersion", "content", "phonenumber", "advicepicture", "pictureformat", "userName", "osName", "phoneModel" };
            var text = new StringBuilder();
            for (int field = 1; field <= labels.Length; field++)
            {
                if (field != 4 && advice.ContainsKey(field))
                {
                    text.Append(labels[field - 1]).Append(": ").Append(Wire.Text(advice, field)).Append('\n');
                }
            }
            if (advice.ContainsKey(4))
            {
                string picture = name + "." + (Wire.Text(advice, 5) ?? "bin");
                File.WriteAllBytes(Path.Combine(_feedbackFolder, picture), ((Google.Protobuf.ByteString)advice[4].Last()).ToByteArray());
                text.Append("advicepicture: ").Append(picture).Append('\n');
            }
            File.WriteAllText(Path.Combine(_feedbackFolder, name + ".txt"), text.ToString(), Encoding.UTF8);
            return new Wire().Add(1, true).ToArray();
        }

        /// <summary>安装量最多的count个应用：ws.AppTopReturn{1 repeated AppTopItem{1 packageName}}</summary>
        private byte[] AppTop(string count)
        {
            var answer = new Wire();
            foreach (StoreApp app in _data.Apps().OrderByDescending(a => a.InstallCount).Take(int.Parse(count)))
            {
                answer.Add(1, new Wire().Add(1, app.Package));
            }
            return answer.ToArray();
        }

        /// <summary>ws.PopupConfigReturn{1 popupFrequency, 2 popupNecessaryCondition, 3 popupSdSpare, 4 popupMemorySpare, 5 repeated AppReq apps}</summary>
        private byte[] PopupConfig()
        {
            Dictionary<string, string> settings = _data.Settings("popupconfig.txt");
            var answer = new Wire();
            string[] keys = { "frequency", "necessaryCondition", "sdSpare", "memorySpare" };
            for (int i = 0; i < keys.Length; i++)
            {
                if (settings.ContainsKey(keys[i]))
                {
                    answer.Add(i + 1, int.Parse(settings[keys[i]]));
                }
            }
            string necessary;
            if (settings.TryGetValue("necessary", out necessary))
            {
                foreach (string package in necessary.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    answer.Add(5, new Wire().Add(1, package.Trim()));
                }
            }
            return answer.ToArray();
        }

        /// <summary>
        /// ws.MemoryCleanConfig / ws.AutorunCleanConfig{1 repeated {1 packageName, 2 operationType}, 2 updateTime}：
        /// 配置比请求的updateTime新时给出全部应用，否则只给更新时间
        /// </summary>
        private byte[] CleanConfig(string name, string updateTime)
        {
            DateTime since = Catalogue.ParseTime(updateTime ?? "");
            var apps = new List<KeyValuePair<string, int>>();
            DateTime time = _data.CleanConfig(name, apps);
            var answer = new Wire();
            if (time > since)
            {
                foreach (KeyValuePair<string, int> app in apps)
                {
                    answer.Add(1, new Wire().Add(1, app.Key).Add(2, app.Value));
                }
            }
            return answer.Add(2, time.ToString("yyyy-MM-dd HH:mm:ss")).ToArray();
        }

        /// <summary>推荐应用：字段1重复的 ws.RecommendApp{1 packageName, 2 showName, 3 versionCode, 4 fileSize(KB), 5 fileUrl, 6 iconUrl, 7 apkOrder, 8 installCount}</summary>
        private byte[] RecommendApps()
        {
            var answer = new Wire();
            foreach (StoreApp app in _data.Apps().Where(a => a.RecommendOrder > 0).OrderBy(a => a.RecommendOrder))
            {
                answer.Add(1, new Wire().Add(1, app.Package).Add(2, app.Name).Add(3, app.VersionCode).Add(4, app.FileSizeInKb)
                    .Add(5, ApkUrl(app)).Add(6, IconUrl(app)).Add(7, app.RecommendOrder).Add(8, app.InstallCount));
            }
            return answer.ToArray();
        }

        /// <summary>
        /// ws.AppUpgradeReq{1 repeated AppReq{1 package, 2 versionCode}} → ws.AppUpgradeReturn{1 result,
        /// 2 repeated AppReturn{1 versionCode, 2 fileUrl, 3 versionName, 4 fileSize(KB), 5 appWebid, 6 package}}：
        /// 商店里版本号比手机上高的应用
        /// </summary>
        private byte[] AppUpgrade(byte[] body)
        {
            Dictionary<string, StoreApp> store = _data.Apps().ToDictionary(a => a.Package);
            var answer = new Wire().Add(1, true);
            List<object> packages;
            if (!Wire.Read(body).TryGetValue(1, out packages))
            {
                return answer.ToArray();
            }
            foreach (Google.Protobuf.ByteString item in packages)
            {
                Dictionary<int, List<object>> req = Wire.Read(item.ToByteArray());
                StoreApp app;
                string package = Wire.Text(req, 1);
                if (package != null && store.TryGetValue(package, out app) && app.VersionCode > Wire.Number(req, 2))
                {
                    answer.Add(2, new Wire().Add(1, app.VersionCode).Add(2, ApkUrl(app)).Add(3, app.VersionName)
                        .Add(4, app.FileSizeInKb).Add(5, app.WebId.ToString()).Add(6, app.Package));
                }
            }
            return answer.ToArray();
        }

        #endregion

        #region OTA

        /// <summary>
        /// 一代接口：&lt;request&gt;&lt;mobileVersion/&gt;&lt;mobile&gt;品牌 机型&lt;/mobile&gt;...&lt;/request&gt;，
        /// 有升级包时答 &lt;root&gt;new_version、package_size、description、patchs&lt;/root&gt;，没有时答空
        /// </summary>
        private byte[] OtaXml(byte[] body)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(Encoding.UTF8.GetString(body));
            XmlNode version = doc.SelectSingleNode("/request/mobileVersion");
            XmlNode mobile = doc.SelectSingleNode("/request/mobile");
            if (version == null || mobile == null)
            {
                throw new FormatException("request without mobileVersion or mobile");
            }
            OtaPackage package = FindOta(mobile.InnerText, version.InnerText);
            if (package == null)
            {
                return new byte[0];
            }
            var xml = new StringBuilder("<root>");
            xml.Append("<new_version>").Append(Escape(package.NewVersion)).Append("</new_version>");
            xml.Append("<package_size>").Append(package.Size).Append("</package_size>");
            xml.Append("<description>").Append(Escape(DescriptionUrl(package))).Append("</description>");
            xml.AppendFormat("<patchs><patch patch_name=\"{0}\" down_url=\"{1}\" patch_md5=\"{2}\" patch_size=\"{3}\"/></patchs>",
                Escape(package.PatchFile), Escape(BaseAddress + "files/ota/" + package.PatchFile), package.Md5, package.Size);
            return Encoding.UTF8.GetBytes(xml.Append("</root>").ToString());
        }

        /// <summary>二代接口：json {"mobile","ota_version",...}，有升级包时答 OtaResult 的json，没有时答空</summary>
        private byte[] OtaJson(byte[] body)
        {
            string json = Encoding.UTF8.GetString(body);
            string model = JsonValue(json, "mobile");
            string version = JsonValue(json, "ota_version");
            if (model == null || version == null)
            {
                throw new FormatException("request without mobile or ota_version");
            }
            OtaPackage package = FindOta(model, version);
            if (package == null)
            {
                return new byte[0];
            }
            return Encoding.UTF8.GetBytes(string.Format(
                "{{\"new_version\":\"{0}\",\"patch_name\":\"{1}\",\"patch_size\":\"{2}\",\"patch_md5\":\"{3}\",\"down_url\":\"{4}\",\"description\":\"{5}\"}}",
                JsonEscape(package.NewVersion), JsonEscape(package.PatchFile), package.Size, package.Md5,
                JsonEscape(BaseAddress + "files/ota/" + package.PatchFile), JsonEscape(DescriptionUrl(package))));
        }

        /// <summary>升级说明页：&lt;textarea id="json"&gt; 里是说明的json（content2为说明正文）</summary>
        private byte[] OtaDescription(string newVersion)
        {
            OtaPackage package = _data.OtaPackages().FirstOrDefault(p => p.NewVersion + ".html" == newVersion);
            if (package == null)
            {
                return null;
            }
            string json = "{\"title1\":\"" + JsonEscape(package.NewVersion) + "\",\"recommend\":\"\",\"content1\":\"\",\"title2\":\"\",\"content2\":\""
                + JsonEscape(package.Description) + "\",\"more_word\":\"\",\"more_url\":\"\"}";
            return Encoding.UTF8.GetBytes("<html><head><meta charset=\"utf-8\"></head><body><textarea id=\"json\" rows=\"8\">"
                + json + "</textarea></body></html>");
        }

        /// <summary>机型（请求里的机型或“品牌 机型”以之结尾）在此版本上可升级到的包</summary>
        private OtaPackage FindOta(string mobile, string version)
        {
            return _data.OtaPackages().FirstOrDefault(p => p.FromVersion == version.Trim()
                && (mobile.Trim() == p.Model || mobile.Trim().EndsWith(" " + p.Model)));
        }

        private string DescriptionUrl(OtaPackage package)
        {
            return BaseAddress + "ota/desc/" + Uri.EscapeDataString(package.NewVersion) + ".html";
        }

        private static string JsonValue(string json, string name)
        {
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        private static string JsonEscape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        #endregion

        #region 文件下载与商店页

        private string ApkUrl(StoreApp app)
        {
            return BaseAddress + "files/apps/" + app.Package + ".apk";
        }

        private string IconUrl(StoreApp app)
        {
            return BaseAddress + "files/icons/" + app.Package + ".png";
        }

        /// <summary>数据目录下的文件，带长度；Range请求答206（越界答416，Content-Range为 bytes */总长）</summary>
        private void SendFile(HttpListenerRequest request, HttpListenerResponse response, string relative)
        {
            string path = Path.GetFullPath(Path.Combine(_data.Folder, relative));
            if (!path.StartsWith(_data.Folder + Path.DirectorySeparatorChar) || !File.Exists(path))
            {
                Send(response, 404, "text/plain", Encoding.ASCII.GetBytes("Not found: " + relative));
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            long offset = 0;
            string range = request.Headers["Range"];
            if (range != null)
            {
                Match m = Regex.Match(range, @"^bytes=(\d+)-$");
                if (!m.Success)
                {
                    throw new FormatException("unsupported range " + range);
                }
                offset = long.Parse(m.Groups[1].Value);
                if (offset >= data.Length)
                {
                    response.Headers["Content-Range"] = "bytes */" + data.Length;
                    Send(response, 416, "text/plain", new byte[0]);
                    return;
                }
                response.StatusCode = 206;
                response.Headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", offset, data.Length - 1, data.Length);
            }
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = data.Length - offset;
            using (Stream output = response.OutputStream)
            {
                for (long sent = offset; sent < data.Length; sent += FileChunkSize)
                {
                    output.Write(data, (int)sent, (int)Math.Min(FileChunkSize, data.Length - sent));
                    output.Flush();
                    Thread.Sleep(ChunkDelayMs);
                }
            }
        }

        /// <summary>
        /// 商店页（index.html、category.html、search.html 都是同一张列表，按 type、category、keyword 过滤）：
        /// 安装按钮调用商店浏览器交给页面的脚本宿主 window.external.OnInstallBtnclkInweb，宿主以 zjb.app.ChangeBtnStateInHtml 回写按钮状态
        /// </summary>
        private string StorePage(HttpListenerRequest request)
        {
            string type = request.QueryString["type"] ?? "app";
            string category = request.QueryString["category"];
            string keyword = request.QueryString["keyword"];
            // 页面来源号（程序记为统计来源 "1001_" + 来源号）：应用首页01，游戏首页02，分类03，搜索04
            string source = !string.IsNullOrEmpty(keyword) ? "04" : !string.IsNullOrEmpty(category) ? "03" : type == "game" ? "02" : "01";
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><title>Store</title>");
            html.Append("<script>var zjb={app:{states:['下载中','已下载','安装中','已安装','下载失败','安装失败','下载','安装'],");
            html.Append("ChangeBtnStateInHtml:function(p,s){var b=document.getElementById('btn_'+p);if(b){b.innerHTML=zjb.app.states[s];}}}};");
            html.Append("function NotifyTaskManagerState(n){}");
            html.Append("function install(b){var d=b.getAttribute('data-app').split('|');window.external.OnInstallBtnclkInweb(d[0],parseInt(d[1],10),d[2],parseInt(d[3],10),d[4],d[5],d[6],d[7]);}");
            html.Append("window.onload=function(){try{window.external.MakesureJavascriptOk();}catch(e){}};</script></head><body><ul>");
            foreach (StoreApp app in _data.Apps().Where(a => a.Type == type && (string.IsNullOrEmpty(category) || a.Category == category)
                && (string.IsNullOrEmpty(keyword) || a.Name.Contains(keyword) || a.Package.Contains(keyword))))
            {
                string data = string.Join("|", app.Package, app.VersionCode, app.Name, app.FileSizeInKb, ApkUrl(app), IconUrl(app), source, app.WebId);
                html.AppendFormat("<li><img src=\"{0}\" width=\"48\" height=\"48\"> {1} {2} ({3} KB) <button id=\"btn_{4}\" data-app=\"{5}\" onclick=\"install(this)\">安装</button></li>",
                    Escape(IconUrl(app)), Escape(app.Name), Escape(app.VersionName), app.FileSizeInKb, Escape(app.Package), Escape(data));
            }
            return html.Append("</ul></body></html>").ToString();
        }

        #endregion

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                if (request.HasEntityBody)
                {
                    request.InputStream.CopyTo(memory);
                }
                return memory.ToArray();
            }
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
