using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using PatchUtil;
using Xunit;

// The tests share the registry, the Saved Games folder and the portal's static log path.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaltevoTests
{
    /// <summary>
    /// A new folder under the temp folder, removed with all it holds. Its Path ends with a
    /// separator, as the game folder's does.
    /// </summary>
    sealed class TempDir : IDisposable
    {
        public string Path { get; private set; }

        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "JaltevoTests" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            if (Directory.Exists(Path))
            {
                foreach (string file in Directory.GetFiles(Path, "*", SearchOption.AllDirectories))
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
                Directory.Delete(Path, true);
            }
        }
    }

    /// <summary>
    /// The install key the game's installer writes under the current user, removed again with
    /// whatever of its path did not exist before.
    /// </summary>
    sealed class TestInstallKey : IDisposable
    {
        const string k_vendorKey = @"SOFTWARE\ZenteTra";
        private readonly string m_removeKey;

        public TestInstallKey(EPatchTarget a_target, string a_installLocation)
        {
            string targetKey = k_vendorKey + @"\MechWarrior Online\" + PatchUtilities.getPatchTargetString(a_target);
            using (RegistryKey vendor = Registry.CurrentUser.OpenSubKey(k_vendorKey))
            {
                m_removeKey = (vendor == null) ? k_vendorKey : targetKey;
            }

            using (RegistryKey install = Registry.CurrentUser.CreateSubKey(targetKey + @"\Install"))
            {
                install.SetValue("INSTALL_LOCATION", a_installLocation);
            }
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(m_removeKey, false);
        }
    }

    /// <summary>
    /// Serves the given bodies by path from 127.0.0.1 on a free port; any other path is a 404.
    /// A path listed in ETags is sent with that ETag header.
    /// </summary>
    sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, string> m_bodies;
        public readonly Dictionary<string, string> ETags = new Dictionary<string, string>();

        public string BaseUrl { get; private set; }

        public TestHttpServer(Dictionary<string, string> a_bodies)
        {
            m_bodies = a_bodies;

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(BaseUrl);
            m_listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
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
                    return;
                }

                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                string body;
                if (m_bodies.TryGetValue(path, out body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    string etag;
                    if (ETags.TryGetValue(path, out etag))
                    {
                        context.Response.AddHeader("ETag", etag);
                    }
                    context.Response.ContentLength64 = bytes.Length;
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }
    }
}
