/*
 * Downloads an HTTP response body into a local file, either by GET, by POST of form data, or by
 * POST of a file's bytes, and reports progress through the DownStatus event. Each call first
 * records its URL, file names and mode in the instance fields, so Continue can later replay the
 * last GET or data POST with a Range header that starts at the saved file's length. Pausing works
 * through m_bPause: the GET and data POST loops check it after each chunk, raise one more event
 * and stop, which leaves the partial file in place. The methods return 0 on completion or pause, 1
 * on an empty argument or a rejected status, 2 when an exception is caught, and 3 when the file to
 * send can't be read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Policy;
using System.Diagnostics;

namespace Http
{
    /// <summary>
    /// Progress payload passed to DownStatus handlers; the transfer methods reuse one instance for
    /// every event of a call, so handlers should copy values they keep.
    /// </summary>
    public class DownStatusEvent : EventArgs
    {
        public Int64 m_Return;
        /// <summary>
        /// Expected final size of the local file: the response's ContentLength plus the resume
        /// offset, e.g. 300 bytes already saved and 700 returned gives 1000. When ContentLength is
        /// -1 (unknown), this never matches the position, and the loop ends only when the stream
        /// ends.
        /// </summary>
        public long m_TotalByte;
        /// <summary>
        /// Position of the local file after the latest write, so on a resume it includes the bytes
        /// saved earlier; it is 0 in the first event of a call.
        /// </summary>
        public long m_CurrentPos;
        public bool m_bPause;
    }
    public delegate void DownStatusEventHandler(object sender, DownStatusEvent e);
    public class CHttp
    {
        /// <summary>
        /// The fields up to m_bPause are the last call's arguments and mode, which Continue reads
        /// to repeat that request.
        /// </summary>
        public string m_strUrl = "";
        public string m_strData = "";
        public string m_strSaveFileName = "";
        public string m_strSendFileName = "";
        public bool m_bPostFile;
        /// <summary>
        /// m_bPost with m_bPostFile picks the method Continue replays: a GET, a data POST, or
        /// nothing for a file POST.
        /// </summary>
        public bool m_bPost;
        public bool m_bPause;
        
        public event DownStatusEventHandler DownStatus;
        /// <summary>
        /// Only sets the flag; a running GET or data POST acts on it when it next checks, either
        /// before the body is read or after the next chunk is written.
        /// </summary>
        public int Pause()
        {
            m_bPause = true;
            return 0;
        }
        /// <summary>
        /// Clears the flag and resumes the last request from the saved file's length, returning
        /// that call's code; a file POST cannot be resumed and gives -1.
        /// </summary>
        public int Continue()
        {
            m_bPause = false;
            if (this.m_bPost)
            {
                if (!this.m_bPostFile)
                {
                    return HttpPostData(m_strUrl, m_strData, m_strSaveFileName, true);
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return HttpGetData(this.m_strUrl, this.m_strSaveFileName, true);
            }
        }
        //POST数据
        /// <param name="strData">键值对数据(A=B&amp;D=E)</param>
        public int HttpPostData(string strUrl, string strData, string strSaveFileName)
        {
            // A fresh request: the save file is created or truncated and no Range header is sent.
            return HttpPostData(strUrl, strData, strSaveFileName, false);
        }
       //POST数据
        public int HttpPostData(string strUrl, string strData, string strSaveFileName, bool bContinue)
        {
            // Only empty strings are rejected here; a null argument passes this test.
            if (strUrl == "" || strSaveFileName=="")
            {
                return 1;
            }
            // State is recorded before the request runs, so Continue can retry even after this
            // call fails.
            m_strUrl = strUrl;
            m_strData = strData;
            m_strSaveFileName = strSaveFileName;
            m_bPostFile = false;
            m_bPost = true;
            long lPos = 0;
            Stream streamResponse=null;
            HttpWebResponse response = null;
            FileStream file = null;
            // ASCII encoding turns any non-ASCII character into '?', so strData must already be
            // URL-encoded, as in A=B&D=E.
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] data = encoding.GetBytes(strData);

            HttpWebRequest webRequest= null;
            if (bContinue)
            {
                //设置POST请求
                try
                {
                    webRequest = (HttpWebRequest)HttpWebRequest.Create(strUrl);
                    webRequest.Method = "POST";
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                    // ContentLength must equal the byte count written to the request stream below.
                    webRequest.ContentLength = data.Length;
                    //创建本地文件写入流
                    file = new FileStream(strSaveFileName, FileMode.Append, FileAccess.Write);
                    lPos = file.Position;
                    // Resume offset is the local file's current length, because Append mode places
                    // Position at the end.
                    webRequest.AddRange(lPos);
                    
                }
                catch (System.Exception exp)
                {
                    System.Diagnostics.Trace.WriteLine(exp.Message);
                    return 2;
                }
            }
            else
            {
                //创建本地文件写入流
                try
                {
                    webRequest = (HttpWebRequest)HttpWebRequest.Create(strUrl);
                    webRequest.Method = "POST";
                    webRequest.ContentType = "application/x-www-form-urlencoded";
                    webRequest.ContentLength = data.Length;
                    // FileMode.Create truncates an existing file, so a fresh POST discards earlier
                    // output.
                    file = new FileStream(strSaveFileName, FileMode.Create, FileAccess.Write);
                }
                catch (System.Exception exp)
                {
                    System.Diagnostics.Trace.WriteLine(exp.Message);
                    return 2;
                }
            }
            try
            {
                //POST的数据包
                Stream newStream = webRequest.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();
                //开始请求
                response = (HttpWebResponse)webRequest.GetResponse();
                // Any non-OK status is accepted on a fresh request; only a resume insists on OK or
                // PartialContent. On a resume, an OK reply carries the whole body from byte zero, so
                // it replaces the saved bytes.
                if (response.StatusCode.ToString() != "OK")
                {
                    if (bContinue && response.StatusCode.ToString() != "PartialContent")
                    {
                        System.Diagnostics.Trace.WriteLine(response.Headers);
                        System.Diagnostics.Trace.WriteLine(response.StatusCode + "," + response.StatusDescription);

                        response.Close();
                        if (file != null)
                            file.Close();
                        return 1;
                    }
                }
                else if (bContinue)
                {
                    // Reopening with Create truncates the file; resetting lPos to 0 keeps the
                    // totals below in line with the full body now being written.
                    file.Close();
                    file = new FileStream(strSaveFileName, FileMode.Create, FileAccess.Write);
                    lPos = 0;
                }
                //get total byte
                long lTotalByte = response.ContentLength;
                System.Diagnostics.Trace.WriteLine("总长度：" + lTotalByte);


                DownStatusEvent evt = new DownStatusEvent();
                // On a resume, the total adds the saved bytes to the remaining length the server
                // reports.
                evt.m_TotalByte = lTotalByte + lPos;
                evt.m_CurrentPos = 0;
                evt.m_bPause = m_bPause;
                DownStatus(this, evt);
                // A pause set before the body is read still returns 0, after a second event
                // carrying the pause flag; the file keeps only what it already held.
                if (m_bPause)
                {
                    evt.m_bPause = m_bPause;
                    DownStatus(this, evt);
                    response.Close();
                    if (file != null)
                        file.Close();
                    return 0;
                }
                //提取数据流
                streamResponse = response.GetResponseStream();
                int numRead;
                //设定读取长度
                int step = 1024;
                //读取数据
                byte[] buf = new byte[step + 1];
                numRead = 0;
                int num = 0;
                while ((numRead = streamResponse.Read(buf, 0, step)) > 0)
                {
                    ////写数据到文件的
                    file.Write(buf, 0, numRead);
                    ////计算进度
                    System.Diagnostics.Trace.WriteLine("step=" + num + ",byte:" + numRead);
                    num++;

                    evt.m_TotalByte = lTotalByte + lPos;
                    // file.Position counts from the start of the file, so in Append mode it
                    // includes the bytes saved before this call.
                    evt.m_CurrentPos = file.Position;
                    evt.m_bPause = m_bPause;
                    // When the file reaches the expected size, both streams are closed before the
                    // final event, so a handler sees a complete, closed file.
                    if (evt.m_TotalByte == evt.m_CurrentPos)
                    {
                        if (streamResponse != null)
                            streamResponse.Close();
                        if (file != null)
                            file.Close();
                        DownStatus(this, evt);
                        break;
                    }
                    DownStatus(this, evt);

                    // The pause check follows the normal progress event, so a paused transfer
                    // raises two events for its last chunk and then leaves the partial file for
                    // Continue.
                    if (m_bPause)
                    {
                        evt.m_bPause = m_bPause;
                        DownStatus(this, evt);
                        break;
                    }
                }
                //关流
                if (streamResponse != null)
                    streamResponse.Close();
                if (file != null)
                    file.Close();
            }
            catch (System.Exception exp)
            {
                // The file keeps any bytes written before the exception, which a later Continue
                // would append to.
                if (response != null)
                    response.Close();
                if (file != null)
                    file.Close();
                return 2;
            }
            return 0;
        }
        //POST 文件
        public int HttpPostFile(string strUrl, string strSendFileName, string strSaveFileName)
        {
            // The file to send is not checked here; a missing or unreadable file gives 3 below.
            if (strUrl == "" || strSaveFileName == "")
            {
                return 1;
            }
            m_strUrl = strUrl;
            m_strSaveFileName = strSaveFileName;
            m_strSendFileName = strSendFileName;
            // With m_bPostFile set, Continue declines to resume this request.
            m_bPostFile = true;
            m_bPost = true;

            Stream streamResponse = null;
            HttpWebResponse response = null;
            FileStream file = null;
            FileStream fileSend = null;
            byte[] data;
            HttpWebRequest webRequest = null;
            try
            {
                //打开文件流
                if (!File.Exists(strSendFileName))
                {
                    return 3;
                }
                fileSend = new FileStream(strSendFileName, FileMode.Open, FileAccess.Read);
                // The whole file is read into memory and sent as the request body, with its length
                // as ContentLength.
                data = new byte[fileSend.Length];
                fileSend.Read(data, 0, (int)(fileSend.Length));
            }
            catch(System.Exception exp)
            {
                return 3;
            }
            //设置POST请求
            try
            {
                // The send file is closed before the request starts, as its bytes are already in
                // data.
                if (fileSend != null)
                    fileSend.Close();
                webRequest = (HttpWebRequest)HttpWebRequest.Create(strUrl);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = data.Length;
                //创建本地文件写入流
                file = new FileStream(strSaveFileName, FileMode.Create, FileAccess.Write);
            }
            catch (System.Exception exp)
            {
                if (file != null)
                    file.Close();
                return 2;
            }
            try
            {
                //POST的数据包
                Stream newStream = webRequest.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();
                //开始请求
                response = (HttpWebResponse)webRequest.GetResponse();
                // No Range header is sent, so only OK is accepted; any other status returns 1.
                if (response.StatusCode.ToString() != "OK")
                {
                        response.Close();
                        if (file != null)
                            file.Close();
                        return 1;
                    
                }
                //get total byte
               long lTotalByte = response.ContentLength;
                System.Diagnostics.Trace.WriteLine("总长度：" + lTotalByte);

                
                DownStatusEvent evt=new DownStatusEvent();
                evt.m_TotalByte = lTotalByte;
                evt.m_CurrentPos = 0;
                evt.m_bPause = m_bPause;
                // This method never checks m_bPause, so Pause has no effect on a file POST.
                DownStatus(this, evt);
                //提取数据流
                streamResponse = response.GetResponseStream();
                int numRead;
                //设定读取长度
                int step = 1024;
                //读取数据
                byte[] buf = new byte[step + 1];
                numRead = 0;
                int num = 0;
                while ((numRead = streamResponse.Read(buf, 0, step)) > 0)
                {
                    ////写数据到文件的
                    file.Write(buf, 0, numRead);
                    ////计算进度
                    System.Diagnostics.Trace.WriteLine("step=" + num + ",byte:" + numRead);
                    num++;

                    evt.m_TotalByte = lTotalByte;
                    evt.m_CurrentPos = file.Position;
                    evt.m_bPause = m_bPause;
                    // The same completion test as the other methods, with no resume offset added
                    // to the total.
                    if (evt.m_TotalByte == evt.m_CurrentPos)
                    {
                        if (streamResponse != null)
                            streamResponse.Close();
                        if (file != null)
                            file.Close();
                        DownStatus(this, evt);
                        break;
                    }
                    DownStatus(this, evt);
                }
                //关流
                if (streamResponse != null)
                    streamResponse.Close();
                if (file != null)
                    file.Close();
            }
            catch (System.Exception exp)
            {
                if (response != null)
                    response.Close();
                if (file != null)
                    file.Close();
                return 2;
            }
            return 0;
        }
        public int HttpGetData(string strUrl, string strSaveFileName)
        {
            // A fresh download that truncates the save file.
            return HttpGetData(strUrl, strSaveFileName, false);
        }
        //GET 实现续传
        public int HttpGetData(string strUrl, string strSaveFileName, bool bContinue)
        {
            // As in the POST methods, only empty strings are rejected.
            if (strUrl == "" || strSaveFileName == "")
            {
                return 1;
            }
            m_strUrl = strUrl;
            m_strSaveFileName = strSaveFileName;
            m_bPostFile = false;
            m_bPost = false;

            long lPos = 0;//设置断点

            Stream streamResponse = null;
            HttpWebResponse response = null;
            FileStream file = null;

            //设置GET请求
            HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(strUrl);
            webRequest.Method = "GET";
            if (bContinue)
            { //设置断点
                try
                {
                    //创建本地文件写入流
                    file = new FileStream(strSaveFileName, FileMode.Append, FileAccess.Write);
                    // Append mode opens or creates the file with Position at its end, so the
                    // resume offset is the saved length, e.g. 300 gives a Range header of
                    // bytes=300-.
                    lPos = file.Position;
                    webRequest.AddRange(lPos);
                }
                catch (System.Exception exp)
                {
                    return 2;
                }
            }
            else
            {
                //创建本地文件写入流
                try
                {
                    file = new FileStream(strSaveFileName, FileMode.Create, FileAccess.Write);
                }
                catch (System.Exception exp)
                {
                    return 2;
                }
            }
            try
            {
                //开始请求
                response = (HttpWebResponse)webRequest.GetResponse();
                // On a fresh request any status is accepted; on a resume only OK or PartialContent
                // continues.
                if (response.StatusCode.ToString() != "OK")
                {
                    if (bContinue && response.StatusCode.ToString() != "PartialContent")
                    {
                        response.Close();
                        if (file != null)
                            file.Close();
                        return 1;
                    }
                }
                else if (bContinue)
                {
                    // A server without range support answers OK with the whole body, which
                    // replaces the saved bytes.
                    file.Close();
                    file = new FileStream(strSaveFileName, FileMode.Create, FileAccess.Write);
                    lPos = 0;
                }
                //get total byte
                long lTotalByte = response.ContentLength;
                System.Diagnostics.Trace.WriteLine("总长度：" + lTotalByte);


                DownStatusEvent evt = new DownStatusEvent();
                // With 300 bytes saved and a 206 reply of 700 bytes, handlers see a total of 1000.
                evt.m_TotalByte = lTotalByte+lPos;
                evt.m_CurrentPos = 0;
                evt.m_bPause = m_bPause;
                DownStatus(this, evt);
                // A pause requested before the body is read returns 0 without writing anything.
                if (m_bPause)
                {
                    evt.m_bPause = m_bPause;
                    DownStatus(this, evt);
                    response.Close();
                    if (file != null)
                        file.Close();
                    return 0;
                }
                //提取数据流
                streamResponse = response.GetResponseStream();
                int numRead;
                //设定读取长度
                int step = 1024;
                //读取数据
                byte[] buf = new byte[step + 1];
                numRead = 0;
                int num = 0;

                while ((numRead = streamResponse.Read(buf, 0, step)) > 0)
                {
                    ////写数据到文件的
                    file.Write(buf, 0, numRead);
                    ////计算进度
                    System.Diagnostics.Trace.WriteLine("step=" + num + ",byte:" + numRead);
                    num++;

                    evt.m_TotalByte = lTotalByte+lPos;
                    // Progress is measured from the file, so it counts the bytes saved by earlier
                    // calls.
                    evt.m_CurrentPos = file.Position;
                    evt.m_bPause = m_bPause;
                    // Equality means the file has reached the size the server announced; the
                    // streams close before the last event.
                    if(evt.m_TotalByte==evt.m_CurrentPos)
                    {
                        if (streamResponse != null)
                            streamResponse.Close();
                        if (file != null)
                            file.Close();
                        DownStatus(this, evt);
                        break;
                    }
                    DownStatus(this, evt);

                    // A pause stops after the current chunk; the partial file stays, and Continue
                    // resumes from its length.
                    if (m_bPause)
                    {
                        evt.m_bPause = m_bPause;
                        DownStatus(this, evt);
                        break;
                    }
                }
                //关流
                if (streamResponse != null)
                    streamResponse.Close();
                if (file != null)
                    file.Close();
            }
            catch (System.Exception exp)
            {
                if (response != null)
                    response.Close();
                if (file != null)
                    file.Close();
                // Exceptions during the transfer give 2, and the bytes already written remain in
                // the file.
                return 2;
            }
            return 0;
        }
        /// <summary>
        /// Raises DownStatus with a caller-supplied event object, so code outside the transfer
        /// methods can report status to the same handlers; it always returns 0.
        /// </summary>
        public int SetEvent(DownStatusEvent evt)
        {
            this.DownStatus(this, evt);
            return 0;
        }
    }
}
