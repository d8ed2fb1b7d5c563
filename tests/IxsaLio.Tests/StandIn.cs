using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace IxsaLio.Tests
{
    /// <summary>
    /// stubs/server.py started on a free port of 127.0.0.1 with its own data folder; IXSALIO_SERVER
    /// points at it until Dispose stops it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public string Url { get; private set; }
        public string DataDir { get; private set; }
        Process _p;
        string _before;

        /// <summary>Extra arguments go to server.py, e.g. "--offer-update", "9.9.9".</summary>
        public static StandIn Start(params string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            if (dir == null) throw new FileNotFoundException("stubs/server.py");
            var s = new StandIn { DataDir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")) };
            // --exit-on-eof: the server stops with this process even if Dispose never runs.
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "server.py") + "\" --port 0 --dns-port 0 --exit-on-eof --data \""
                + s.DataDir + "\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            s._p = Process.Start(psi);
            s._p.ErrorDataReceived += (o, e) => { };
            s._p.BeginErrorReadLine();
            var line = Task.Run(() => s._p.StandardOutput.ReadLine());
            if (!line.Wait(15000) || line.Result == null || !line.Result.StartsWith("http://")) { s.Dispose(); throw new InvalidOperationException("server.py did not start"); }
            s.Url = line.Result.Trim();
            s._before = Environment.GetEnvironmentVariable("IXSALIO_SERVER");
            Environment.SetEnvironmentVariable("IXSALIO_SERVER", s.Url);
            return s;
        }

        /// <summary>Text of one of the server's stores (accounts, tokens, scores, pings, nps); "" before the first write.</summary>
        public string Store(string name)
        {
            string f = Path.Combine(DataDir, name + ".json");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        public void Dispose()
        {
            if (Url != null) Environment.SetEnvironmentVariable("IXSALIO_SERVER", _before);
            try { if (!_p.HasExited) _p.Kill(); _p.WaitForExit(5000); } catch { }
            _p.Dispose();
            try { Directory.Delete(DataDir, true); } catch { }
        }
    }
}
