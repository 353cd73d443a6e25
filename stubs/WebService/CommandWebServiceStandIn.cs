// Stand-in for the appliance's command web service, which can't be had here.
// It is a stand-in only: it listens on 127.0.0.1, requires one Basic user name/password,
// echoes any command back as {"Result": "<command>"} and answers image previews with a
// blank PNG of the requested size. It does not execute anything.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace NetAPIClientForServiceStack.Stubs
{
    public class CommandWebServiceStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string userName;
        private readonly string password;
        private Thread thread;

        public CommandWebServiceStandIn(int port, string userName, string password)
        {
            this.userName = userName;
            this.password = password;
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
        }

        public int Port { get; }

        public Uri BaseUri => new Uri("http://127.0.0.1:" + Port + "/");

        /// <summary>A loopback port that was free a moment ago.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        public void Dispose() => Stop();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; } // listener stopped
                try { Handle(context); }
                catch (Exception) { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            var identity = context.User?.Identity as HttpListenerBasicIdentity;
            if (identity == null || identity.Name != userName || identity.Password != password)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"stand-in\"");
                return;
            }

            var path = context.Request.Url.AbsolutePath.TrimEnd('/');
            if (path == "/NetAPICmd")
            {
                // QueryString undoes the client's URL encoding once; the client sends '/'
                // double encoded (%252F), so "%2F" is left and stands for '/'.
                var command = (context.Request.QueryString["command"] ?? string.Empty)
                    .Replace("%2F", "/").Replace("%2f", "/");
                var json = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "Result", command } });
                Write(response, "application/json", Encoding.UTF8.GetBytes(json));
            }
            else if (path == "/NetAPI/ImagePreview")
            {
                int width = int.Parse(context.Request.QueryString["width"]);
                int height = int.Parse(context.Request.QueryString["height"]);
                using (var bitmap = new Bitmap(width, height))
                using (var png = new MemoryStream())
                {
                    bitmap.Save(png, ImageFormat.Png);
                    Write(response, "image/png", png.ToArray());
                }
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
