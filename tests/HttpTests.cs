using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Http;
using Xunit;

namespace Http.Tests
{
    // Each test starts the stand-in web server on a free port, serving a temporary folder.
    public class HttpTests : IDisposable
    {
        /// <summary>
        /// Served files and save files share this folder, so the upload test can send data.bin
        /// straight from it.
        /// </summary>
        private string m_strFolder = Directory.CreateTempSubdirectory().FullName;
        private string m_strUrl;
        private HttpServer.Server m_server;
        private byte[] m_served = new byte[10000];
        private List<DownStatusEvent> m_events = new List<DownStatusEvent>();
        private CHttp m_http = new CHttp();

        public HttpTests()
        {
            // Binding port 0 lets the system pick a free port. The port is released again so that
            // the server can take it.
            TcpListener port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            m_strUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            m_server = new HttpServer.Server(m_strUrl, m_strFolder);
            // A fixed seed gives the same 10000 bytes on every run, so a failed comparison repeats
            // the same way.
            new Random(1).NextBytes(m_served);
            File.WriteAllBytes(Path.Combine(m_strFolder, "data.bin"), m_served);
            // Stores a copy of the two fields rather than e itself, so the list keeps each call's
            // values even if the same object comes back later with new ones.
            m_http.DownStatus += (sender, e) => m_events.Add(new DownStatusEvent { m_TotalByte = e.m_TotalByte, m_CurrentPos = e.m_CurrentPos });
        }

        public void Dispose()
        {
            m_server.Stop();
            Directory.Delete(m_strFolder, true);
        }

        private string Save(string strName)
        {
            return Path.Combine(m_strFolder, strName);
        }

        /// <summary>
        /// Registered after the recording handler. bPaused is captured by the lambda, so only the
        /// first event with a position above 0 pauses, and events after Continue pass through.
        /// </summary>
        private void PauseAfterFirstChunk()
        {
            bool bPaused = false;
            m_http.DownStatus += (sender, e) =>
            {
                if (!bPaused && e.m_CurrentPos > 0)
                {
                    bPaused = true;
                    m_http.Pause();
                }
            };
        }

        [Fact]
        public void DownloadArrivesWithFinalProgress()
        {
            Assert.Equal(0, m_http.HttpGetData(m_strUrl + "data.bin", Save("out.bin")));
            Assert.Equal(m_served, File.ReadAllBytes(Save("out.bin")));
            DownStatusEvent last = m_events[m_events.Count - 1];
            // The last event has to report the whole file, 10000 of 10000, not just the last chunk
            // written.
            Assert.Equal(m_served.Length, last.m_CurrentPos);
            Assert.Equal(m_served.Length, last.m_TotalByte);
        }

        [Fact]
        public void DownloadOverLongerFileLeavesOnlyTheReply()
        {
            // The save file starts at 20000 bytes, twice the reply, so a match proves that a plain
            // GET truncates rather than overwrites in place.
            File.WriteAllBytes(Save("out.bin"), new byte[20000]);
            Assert.Equal(0, m_http.HttpGetData(m_strUrl + "data.bin", Save("out.bin")));
            Assert.Equal(m_served, File.ReadAllBytes(Save("out.bin")));
        }

        [Fact]
        public void ResumeCompletesSavedPart()
        {
            // With resume set, the 4000 saved bytes must be kept and only the remaining 6000
            // appended for the file to match.
            File.WriteAllBytes(Save("out.bin"), m_served[..4000]);
            Assert.Equal(0, m_http.HttpGetData(m_strUrl + "data.bin", Save("out.bin"), true));
            Assert.Equal(m_served, File.ReadAllBytes(Save("out.bin")));
        }

        [Fact]
        public void PostDataSavesReply()
        {
            Assert.Equal(0, m_http.HttpPostData(m_strUrl + "form", "A=B&D=E", Save("out.txt")));
            Assert.Equal("A=B&D=E", File.ReadAllText(Save("out.txt")));
        }

        [Fact]
        public void PostFileSavesReplyAndCannotContinue()
        {
            Assert.Equal(0, m_http.HttpPostFile(m_strUrl + "upload", Save("data.bin"), Save("out.bin")));
            Assert.Equal(m_served, File.ReadAllBytes(Save("out.bin")));
            Assert.Equal(-1, m_http.Continue());
        }

        [Fact]
        public void PauseThenContinueCompletesDownload()
        {
            PauseAfterFirstChunk();
            Assert.Equal(0, m_http.HttpGetData(m_strUrl + "data.bin", Save("out.bin")));
            // At least one byte and less than the whole file, which proves the pause came
            // mid-transfer rather than before or after it.
            Assert.InRange(new FileInfo(Save("out.bin")).Length, 1, m_served.Length - 1);
            Assert.Equal(0, m_http.Continue());
            Assert.Equal(m_served, File.ReadAllBytes(Save("out.bin")));
        }

        [Fact]
        public void PauseThenContinueOfPostSavesWholeReply()
        {
            // Builds "A=0,1,…,1999", 2 + 6890 digits + 1999 commas = 8891 ASCII characters, so its
            // length is also its byte count, as checked against m_TotalByte below.
            string strData = "A=" + string.Join(",", Enumerable.Range(0, 2000));
            PauseAfterFirstChunk();
            Assert.Equal(0, m_http.HttpPostData(m_strUrl + "form", strData, Save("out.txt")));
            Assert.InRange(new FileInfo(Save("out.txt")).Length, 1, strData.Length - 1);
            Assert.Equal(0, m_http.Continue());
            Assert.Equal(strData, File.ReadAllText(Save("out.txt")));
            Assert.Equal(strData.Length, m_events[m_events.Count - 1].m_TotalByte);
        }

        [Fact]
        public void ResumePast2GiBCompletesTheTail()
        {
            // 2^31 + 4096 + 10000 = 2147497744 bytes. The saved part, 2147487744, is above
            // int.MaxValue (2147483647), so the resume offset has to be carried as a long.
            long lSize = (1L << 31) + 4096 + m_served.Length;
            using (FileStream served = new FileStream(Save("big.bin"), FileMode.Create))
            {
                // SetLength fills with zeros without writing them. Only the last 10000 bytes carry
                // data, and only they are compared.
                served.SetLength(lSize);
                served.Position = lSize - m_served.Length;
                served.Write(m_served);
            }
            using (FileStream saved = new FileStream(Save("out.bin"), FileMode.Create))
                saved.SetLength(lSize - m_served.Length);
            // A reply that does not start at the saved length is paused at once.
            m_http.DownStatus += (sender, e) =>
            {
                // Pausing on a wrong start ends the call without transferring more than 2 GiB. The
                // length and tail checks then fail quickly instead.
                if (e.m_CurrentPos > 0 && e.m_CurrentPos < lSize - m_served.Length)
                    m_http.Pause();
            };
            Assert.Equal(0, m_http.HttpGetData(m_strUrl + "big.bin", Save("out.bin"), true));
            using (FileStream saved = File.OpenRead(Save("out.bin")))
            {
                Assert.Equal(lSize, saved.Length);
                byte[] tail = new byte[m_served.Length];
                saved.Position = lSize - m_served.Length;
                saved.ReadExactly(tail);
                Assert.Equal(m_served, tail);
            }
        }

        [Fact]
        public void SetEventHandsOnTheEvent()
        {
            DownStatusEvent given = new DownStatusEvent { m_TotalByte = 5, m_CurrentPos = 3 };
            DownStatusEvent received = null;
            m_http.DownStatus += (sender, e) => received = e;
            // Assert.Same requires the handler to get the given object itself, not a copy.
            Assert.Equal(0, m_http.SetEvent(given));
            Assert.Same(given, received);
        }

        [Fact]
        public void ErrorPathsAnswerTheirCodes()
        {
            // An empty URL or an empty save path, for each of the three calls, answers 1.
            Assert.Equal(1, m_http.HttpGetData("", Save("out.bin")));
            Assert.Equal(1, m_http.HttpGetData(m_strUrl + "data.bin", ""));
            Assert.Equal(1, m_http.HttpPostData("", "A=B", Save("out.bin")));
            Assert.Equal(1, m_http.HttpPostData(m_strUrl, "A=B", ""));
            Assert.Equal(1, m_http.HttpPostFile("", Save("data.bin"), Save("out.bin")));
            Assert.Equal(1, m_http.HttpPostFile(m_strUrl, Save("data.bin"), ""));
            Assert.Equal(3, m_http.HttpPostFile(m_strUrl, Save("missing.bin"), Save("out.bin")));
            // A save folder that does not exist and a 404 from the server both answer 2.
            Assert.Equal(2, m_http.HttpGetData(m_strUrl + "data.bin", Save("no/such/folder/out.bin")));
            Assert.Equal(2, m_http.HttpGetData(m_strUrl + "missing.bin", Save("out.bin")));
            // With no DownStatus handler each transfer fails, and leaves its save file closed.
            CHttp unwatched = new CHttp();
            Assert.Equal(2, unwatched.HttpGetData(m_strUrl + "data.bin", Save("get.bin")));
            Assert.Equal(2, unwatched.HttpPostData(m_strUrl + "form", "A=B", Save("post.txt")));
            Assert.Equal(2, unwatched.HttpPostFile(m_strUrl + "upload", Save("data.bin"), Save("upload.bin")));
            // FileMode.Open requires that each failed call created its file, and FileShare.None
            // throws an IOException while CHttp still holds a handle on it.
            foreach (string strName in new[] { "get.bin", "post.txt", "upload.bin" })
                new FileStream(Save(strName), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
