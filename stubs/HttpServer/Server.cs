// Stand-in web server for the example and the tests of the Http library; it is not part of the
// library. GET /NAME serves FOLDER/NAME (206 from byte N for "Range: bytes=N-", 416 past its end,
// 404 when missing); POST to any path answers 200 with the request body sent back unchanged.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace HttpServer
{
    public class Server
    {
        private HttpListener m_listener = new HttpListener();
        private string m_strFolder;

        // Usage: HttpServer PREFIX FOLDER, for instance http://127.0.0.1:8080/ files
        public static void Main(string[] args)
        {
            new Server(args[0], args[1]);
            Console.WriteLine("listening on " + args[0] + ", serving " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(string strPrefix, string strFolder)
        {
            m_strFolder = strFolder;
            m_listener.Prefixes.Add(strPrefix);
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    MemoryStream body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body.GetBuffer(), 0, (int)body.Length);
                }
                else
                {
                    string strPath = Path.Combine(m_strFolder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                    if (!File.Exists(strPath))
                    {
                        response.StatusCode = 404;
                    }
                    else
                    {
                        using (FileStream file = File.OpenRead(strPath))
                        {
                            long lStart = 0;
                            string strRange = context.Request.Headers["Range"];
                            if (strRange != null && strRange.StartsWith("bytes=") && strRange.EndsWith("-"))
                            {
                                lStart = long.Parse(strRange.Substring(6, strRange.Length - 7));
                                response.StatusCode = lStart < file.Length ? 206 : 416;
                                response.AddHeader("Content-Range", lStart < file.Length
                                    ? "bytes " + lStart + "-" + (file.Length - 1) + "/" + file.Length
                                    : "bytes */" + file.Length);
                            }
                            if (response.StatusCode != 416)
                            {
                                response.ContentLength64 = file.Length - lStart;
                                file.Position = lStart;
                                file.CopyTo(response.OutputStream);
                            }
                        }
                    }
                }
                response.Close();
            }
            catch (Exception)
            {
                response.Abort(); // the client stopped reading, as a paused transfer does
            }
        }
    }
}
