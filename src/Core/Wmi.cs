using System;
using System.Threading.Tasks;

namespace Cylelix.Core
{
    /// <summary>
    /// Consultas WMI com teto de tempo: o WMI às vezes trava por minutos, e quem chama
    /// recebe o valor padrão em vez de esperar.
    /// </summary>
    public static class Wmi
    {
        public static T Guard<T>(Func<T> query, T fallback, int timeoutMs, string what = null)
        {
            try
            {
                var task = Task.Run(query);
                if (task.Wait(timeoutMs)) return task.Result;
                // The query keeps running in the background; its late result is dropped.
                Log.Warn("WMI sem resposta em " + timeoutMs + " ms" + (what != null ? " (" + what + ")" : ""));
            }
            catch (Exception ex)
            {
                var e = ex is AggregateException ? ex.GetBaseException() : ex;
                if (what != null) Log.Warn("WMI falhou (" + what + "): " + e.Message);
            }
            return fallback;
        }
    }
}
