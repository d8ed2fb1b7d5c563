using System; 
using System.Net.NetworkInformation; 
 
namespace Cylelix.Core 
{ 
    /// <summary>Resultado do teste de bufferbloat: latência ociosa vs sob carga de upload e download.</summary> 
    public sealed class BloatResult 
    { 
        public bool Ok; public string Msg; 
        public double Idle, Down, Up;       // latência média em ms 
        public double DownMbps, UpMbps;    // velocidade conseguida em cada fase 
        public string Grade, Verdict; 
        /// <summary>
        /// This is the worse of the extra latency under download or upload, with negatives clamped
        /// to zero. Example: idle 20, down 80 and up 35 give 60 ms.
        /// </summary>
        public double Added { get { return Math.Max(Math.Max(0, Down - Idle), Math.Max(0, Up - Idle)); } } 
    } 
} 
