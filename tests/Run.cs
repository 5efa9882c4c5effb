using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One start of UpdateWorker as the example host starts it: a server stand-in serving a folder of the test's own,
/// a copy of the built APK whose GameDefine.txt points UpdateUrl at it, the HTTP proxy set to it, an empty SD card.
/// </summary>
sealed class Run : IDisposable
{
    /// <summary>
    /// Each Run gets its own temp root holding the served folder, the APK copy and the SD card, so
    /// runs share no files.
    /// </summary>
    readonly string m_root = Directory.CreateTempSubdirectory("updateworker").FullName;
    readonly StringWriter m_log = new StringWriter();
    readonly TextWriter m_console = Console.Out;

    public Run(params string[] gameDefineLines)
    {
        // Binding port 0 makes the OS choose a free port. The listener is stopped again so that
        // Server can bind the same port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Directory.CreateDirectory(Cdn);
        Server = new Server(Cdn, port);
        // Every WebRequest goes through this proxy, so each URL the worker asks for, whatever its
        // host, lands on Server.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);

        string apk = Path.Combine(m_root, "base.apk");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "base.apk"), apk);
        using (ZipArchive zip = ZipFile.Open(apk, ZipArchiveMode.Update))
        {
            ZipArchiveEntry entry = zip.GetEntry("assets/VersionInfo/GameDefine.txt");
            string gameDefine;
            using (StreamReader reader = new StreamReader(entry.Open()))
            {
                // The APK ships with UpdateUrl on port 8000. Only that text is rewritten to the
                // chosen port.
                gameDefine = reader.ReadToEnd().Replace("127.0.0.1:8000", "127.0.0.1:" + port);
            }
            foreach (string line in gameDefineLines)
            {
                // Each argument "Key=value" replaces the whole line that starts with "Key=". A key
                // with no such line is not added.
                gameDefine = System.Text.RegularExpressions.Regex.Replace(gameDefine, "(?m)^" + line.Split('=')[0] + "=.*$", line);
            }
            // The entry is deleted and recreated rather than overwritten, because writing over an
            // Update-mode stream keeps the old tail when the new text is shorter.
            entry.Delete();
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry.FullName).Open()))
            {
                writer.Write(gameDefine);
            }
        }
        Application.dataPath = apk;
        Application.persistentDataPath = Sd;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        // Player, Global.Dic and the Application fields are static, so every Run resets them. The
        // same process-wide state is why test parallelization is off.
        Player.Reset();
        Global.Dic.Clear();
        // The server thread and the frames both write to the log, hence the synchronized writer.
        Console.SetOut(TextWriter.Synchronized(m_log));
    }

    public Server Server { get; }
    public string Cdn => Path.Combine(m_root, "cdn");
    public string Sd => Path.Combine(m_root, "sd");
    public string Log => m_log.ToString();
    /// <summary>
    /// Uses UnityEngine.Object's bool conversion: true only while a live "Driver" object exists.
    /// </summary>
    public bool GameStarted => Player.Find("Driver");

    /// <summary>Writes a file under a folder: Write(Cdn, "1.0.1/a.txt", "abc").</summary>
    public void Write(string folder, string path, string content)
    {
        string file = Path.Combine(folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, content);
    }

    public string Read(string folder, string path) => File.ReadAllText(Path.Combine(folder, path));

    /// <summary>What the host does: a GameObject with UpdateWorker added by its type.</summary>
    public UpdateWorker Start() => (UpdateWorker)new GameObject("UpdateWorker").AddComponent(typeof(UpdateWorker));

    /// <summary>Runs frames until the condition holds; fails after the time-out.</summary>
    public void StepUntil(Func<bool> condition, double seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            // Checked before each frame, so a condition that is already true never steps.
            Assert.True(DateTime.Now < end, "timed out; the log:\n" + Log);
            Player.Step();
            // The short sleep gives the server and the download threads time between frames.
            Thread.Sleep(2);
        }
    }

    /// <summary>Runs frames for that long.</summary>
    public void StepFor(double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // Runs through StepUntil's default 10-second time-out, so seconds must stay below 10.
        StepUntil(() => DateTime.Now > end);
    }

    /// <summary>Clicks GUILayout buttons of the debug menu, one a frame, and runs one frame more to draw what follows.</summary>
    public void Gui(params string[] labels)
    {
        foreach (string label in labels)
        {
            Player.Command("gui " + label);
            Player.Step();
        }
        Player.Step();
    }

    /// <summary>The text of a Text in the update panel: Text("txtMsg").</summary>
    public string Text(string path) => Player.Find("PanelUpdate(Clone)")?.transform.Find(path)?.GetComponent<Text>().text;

    public void Dispose()
    {
        // The console is restored first and the server stopped before the folder it serves is
        // deleted.
        Console.SetOut(m_console);
        Server.Stop();
        Directory.Delete(m_root, true);
    }
}
