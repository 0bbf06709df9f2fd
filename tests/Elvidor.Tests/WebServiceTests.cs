using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Elvidor.Local.Internal;
using Elvidor.SystemUpdate;
using Elvidor.WebService;
using Xunit;

namespace Elvidor.Tests
{
    /// <summary>
    /// WebServiceApi's addresses are static: the classes that set them share one collection and never run side by side.
    /// </summary>
    [Collection("WebServiceApi")]
    public class WebServiceTests
    {
        private static readonly byte[] HtmlPage = Encoding.UTF8.GetBytes("<html>proxy error</html>");

        [Fact]
        public void ReadsTheTopAppsAndTurnsServerFailuresIntoNull()
        {
            using (var server = new FakeWebServer())
            {
                server.Reply("/apptop", 200, ProtoWire.Encode((1, ProtoWire.Encode((1, "com.a"))), (1, ProtoWire.Encode((1, "com.b")))));
                WebServiceApi.BaseUrl = server.Url;

                ws.AppTopReturn top = WebServiceApi.QueryAppTop(200, 5000);

                Assert.Equal("GET /apptop?count=200", server.Requests.Single());
                Assert.Equal(new[] { "com.a", "com.b" }, top.AppsList.Select(item => item.PackageName));

                server.Reply("/apptop", 500, new byte[0]);
                Assert.Null(WebServiceApi.QueryAppTop(200, 5000));
                server.Reply("/apptop", 200, HtmlPage);
                Assert.Null(WebServiceApi.QueryAppTop(200, 5000));
                server.Reply("/advice", 200, HtmlPage);
                Assert.Null(WebServiceApi.AdviceApi(new ws.Advice.Builder().SetContent("x").Build(), 5000));
            }
        }

        [Fact]
        public void KeepsTheCloudCleanConfigAndFallsBackToItsCacheWhenOffline()
        {
            string dataDir = ProgramStore.Open();
            string memoryCache = Path.Combine(dataDir, "MemoryCleanConfig.data");
            string autorunCache = Path.Combine(dataDir, "AutorunCleanConfig.data");
            File.Delete(memoryCache);
            File.Delete(autorunCache);
            byte[] memoryConfig = ProtoWire.Encode((1, ProtoWire.Encode((1, "com.m"), (2, 1))), (2, "2015-01-01 00:00:00"));
            using (var server = new FakeWebServer())
            {
                server.Reply("/memorycleanconfig", 200, memoryConfig);
                server.Reply("/autoruncleanconfig", 500, new byte[0]);
                WebServiceApi.BaseUrl = server.Url;

                string updateTime;
                using (LocalModel2 online = QueryCleanConfig())
                {
                    Assert.Equal("com.m", online.TakeMemoryAppsconfig(out updateTime).Single().PackageName);
                    Assert.Equal("2015-01-01 00:00:00", updateTime);
                    Assert.Equal(memoryConfig, File.ReadAllBytes(memoryCache));
                    Assert.Empty(online.TakeAutorunAppsConfig(out updateTime));
                    Assert.False(File.Exists(autorunCache));
                    Assert.Contains("GET /memorycleanconfig?updateTime=2014-12-31 00:00:00", server.Requests);
                }

                server.Reply("/memorycleanconfig", 500, new byte[0]);
                File.WriteAllBytes(autorunCache, HtmlPage);
                using (LocalModel2 offline = QueryCleanConfig())
                {
                    Assert.Equal("com.m", offline.TakeMemoryAppsconfig(out updateTime).Single().PackageName);
                    Assert.Contains("GET /memorycleanconfig?updateTime=2015-01-01 00:00:00", server.Requests);
                    Assert.False(File.Exists(autorunCache));
                }
            }
        }

        /// <summary>The xml query (version 1); its json fallback needs the WPF App for the user agent.</summary>
        [Fact]
        public void QueriesOtaAndReadsTheNewVersionItsPatchesAndDescription()
        {
            using (var server = new FakeWebServer())
            {
                server.Reply("/desc", 200, Encoding.UTF8.GetBytes("<html><textarea id=\"json\" rows=\"3\">{\"title1\":\"\",\"recommend\":\"\"," +
                    "\"content1\":\"\",\"title2\":\"\",\"content2\":\"Fixes wifi\",\"more_word\":\"\",\"more_url\":\"\"}</textarea></html>"));
                server.Reply("/query", 200, Encoding.UTF8.GetBytes("<root><new_version>V2.0</new_version><package_size>2048</package_size>" +
                    "<description>" + server.Url + "desc</description><patchs><patch patch_name=\"p1.zip\" down_url=\"" + server.Url +
                    "p1.zip\" patch_md5=\"abc\" patch_size=\"2048\"/></patchs></root>"));
                WebServiceApi.OtaXmlQueryUrl = server.Url + "query";
                var ota = new OtaModule();
                GC.SuppressFinalize(ota); // never set up: its finalizer would unsubscribe from Program.Instance, null here

                OtaModel model = ota.QueryOTAApi("860000000000001", "V1.0", "lanbetec", "X9", 7);

                Assert.Contains("<request version=\"4\"><identity>ODYwMDAwMDAwMDAwMDAx</identity><mobileVersion>V1.0</mobileVersion>",
                    Encoding.ASCII.GetString(server.LastBody));
                Assert.Equal("V2.0", model.NewVersion);
                Assert.Equal("Fixes wifi", model.Description);
                PatchModel patch = model.Patchs.Single();
                Assert.Equal(new object[] { "p1", server.Url + "p1.zip", 2048L }, new object[] { patch.Name, patch.Url, patch.Size });
            }
        }

        /// <summary>What LocalModel2.LoadDatabase starts on a Task once the store is loaded.</summary>
        private static LocalModel2 QueryCleanConfig()
        {
            var model = new LocalModel2();
            typeof(LocalModel2).GetMethod("QueryGarbageCleanCloudConfig", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(model, null);
            return model;
        }
    }

    /// <summary>A web server on 127.0.0.1 (free port) that answers fixed replies by path and records the requests.</summary>
    internal sealed class FakeWebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Tuple<int, byte[]>> _replies = new Dictionary<string, Tuple<int, byte[]>>();
        private readonly Thread _thread;

        public FakeWebServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public string Url { get; private set; }

        /// <summary>"METHOD /path?query" of each request, unescaped.</summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>Body of the last request that had one.</summary>
        public byte[] LastBody { get; private set; }

        public void Reply(string path, int status, byte[] body)
        {
            lock (_replies)
            {
                _replies[path] = Tuple.Create(status, body);
            }
        }

        public void Dispose()
        {
            _listener.Close();
            _thread.Join(1000);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    if (context.Request.HasEntityBody)
                    {
                        using (var body = new MemoryStream())
                        {
                            context.Request.InputStream.CopyTo(body);
                            LastBody = body.ToArray();
                        }
                    }
                    Tuple<int, byte[]> reply;
                    lock (_replies)
                    {
                        Requests.Add(context.Request.HttpMethod + " " + Uri.UnescapeDataString(context.Request.RawUrl));
                        if (!_replies.TryGetValue(context.Request.Url.AbsolutePath, out reply))
                        {
                            reply = Tuple.Create(404, new byte[0]);
                        }
                    }
                    context.Response.StatusCode = reply.Item1;
                    context.Response.ContentLength64 = reply.Item2.Length;
                    context.Response.OutputStream.Write(reply.Item2, 0, reply.Item2.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) when (!_listener.IsListening)
            {
            }
        }
    }
}
