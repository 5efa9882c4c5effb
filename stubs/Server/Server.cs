// Stand-in for the game's update server (CDN) and its APM log server, on HttpListener at http://+:PORT/ so that
// requests proxied for any host (apm.example among them) reach it: GET serves the files under a folder (query
// strings ignored, 404 when missing); POST prints the posted APM form, URL-decoded, and keeps it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

public class Server
{
    readonly HttpListener m_listener = new HttpListener();
    readonly List<string> m_posts = new List<string>();

    public Server(string folder, int port)
    {
        Folder = Path.GetFullPath(folder);
        m_listener.Prefixes.Add("http://+:" + port + "/");
        m_listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string Folder { get; }

    /// <summary>The APM forms posted so far.</summary>
    public string[] Posts
    {
        get
        {
            lock (m_posts)
            {
                return m_posts.ToArray();
            }
        }
    }

    public void Stop() => m_listener.Close();

    void Serve()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = m_listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            HttpListenerResponse response = context.Response;
            if (context.Request.HttpMethod == "POST")
            {
                string form = WebUtility.UrlDecode(new StreamReader(context.Request.InputStream).ReadToEnd());
                Console.WriteLine("[Server] APM post to " + context.Request.Url + ": " + form);
                lock (m_posts)
                {
                    m_posts.Add(form);
                }
            }
            else
            {
                string path = Path.GetFullPath(Path.Combine(Folder, WebUtility.UrlDecode(context.Request.Url.AbsolutePath).TrimStart('/')));
                bool found = path.StartsWith(Folder) && File.Exists(path);
                Console.WriteLine("[Server] GET " + context.Request.Url.AbsolutePath + (found ? "" : " 404"));
                response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    response.ContentLength64 = bytes.Length;
                    try
                    {
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                    catch (HttpListenerException e)
                    {
                        Console.WriteLine("[Server] " + e.Message);
                    }
                }
            }
            response.Close();
        }
    }

    static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("usage: Server FOLDER [PORT]   (PORT defaults to 8000)");
            return;
        }
        new Server(args[0], args.Length > 1 ? int.Parse(args[1]) : 8000);
        Console.WriteLine("serving " + args[0] + " on port " + (args.Length > 1 ? args[1] : "8000"));
        Thread.Sleep(Timeout.Infinite);
    }
}
