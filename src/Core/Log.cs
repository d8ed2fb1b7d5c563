using System;
using System.IO;

namespace Cylelix.Core
{
    /// <summary>Registro simples em arquivo: cylelix.log na pasta de dados do app.</summary>
    public static class Log
    {
        private static readonly object Lock = new object();
        public static string FilePath
        {
            get { return Path.Combine(Brand.DataDir, "cylelix.log"); }
        }

        /// <summary>Mensagens em tempo real para o app (console). Cada linha já vem com data/nível.</summary>
        public static event Action<string> Line;

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Warn(string msg) { Write("AVISO", msg); }
        /// <summary>
        /// Only the exception message is kept; the stack trace is not written.
        /// </summary>
        public static void Error(string msg, Exception ex = null) { Write("ERRO", ex == null ? msg : msg + " — " + ex.Message); }

        private static void Write(string level, string msg)
        {
            string line = string.Format("{0:dd/MM/yyyy HH:mm:ss} [{1}] {2}", DateTime.Now, level, msg);
            lock (Lock)
            {
                try
                {
                    var fi = new FileInfo(FilePath);
                    // Past 2 MiB (2,097,152 bytes) the whole file is deleted and restarted, not
                    // trimmed.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024) File.Delete(FilePath); // evita crescer sem fim
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch { /* log nunca derruba o app */ }
            }
            // The event is raised outside the lock, so a slow handler never blocks file writes,
            // and it fires even when the file write failed.
            try { Line?.Invoke(line); } catch { /* console nunca derruba o app */ }
        }
    }
}
