using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Uso anônimo que vai junto no ping: quantas vezes cada tela foi aberta nesta sessão e os
    /// erros registrados no log que ainda não foram enviados (no máximo 20).
    /// </summary>
    public static class Usage
    {
        const int MaxErrors = 20;
        static readonly object Lock = new object();
        static readonly Dictionary<string, int> Pages = new Dictionary<string, int>();
        static readonly List<string> Errors = new List<string>();
        static int _sent;

        // Errors are collected from the first use of this class on.
        static Usage() { Log.Line += OnLine; }

        static void OnLine(string line)
        {
            if (line == null || line.IndexOf("[ERRO]", StringComparison.Ordinal) < 0) return;
            // Once full, newer errors are dropped until a ping sends the pending ones.
            lock (Lock) if (Errors.Count < MaxErrors) Errors.Add(line);
        }

        public static void Page(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            lock (Lock) { int n; Pages.TryGetValue(name, out n); Pages[name] = n + 1; }
        }

        /// <summary>Objeto JSON { "tela": vezes, ... }.</summary>
        public static string PagesJson()
        {
            lock (Lock) return "{" + string.Join(",", Pages.Select(kv => Quote(kv.Key) + ":" + kv.Value)) + "}";
        }

        /// <summary>
        /// JSON array of the pending log lines; exactly "[]" when there are none. ErrorsSent later
        /// drops only the lines returned here, not ones logged meanwhile.
        /// </summary>
        public static string PendingErrorsJson()
        {
            lock (Lock)
            {
                _sent = Errors.Count;
                return "[" + string.Join(",", Errors.Select(Quote)) + "]";
            }
        }

        public static void ErrorsSent()
        {
            lock (Lock) { Errors.RemoveRange(0, Math.Min(_sent, Errors.Count)); _sent = 0; }
        }

        static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
