// A stand-in for the error report server, which can't be had here. It takes reports on loopback,
// keeps each in a numbered folder (the number is the report's remote ID), and answers with that
// number and the solution of the solutions file that fits the crash's module and code.
//   ReportServer.exe <port> <solutions.xml> [<folder for the reports>]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ReportServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("Taking reports at http://127.0.0.1:{0}/report", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens from the time it returns and answers each request in turn on a thread of its
        /// own.
        /// </summary>
        public static void Start(string[] args)
        {
            var solutions = XElement.Load(args[1]).Elements("Solution").ToList();
            var folder = Directory.CreateDirectory(args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "ReportServer"));
            // Numbering goes on from the reports already kept.
            long count = folder.GetDirectories().Length;
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        if ("/report" != context.Request.Url.AbsolutePath)
                        {
                            context.Response.StatusCode = 404;
                        }
                        else
                        {
                            // A report that can't be read keeps its number too.
                            string report = Path.Combine(folder.FullName, (++count).ToString());
                            using (var zip = new ZipArchive(context.Request.InputStream))
                            {
                                zip.ExtractToDirectory(report);
                            }
                            Answer(context.Response, count, XElement.Load(Path.Combine(report, "ReportInfo.xml")), solutions);
                        }
                    }
                    catch (Exception e)
                    {
                        // A report it can't read.
                        Console.WriteLine(e.Message);
                        context.Response.StatusCode = 400;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // The first solution whose module, and code where it gives one, are the crash's.
        private static void Answer(HttpListenerResponse response, long remoteID, XElement info, System.Collections.Generic.List<XElement> solutions)
        {
            XElement exception = info.Element("Exception");
            XElement solution = null == exception ? null : solutions.FirstOrDefault(s =>
                string.Equals((string)s.Attribute("Module"), (string)exception.Attribute("Module"), StringComparison.OrdinalIgnoreCase) &&
                (null == s.Attribute("Code") || string.Equals((string)s.Attribute("Code"), (string)exception.Attribute("Code"), StringComparison.OrdinalIgnoreCase)));
            var answer = new XElement("Response", new XAttribute("RemoteID", remoteID), new XAttribute("Progress", "COMPLETED"), solution);
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
            response.ContentType = "text/xml";
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
