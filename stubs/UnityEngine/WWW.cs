// Stand-in for Unity's WWW and AssetBundle. WWW loads in the background from http(s):// through .NET's
// HTTP client (so the proxy setting applies), from file:// and from jar:file://APK!/assets/PATH inside the APK zip.
// Real bundles can't be read without Unity: an AssetBundle here is a text file of its own format, first line
// "UnityFS", then a line "<Type> <path>" per object (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient s_http = new HttpClient();
        readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        volatile bool m_isDone;
        byte[] m_bytes = new byte[0];
        AssetBundle m_assetBundle;

        public WWW(string url)
        {
            this.url = url;
            Task.Run(Load);
        }

        public string url { get; }
        public string error { get; private set; }
        public float progress { get; private set; }
        public bool isDone => m_isDone;
        public byte[] bytes => m_bytes;
        public string text => Encoding.UTF8.GetString(m_bytes);
        public AssetBundle assetBundle => m_assetBundle ?? (m_assetBundle = AssetBundle.Read(m_bytes));

        public void Dispose() => m_cancel.Cancel();

        async Task Load()
        {
            try
            {
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    using (HttpResponseMessage response = await s_http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, m_cancel.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new IOException((int)response.StatusCode + " " + response.ReasonPhrase);
                        }
                        long length = response.Content.Headers.ContentLength ?? 0;
                        MemoryStream content = new MemoryStream();
                        Stream stream = await response.Content.ReadAsStreamAsync(m_cancel.Token);
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, m_cancel.Token)) > 0)
                        {
                            content.Write(buffer, 0, read);
                            progress = length > 0 ? Math.Min(0.99f, (float)content.Length / length) : 0;
                        }
                        m_bytes = content.ToArray();
                    }
                }
                else if (url.StartsWith("jar:file://"))
                {
                    string[] parts = url.Substring("jar:file://".Length).Split("!/", 2);
                    using (ZipArchive apk = ZipFile.OpenRead(parts[0]))
                    {
                        ZipArchiveEntry entry = apk.GetEntry(parts[1]) ?? throw new FileNotFoundException("not in the APK: " + parts[1]);
                        MemoryStream content = new MemoryStream();
                        using (Stream stream = entry.Open())
                        {
                            stream.CopyTo(content);
                        }
                        m_bytes = content.ToArray();
                    }
                }
                else
                {
                    m_bytes = File.ReadAllBytes(url.StartsWith("file://") ? url.Substring("file://".Length) : url);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            progress = 1;
            m_isDone = true;
        }
    }

    public class AssetBundle : Object
    {
        static readonly byte[] s_header = Encoding.ASCII.GetBytes("UnityFS");
        readonly List<Object> m_assets = new List<Object>();

        public Object mainAsset => m_assets.Count > 0 ? m_assets[0] : null;

        public Object LoadAsset(string name) => m_assets.Find(asset => asset.name == name);

        /// <summary>
        /// Does nothing, whereas Unity frees the bundle here and, when given true, also destroys
        /// the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
        }

        internal static AssetBundle Read(byte[] bytes)
        {
            if (bytes.Length < s_header.Length || !bytes.AsSpan(0, s_header.Length).SequenceEqual(s_header))
            {
                return null;
            }
            AssetBundle bundle = new AssetBundle();
            string[] lines = Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] words = lines[i].Split(' ', 2);
                Type type = Array.Find(typeof(Object).Assembly.GetTypes(), t => t.Name == words[0] && typeof(Object).IsAssignableFrom(t));
                string[] path = words[1].Split('/');
                if (path.Length == 1)
                {
                    Object asset = type == typeof(GameObject) ? new GameObject(path[0], false) : (Object)Activator.CreateInstance(type, true);
                    asset.name = path[0];
                    bundle.m_assets.Add(asset);
                    continue;
                }
                GameObject owner = bundle.LoadAsset(path[0]) as GameObject ?? new GameObject(path[0], false);
                if (!bundle.m_assets.Contains(owner))
                {
                    bundle.m_assets.Add(owner);
                }
                Transform node = owner.transform;
                for (int j = 1; j < path.Length; j++)
                {
                    Transform child = node.Find(path[j]);
                    if (child == null)
                    {
                        child = new GameObject(path[j], false).transform;
                        child.SetParent(node, false);
                    }
                    node = child;
                }
                node.gameObject.AddComponent(type);
            }
            return bundle;
        }
    }
}
