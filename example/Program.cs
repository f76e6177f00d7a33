// Example of the Http library: one download, resume, post or upload, with its progress lines.
using System;
using Http;

class Program
{
    static int Main(string[] args)
    {
        CHttp http = new CHttp();
        // DownStatus is raised unchecked, so it is subscribed before any transfer.
        http.DownStatus += (sender, e) => Console.WriteLine(e.m_CurrentPos + "/" + e.m_TotalByte);
        int nResult;
        switch (args.Length > 0 ? args[0] : "")
        {
            case "get": nResult = http.HttpGetData(args[1], args[2]); break;
            case "resume": nResult = http.HttpGetData(args[1], args[2], true); break;
            case "post": nResult = http.HttpPostData(args[1], args[2], args[3]); break;
            case "postfile": nResult = http.HttpPostFile(args[1], args[2], args[3]); break;
            default:
                Console.WriteLine("usage: get URL FILE | resume URL FILE | post URL DATA FILE | postfile URL SENDFILE FILE");
                return 1;
        }
        Console.WriteLine("result " + nResult);
        return nResult;
    }
}
