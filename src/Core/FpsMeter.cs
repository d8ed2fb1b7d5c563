using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cylelix.Core
{
    // FPS por jogo via ETW (DXGI Present + D3D9 Present, kernel) — sem injetar nada no
    // processo do jogo. Se a criação da sessão falhar (antivírus, permissão), segue sem FPS.
    public static class FpsMeter
    {
        /// <summary>
        /// ETW sessions are system-wide by name. A session left by an earlier run blocks StartTrace
        /// until it is stopped.
        /// </summary>
        const string SessionName = "CylelixFps";
        enum Idx { Dxgi = 0, D3d9 = 1, Krnl = 2 }
        static readonly Guid DXGI = new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
        static readonly Guid D3D9 = new Guid("783ACA0A-790E-4D7F-8451-AA850511C6B9");
        static readonly Guid DxgKrnl = new Guid("802EC45A-1E99-4B83-9920-87C98277BA9D");
        static long _session, _trace;
        /// <summary>
        /// Per pid: three counters indexed by Idx. They are incremented on the ETW thread and
        /// drained by Fps.
        /// </summary>
        static readonly ConcurrentDictionary<int, int[]> Counts = new ConcurrentDictionary<int, int[]>();
        static Thread _thread;
        static readonly object Lock = new object();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate void EventRecordCallback(IntPtr record);
        static EventRecordCallback _cb;   // ref estática: nunca vira alvo do GC

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint StartTrace(out long handle, string name, IntPtr props);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint ControlTrace(long handle, string name, IntPtr props, uint code);
        [DllImport("advapi32.dll")]
        static extern uint EnableTraceEx2(long handle, ref Guid provider, uint control,
            byte level, ulong any, ulong all, uint timeout, IntPtr param);
        [DllImport("advapi32.dll", EntryPoint = "OpenTraceW")]
        static extern long OpenTrace(IntPtr logfile);
        [DllImport("advapi32.dll")]
        static extern uint ProcessTrace(long[] handles, uint count, IntPtr start, IntPtr end);
        [DllImport("advapi32.dll")]
        static extern uint CloseTrace(long handle);

        const uint WNODE_FLAG_TRACED_GUID = 0x00020000, EVENT_TRACE_REAL_TIME_MODE = 0x00000100;
        public static bool Running => _thread != null;
        public static void Start()
        {
            lock (Lock)
            {
                if (_thread != null) return;   // já rodando: NÃO esvazia Counts
                // Cooldown: uma falha de ETW não pode virar uma tentativa por tick de timer.
                if (_retryAt != 0 && unchecked(Environment.TickCount - _retryAt) < 0) return;
                // The cooldown is armed before trying and cleared only on success, so every
                // failure path waits 60 s.
                _retryAt = Environment.TickCount + 60000;
                try
                {
                    StopOrphan();   // sessão órfã de execução anterior segura o nome
                    _props = MakeProps();
                    // The session must exist before providers are enabled and before OpenTrace.
                    uint s = StartTrace(out _session, SessionName, _props);
                    if (s != 0) { Log.Warn("FPS: não consegui iniciar a medição (" + s + ")"); Free(); return; }
                    Enable(DXGI, 4, ulong.MaxValue);
                    Enable(D3D9, 4, ulong.MaxValue);
                    // The kernel provider is limited to the graphics keyword.
                    Enable(DxgKrnl, 4, 0x08000000UL /* KEYWORD_GRAPHICS */);
                    _cb = OnEvent;
                    _logfile = MakeLogfile(_cb);
                    _trace = OpenTrace(_logfile);
                    if (_trace == -1 || (IntPtr.Size == 4 && _trace == 0xFFFFFFFFL))
                    {
                        Log.Warn("FPS: OpenTrace falhou");
                        StopSession();   // sem isso a sessão órfã segura o nome pra sempre
                        Free(); return;
                    }
                    _thread = new Thread(() =>
                    {
                        // ProcessTrace blocks until the trace is closed or the session stops, so
                        // it needs its own thread.
                        try { ProcessTrace(new[] { _trace }, 1, IntPtr.Zero, IntPtr.Zero); }
                        catch (Exception ex) { Log.Warn("FPS: " + ex.Message); }
                    }) { IsBackground = true, Name = "Cylelix FPS" };
                    _thread.Start();
                    _retryAt = 0;   // subiu limpo: próxima queda volta a tentar na hora
                }
                catch (Exception ex) { Log.Warn("FPS: " + ex.Message); try { StopSession(); } catch { } Free(); _thread = null; }
            }
        }
        public static void Stop()
        {
            lock (Lock)
            {
                if (_thread == null) return;
                // Closing and stopping unblock ProcessTrace. Join then waits up to 300 ms; a
                // background thread still running after that is left behind.
                try { CloseTrace(_trace); } catch { }
                try { StopSession(); } catch { }
                try { _thread.Join(300); } catch { }
                // Reset so a restart starts with no stale counts or cached value.
                _thread = null; Free(); Counts.Clear(); _fps = -1; _lastPid = 0;
            }
        }
        static int _lastPid, _fps = -1, _lastTick, _retryAt;
        // Lê e zera os contadores por processo. Leitura sem zerar → FPS enviesado pra cima
        // (eventos desde a criação da sessão, não desde a última leitura).
        public static int Fps(int pid)
        {
            if (_thread == null || pid <= 0) return -1;
            int now = Environment.TickCount;
            // Switching pid discards old counts and returns -1. The first real value comes at
            // least 0.5 s later.
            if (pid != _lastPid) { _lastPid = pid; _lastTick = now; Counts.TryRemove(pid, out _); _fps = -1; return -1; }
            double dt = (now - _lastTick) / 1000.0;
            // A short window returns the cached value without draining, so counts keep adding up.
            if (dt < 0.5) return _fps;
            _lastTick = now;
            int[] c;
            // No events in the window gives -1.
            if (!Counts.TryRemove(pid, out c)) { _fps = -1; Trim(pid); return _fps; }
            // Cadeia de prioridade DXGI[0] > D3D9[1] > kernel[2]:
            // jogo moderno pode ter os três caminhos somando eventos; contar todos dobra o FPS.
            _fps = (int)Math.Round((c[0] > 0 ? c[0] : c[1] > 0 ? c[1] : c[2]) / dt);
            if (_fps > 2000) _fps = -1;   // leitura implausível
            Trim(pid);
            return _fps;
        }
        // PID morto deixa entrada órfã até um ciclo Fps(pid) com outro alvo — limita o tamanho.
        static void Trim(int keep)
        {
            // Once over 64 entries, everything except the current pid is dropped.
            if (Counts.Count <= 64) return;
            foreach (var k in Counts.Keys)
                if (k != keep) { Counts.TryRemove(k, out _); }
        }

        // Lê os campos do EVENT_RECORD direto do ponteiro nativo.
        static void OnEvent(IntPtr rec)
        {
            try
            {
                // EVENT_HEADER offsets: ProcessId at 12, ProviderId at 24, EventDescriptor.Id at
                // 40. These fields come before any pointer-sized field, so the offsets hold for
                // both bitnesses.
                int pid = Marshal.ReadInt32(rec, 12);
                Guid prov = ReadGuid(rec, 24);
                ushort id = (ushort)Marshal.ReadInt16(rec, 40);
                int slot;
                if (prov == DXGI)
                {
                    if (id != 42 && id != 55) return; slot = (int)Idx.Dxgi;
                }
                else if (prov == D3D9)
                {
                    if (id != 1) return; slot = (int)Idx.D3d9;
                }
                else if (prov == DxgKrnl)
                {
                    if (id != 166 && id != 168) return; slot = (int)Idx.Krnl;
                }
                else return;
                var arr = Counts.GetOrAdd(pid, _ => new int[3]);
                // Interlocked because Fps may be taking the same array at the same moment.
                Interlocked.Increment(ref arr[slot]);
            }
            catch { }
        }
        static Guid ReadGuid(IntPtr p, int off)
        {
            var b = new byte[16];
            Marshal.Copy(p + off, b, 0, 16);
            // Guid(byte[]) reads its first three fields little-endian, which matches how a native
            // GUID sits in memory.
            return new Guid(b);
        }

        // --- montagem nativa dos structs ---------------------------------
        // EVENT_TRACE_PROPERTIES (120 bytes) + LoggerName no mesmo bloco; Wnode.ClientContext@40,
        // Wnode.Flags@44, BufferSize@48, LogFileMode@64, FlushTimer@68, LoggerNameOffset@116.
        static IntPtr _props, _logfile, _name;
        const uint PROPS_SIZE = 120;
        static IntPtr MakeProps()
        {
            const uint NAME_BYTES = 1024;
            var p = Marshal.AllocHGlobal((int)(PROPS_SIZE + NAME_BYTES));
            // AllocHGlobal does not zero memory, and the unused fields must be zero.
            for (int i = 0; i < PROPS_SIZE + NAME_BYTES; i++) Marshal.WriteByte(p, i, 0);
            // Total size including the 1024 bytes reserved after the struct for the logger name.
            Marshal.WriteInt32(p, 0, (int)(PROPS_SIZE + NAME_BYTES));          // Wnode.BufferSize (bytes)
            Marshal.WriteInt32(p, 40, 1);                                       // ClientContext = QPC
            Marshal.WriteInt32(p, 44, unchecked((int)WNODE_FLAG_TRACED_GUID));  // Wnode.Flags
            Marshal.WriteInt32(p, 48, 64);                                      // BufferSize (KB)
            Marshal.WriteInt32(p, 52, 4);                                       // MinimumBuffers
            Marshal.WriteInt32(p, 56, 16);                                      // MaximumBuffers
            Marshal.WriteInt32(p, 64, unchecked((int)EVENT_TRACE_REAL_TIME_MODE));
            Marshal.WriteInt32(p, 68, 1);                                       // FlushTimer (s)
            int nameOff = IntPtr.Size == 8 ? 116 : 112;
            // The name area is left empty here; the name goes in only through StartTrace's name
            // argument.
            Marshal.WriteInt32(p, nameOff, (int)PROPS_SIZE);                    // LoggerNameOffset
            return p;
        }
        static void Enable(Guid g, byte level, ulong any)
        {
            // Control code 1 enables the provider. A failure is only logged, so the other
            // providers still get enabled.
            uint s = EnableTraceEx2(_session, ref g, 1, level, any, 0, 0, IntPtr.Zero);
            if (s != 0) Log.Warn("FPS: provedor " + g + " (" + s + ")");
        }
        // EVENT_TRACE_LOGFILE (x64): LoggerName@8, ProcessTraceMode@28, EventRecordCallback@424.
        static IntPtr MakeLogfile(EventRecordCallback cb)
        {
            bool x64 = IntPtr.Size == 8;
            var p = Marshal.AllocHGlobal(512);
            for (int i = 0; i < 512; i++) Marshal.WriteByte(p, i, 0);
            _name = Marshal.StringToHGlobalUni(SessionName);
            Marshal.WriteIntPtr(p, x64 ? 8 : 4, _name);
            // PROCESS_TRACE_MODE_REAL_TIME(0x100) | EVENT_RECORD(0x10000000)
            Marshal.WriteInt32(p, x64 ? 28 : 20, unchecked((int)0x10000100));
            // _cb holds the delegate for as long as native code may call this pointer.
            Marshal.WriteIntPtr(p, x64 ? 424 : 400, Marshal.GetFunctionPointerForDelegate(cb));
            return p;
        }
        static void StopSession()
        {
            // Builds a properties buffer if none exists and stores it in _props, so the next Free
            // releases it.
            var p = _props != IntPtr.Zero ? _props : (_props = MakeProps());
            // Handle 0 plus the name stops the session by name.
            ControlTrace(0, SessionName, p, 1 /* EVENT_TRACE_CONTROL_STOP */);
        }
        static void StopOrphan()
        {
            // Uses its own buffer, freed right away, so _props is left alone.
            var p = MakeProps();
            try { ControlTrace(0, SessionName, p, 1); } catch { }
            Marshal.FreeHGlobal(p);
        }
        static void Free()
        {
            if (_props != IntPtr.Zero) { Marshal.FreeHGlobal(_props); _props = IntPtr.Zero; }
            if (_logfile != IntPtr.Zero) { Marshal.FreeHGlobal(_logfile); _logfile = IntPtr.Zero; }
            if (_name != IntPtr.Zero) { Marshal.FreeHGlobal(_name); _name = IntPtr.Zero; }
        }
    }
}
