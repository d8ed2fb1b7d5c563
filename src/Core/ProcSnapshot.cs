using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Cylelix.Core
{
    /// <summary>
    /// Lista de processos de uma vez só, usando o snapshot do kernel
    /// (NtQuerySystemInformation). É uma chamada só, não abre processo nenhum
    /// e devolve tudo de uma vez.
    /// </summary>
    public static class ProcSnapshot
    {
        const int SystemProcessInformation = 5;

        [DllImport("ntdll.dll")]
        static extern int NtQuerySystemInformation(int cls, IntPtr buf, int len, out int ret);

        /// <summary>
        /// Shared by all calls. It only grows, so later snapshots start at the last size that was
        /// needed.
        /// </summary>
        static int _size = 512 * 1024; // cresce conforme precisar: o tamanho varia com o número de threads

        public struct Proc
        {
            public int Pid;
            public string Name;      // sem o ".exe"
            public long Cpu100ns;    // KernelTime + UserTime: soma todos os núcleos
            public long WorkingSet;  // memória física em uso, em bytes — o que importa para RAM
        }

        /// <summary>
        /// WorkingSet é aproximado (páginas em uso agora, não pico nem privadas) e inclui
        /// páginas compartilhadas — em particular o Chrome e o Edge criam vários processos
        /// que repetem as mesmas DLLs, então a soma por nome passa da realidade. Mesmo com
        /// essas ressalvas, dá a ordem de grandeza certa do que está consumindo RAM.
        /// </summary>
        public static List<Proc> Take()
        {
            var lista = new List<Proc>(400);
            // At most four attempts. Each retry uses the larger of double the buffer or the
            // reported size plus 64 KiB, e.g. 512 KiB becomes 1 MiB unless the system asked for
            // more.
            for (int tent = 0; tent < 4; tent++)
            {
                IntPtr buf = Marshal.AllocHGlobal(_size);
                try
                {
                    int ret, status = NtQuerySystemInformation(SystemProcessInformation, buf, _size, out ret);
                    // This status means the buffer was too small; retry with a bigger one. The
                    // finally still frees the old buffer.
                    if (status == unchecked((int)0xC0000004)) { _size = Math.Max(_size * 2, ret + 65536); continue; }
                    // Any other failure returns an empty list rather than throwing.
                    if (status != 0) return lista;

                    // The structure layout differs between 32- and 64-bit processes, so offsets
                    // and field widths follow the pointer size.
                    bool x64 = IntPtr.Size == 8;
                    const int nameOff = 56;                           // UNICODE_STRING: Length(2)+Max(2)+Buffer(ptr)
                    int pidOff = x64 ? 80 : 68;
                    int wsOff = x64 ? 144 : 104;                      // WorkingSetSize em SYSTEM_PROCESS_INFORMATION

                    long off = 0;
                    for (;;)
                    {
                        // Entries are chained by the offset stored in their first field; 0 marks
                        // the last entry.
                        IntPtr p = new IntPtr(buf.ToInt64() + off);
                        int next = Marshal.ReadInt32(p);
                        long kern = Marshal.ReadInt64(p, 40), user = Marshal.ReadInt64(p, 48);
                        int nlen = Marshal.ReadInt16(p, nameOff);
                        IntPtr np = Marshal.ReadIntPtr(p, nameOff + (x64 ? 8 : 4));
                        // The name length is in bytes, so it is halved to get UTF-16 characters.
                        // Entries without a name get "", which RamByName later drops.
                        string name = nlen > 0 && np != IntPtr.Zero ? Marshal.PtrToStringUni(np, nlen / 2) : "";
                        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
                        int pid; long ws;
                        pid = (int)Marshal.ReadIntPtr(p, pidOff).ToInt64();
                        // On 32-bit the size is read as 32 bits and masked, so values above 2 GiB
                        // stay positive.
                        ws = x64 ? Marshal.ReadInt64(p, wsOff) : Marshal.ReadInt32(p, wsOff) & 0xFFFFFFFFL;
                        lista.Add(new Proc { Pid = pid, Name = name, Cpu100ns = kern + user, WorkingSet = ws });
                        if (next == 0) break;
                        off += next;
                    }
                    return lista;
                }
                catch { return lista; }
                finally { Marshal.FreeHGlobal(buf); }
            }
            // Reached only if all four attempts found the buffer too small; the list is then
            // empty.
            return lista;
        }

        /// <summary>Traduz o nome interno do processo para o que aparece no Gerenciador de Tarefas.</summary>
        static readonly Dictionary<string, string> Friendly = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // navegadores
            {"chrome","Google Chrome"}, {"msedge","Microsoft Edge"}, {"firefox","Firefox"}, {"opera","Opera"},
            {"opera_gx","Opera GX"}, {"brave","Brave"},
            // jogo
            {"discord","Discord"}, {"steamwebhelper","Steam"}, {"steam","Steam"}, {"EpicGamesLauncher","Epic Games"},
            {"obs64","OBS Studio"}, {"spotify","Spotify"}, {"whatsapp","WhatsApp"},
            // escritório
            {"Teams","Teams"}, {"ms-teams","Teams"}, {"OneDrive","OneDrive"},
            // Windows — traduzir evita que pareça lixo do app
            {"MsMpEng","Antivírus do Windows"}, {"MpDefenderCoreService","Antivírus do Windows"},
            {"SearchIndexer","Indexação do Windows"}, {"TiWorker","Windows Update"}, {"wuauclt","Windows Update"},
            {"MoUsoCoreWorker","Windows Update"}, {"TrustedInstaller","Windows Update"},
            {"svchost","Serviços do Windows"}, {"system","Windows (drivers)"},
            {"dwm","Gerenciador de janelas do Windows"}, {"explorer","Explorador de Arquivos"},
            {"nvcontainer","NVIDIA App"}, {"nvidia overlay","Overlay da NVIDIA"},
            {"RadeonSoftware","AMD Software"}, {"GameBar","Xbox Game Bar"},
            {"Code","VS Code"}, {"vmmem","Máquina virtual (WSL)"}, {"vmmemWSL","Máquina virtual (WSL)"},
            {"Memory Compression","Compressão de memória do Windows"},
            {"javaw","Java (Minecraft)"}, {"Minecraft.Windows","Minecraft (Bedrock)"},
            {"msedgewebview2","Edge WebView (usado por apps)"},
            {"claude","Claude"}, {"Medal","Medal"}, {"Overwolf","Overwolf"},
            {"wallpaper64","Wallpaper Engine"}, {"wallpaper32","Wallpaper Engine"},
        };

        /// <summary>
        /// The lookup ignores case. Unknown names get ".exe" appended, and any "Cylelix"-prefixed
        /// build shows as one name.
        /// </summary>
        public static string Pretty(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            string f;
            if (Friendly.TryGetValue(name, out f)) return f;
            if (name.StartsWith("Cylelix", StringComparison.OrdinalIgnoreCase)) return "Cylelix";
            return name + ".exe";
        }

        /// <summary>
        /// Agrupa por nome somando a RAM de todos os processos do mesmo executável,
        /// ordenando do que mais consome para o que menos consome.
        /// </summary>
        public static List<Tuple<string, long, int>> RamByName(IEnumerable<Proc> ps)
        {
            // Drops PIDs 0–4, unnamed entries, Idle and Registry. Grouping ignores case. Each
            // tuple is (name, summed working-set bytes, process count), largest first.
            return ps.Where(p => p.Pid > 4 && p.Name.Length > 0 && p.Name != "Idle" && p.Name != "Registry")
                     .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                     .Select(g => Tuple.Create(g.Key, g.Sum(p => p.WorkingSet), g.Count()))
                     .OrderByDescending(t => t.Item2)
                     .ToList();
        }
    }
}
