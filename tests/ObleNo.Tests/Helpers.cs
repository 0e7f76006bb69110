/*
 * What the tests share: temporary folders, an update server on 127.0.0.1, the launcher run as its
 * own process in a folder of its own, the registry sandbox, and reflection into MainForm's parts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The registry, the X display and the launcher folders are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleNo.Tests
{
    internal sealed class Folder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "obleno-" + Guid.NewGuid().ToString("N"));

        public Folder() { Directory.CreateDirectory(Root); }

        public string this[string rel] { get { return Path.Combine(Root, rel); } }

        public string Write(string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[rel]));
            File.WriteAllText(this[rel], text);
            return this[rel];
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }

    /// <summary>
    /// The publisher's server: Files by path, and manifest.txt built from them (or Manifest as
    /// given, or a 404 when NotFound). Each file waits Delay ms so that parallel downloads overlap.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
        public string Manifest;
        public bool NotFound;
        public int Delay;
        public int ManifestRequests, MaxConcurrent;
        public readonly string Url;
        private readonly HttpListener _listener = new HttpListener();
        private int _active;

        public Server()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Line(string path, string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                string hex = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
                return hex + "|" + data.Length + "|" + path;
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
                }
            }
            catch { }
        }

        private void Serve(HttpListenerContext c)
        {
            int now = Interlocked.Increment(ref _active);
            lock (Files) MaxConcurrent = Math.Max(MaxConcurrent, now);
            string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
            string body;
            if (path == "manifest.txt")
            {
                Interlocked.Increment(ref ManifestRequests);
                body = NotFound ? null : Manifest ?? string.Join("\n", Files.Select(f => Line(f.Key, f.Value)));
            }
            else
            {
                Thread.Sleep(Delay);
                Files.TryGetValue(path, out body);
            }
            if (body == null) c.Response.StatusCode = 404;
            else { byte[] data = Encoding.UTF8.GetBytes(body); c.Response.OutputStream.Write(data, 0, data.Length); }
            c.Response.Close();
            Interlocked.Decrement(ref _active);
        }

        public void Dispose() { _listener.Close(); }
    }

    /// <summary>The launcher as its users run it: mono ObleNo.exe in a folder of its own.</summary>
    internal sealed class Launcher : IDisposable
    {
        public readonly Folder Dir = new Folder();
        private Process _process;

        public Launcher()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObleNo.exe");
            File.Copy(exe, Dir["ObleNo.exe"]);
            File.Copy(exe + ".config", Dir["ObleNo.exe.config"]);
        }

        /// <summary>The stand-in game from stubs/, copied beside the launcher.</summary>
        public void AddGame(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            File.Copy(Path.Combine(dir, "stubs", "game.sh"), Dir[name]);
            Process.Start("chmod", "+x " + Dir[name]).WaitForExit();
        }

        public Process Start(string args)
        {
            var psi = new ProcessStartInfo("mono", "ObleNo.exe " + args)
            {
                WorkingDirectory = Dir.Root, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The launcher's registry lives in its folder, apart from the user's and the tests'.
            psi.EnvironmentVariables["HOME"] = Dir["home"];
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Dir["machine"];
            _process = Process.Start(psi);
            _process.ErrorDataReceived += delegate { };
            _process.BeginErrorReadLine();
            return _process;
        }

        public string Run(string args)
        {
            Process p = Start(args);
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return output;
        }

        public bool Exited { get { return _process.WaitForExit(0); } }

        public string[] Windows()
        {
            return Xdotool("search --name \"VelroNo Launcher\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Clicks PLAY (its centre sits at 747,677 in the 880x724 window).</summary>
        public void ClickPlay()
        {
            string[] w = Windows();
            if (w.Length > 0) Xdotool("mousemove --window " + w[0] + " 747 677 click 1");
        }

        public static string Xdotool(string args)
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static bool WaitFor(Func<bool> done, Action between = null)
        {
            for (int i = 0; i < 120; i++)
            {
                if (done()) return true;
                if (between != null) between();
                Thread.Sleep(250);
            }
            return done();
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); } catch { }
            Dir.Dispose();
        }
    }

    /// <summary>
    /// The game's settings keys, kept in the registry sandbox that tests.runsettings points HOME
    /// and MONO_REGISTRY_PATH at, and emptied before and after each test that uses them.
    /// </summary>
    public abstract class RegistryTest : IDisposable
    {
        protected RegistryTest()
        {
            Assert.Equal("registry-home", Environment.GetEnvironmentVariable("HOME"));
            Clear();
        }

        private static void Clear()
        {
            Registry.CurrentUser.DeleteSubKeyTree(GameSettings.KeyPath, false);
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                machine.DeleteSubKeyTree(GameSettings.KeyPath, false);
        }

        protected static void Set(string name, object value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(GameSettings.KeyPath)) k.SetValue(name, value, kind);
        }

        protected static object Get(string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(GameSettings.KeyPath)) return k == null ? null : k.GetValue(name);
        }

        protected static void SetMachine(string name, object value)
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey k = machine.CreateSubKey(GameSettings.KeyPath)) k.SetValue(name, value, RegistryValueKind.DWord);
        }

        public void Dispose() { Clear(); }
    }

    /// <summary>Reaches the parts of a window or control the way a user's input does.</summary>
    internal static class Parts
    {
        public static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls)
            {
                yield return k;
                foreach (Control d in All(k)) yield return d;
            }
        }

        public static T Part<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Calls a protected or private method, such as the OnMouseDown a click raises.</summary>
        public static object Call(object o, string method, params object[] args)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (m != null) return m.Invoke(o, args);
            }
            throw new MissingMethodException(method);
        }

        public static void Click(Control c, int x)
        {
            Call(c, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, c.Height / 2, 0));
        }

        /// <summary>Opens a SurgeSelect's menu and picks item i, as the player does.</summary>
        public static void Pick(Control select, int i)
        {
            Call(select, "ShowMenu");
            var menu = Part<ToolStripDropDownMenu>(select, "_menu");
            menu.Items[i].PerformClick();
            menu.Close();
        }
    }
}
