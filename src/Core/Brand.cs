using System;
using System.IO;

namespace Cylelix.Core
{
    public static class Brand
    {
        /// <summary>Nome de exibição do app (moldura, bandeja, título da página de licença).</summary>
        public const string AppName = "IxsaLio";
        /// <summary>Editora mostrada nos avisos do Windows (SmartScreen, UAC). Decide a
        /// confiança do SO no instalador, junto com o certificado de assinatura.</summary>
        public const string Company = "Cylelix Studio";
        public const string Version = "3.3.2";

        /// <summary>Número do vendedor usado pelos botões "Pedir suporte" e "Pedir o acesso".</summary>
        public const string WhatsAppNumber = "5500000000000";

        /// <summary>Servidor para ativar/validar licença.</summary>
        public const string LicenseServer = "https://licencas.example";

        /// <summary>Página de compra exibida quando a licença não está ativa.</summary>
        public const string BuyUrl = "https://loja.example/comprar";

        /// <summary>%ProgramData%\IxsaLio (criada se não existir).</summary>
        public static string DataDir
        {
            get
            {
                // CommonApplicationData is shared by every account, so the backup, totals and
                // last-run files here are common to all users. CreateDirectory does nothing when
                // the folder already exists.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxsaLio");
                Directory.CreateDirectory(d);
                return d;
            }
        }
    }
}
