/*
 * Offline license keys are encoded and checked here. A payload is signed with an ECDSA P-256
 * private key, packed with its signature into base32 and prefixed with "NVX", and then unpacked
 * and verified against the embedded public key and this PC's ID. Verify checks, in order: length,
 * version, signature, machine ID, then expiry against the local UTC clock, and it reports the
 * first failure in LicenseInfo.Error. The same base32 routines also produce the 16-character
 * machine ID. Private keys use the layout D||X||Y, which is shared by Generate, SignB64 and
 * NewKeyPair.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Cylelix.Core
{
    /// <summary>
    /// Verify's result. Error holds the first failure, and Valid is true only if every check
    /// passed.
    /// </summary>
    public sealed class LicenseInfo
    {
        public bool Valid;
        public string Error;
        public string Customer;
        public DateTime? Expires;          // null = vitalícia
        public bool Technician;            // técnico de suporte: válida em qualquer PC
        /// <summary>
        /// This is an exact, case-sensitive match on the signed customer name, so any other
        /// spelling counts as a paid license.
        /// </summary>
        public bool IsTrial
        {
            // o Gerador grava "Teste grátis" como nome ao criar o teste
            get { return Customer == "Teste grátis"; }
        }
    }

    /// <summary>
    /// Licenciamento offline com assinatura ECDSA P-256 (a chave PÚBLICA fica no app e
    /// a PRIVADA fica só no gerador — ninguém forja licença sem ela).
    ///
    /// Chave: "NVX" + base32( payload(14+n bytes) || assinatura(64 bytes) )
    ///   payload: [0] versão | [1..10] ID do PC | [11..12] dias de validade (UInt16, 0=vitalícia)
    ///            [13] tamanho do nome | [14..] nome (UTF-8)
    ///   assinatura: ECDSA/SHA-256 em formato fixo R||S (64 bytes)
    ///
    /// Sem internet: a data de expiração é validada contra o relógio do próprio PC.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// Chave pública ECDSA P-256 (X||Y, 64 bytes) em base64.
        /// </summary>
        public const string PublicKeyB64 = "7zC/YbVtTI+7Pd80NifWDzsi1zOfziVhuO/YIQ15V0C7XLgs46kj1whxA7GT+74V0g73+i0r1tZb+SS9lEAf2w==";
        private const byte Version = 1;
        /// <summary>
        /// Payload bytes 11..12 count days from this UTC midnight. For example, 366 days gives
        /// 2025-01-01.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// This is the RFC 4648 base32 alphabet. The digits 0, 1, 8 and 9 are not in it.
        /// </summary>
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// The encoding is most significant bit first, five bits per character, with no '='
        /// padding. The last partial group is filled with zero bits. For example, byte 0xFF gives
        /// 31 ('7'), then 111 shifted to 11100 = 28 ('4'), so the result is "74".
        /// </summary>
        public static string ToBase32(byte[] data)
        {
            var sb = new StringBuilder();
            int buffer = 0, bitsLeft = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bitsLeft += 8;
                while (bitsLeft >= 5)
                {
                    sb.Append(Alphabet[(buffer >> (bitsLeft - 5)) & 31]);
                    bitsLeft -= 5;
                }
            }
            if (bitsLeft > 0) sb.Append(Alphabet[(buffer << (5 - bitsLeft)) & 31]);
            return sb.ToString();
        }

        public static byte[] FromBase32(string s)
        {
            // Characters outside the alphabet (hyphens, spaces, '0', '1', '8', '9') are silently
            // dropped before decoding. Leftover bits that do not fill a byte are discarded.
            s = new string(s.ToUpperInvariant().Where(c => Alphabet.IndexOf(c) >= 0).ToArray());
            // 16 characters give 80 bits, which is 10 bytes.
            var bytes = new byte[s.Length * 5 / 8];
            int buffer = 0, bitsLeft = 0, count = 0;
            foreach (char c in s)
            {
                buffer = (buffer << 5) | Alphabet.IndexOf(c);
                bitsLeft += 5;
                if (bitsLeft >= 8) { bytes[count++] = (byte)((buffer >> (bitsLeft - 8)) & 255); bitsLeft -= 8; }
            }
            return bytes;
        }

        public static byte[] MachineIdBytes(string machineId)
        {
            // The literal "TECNICO", in any case and with surrounding spaces, maps to the all-ones
            // technician ID, not to a decoded ID.
            if (string.Equals((machineId ?? "").Trim(), "TECNICO", StringComparison.OrdinalIgnoreCase))
                return TechnicianId;
            byte[] b = FromBase32(machineId.Replace("-", ""));
            // The length check catches IDs that have too few valid characters after hyphens and
            // invalid characters are removed.
            if (b.Length != 10) throw new FormatException("ID do PC inválido. Ele tem 16 letras/números no formato XXXX-XXXX-XXXX-XXXX.");
            return b;
        }

        /// <summary>ID do técnico: todos os 80 bits do ID do PC em 1.</summary>
        public static readonly byte[] TechnicianId = Enumerable.Repeat((byte)255, 10).ToArray();

        public static string FormatMachineId(byte[] tenBytes)
        {
            string raw = ToBase32(tenBytes);
            // Ten bytes give exactly 16 characters, grouped as 4-4-4-4 (19 characters with
            // hyphens). This is the length that MachineId's cache check expects.
            return raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 4) + "-" + raw.Substring(12, 4);
        }

        /// <summary>Valida uma chave para um ID de PC com a chave pública.</summary>
        public static LicenseInfo Verify(string key, string machineId, string publicKeyB64 = PublicKeyB64)
        {
            var info = new LicenseInfo();
            try
            {
                if (string.IsNullOrWhiteSpace(key)) { info.Error = "Nenhuma chave informada."; return info; }
                string body = key.Trim().ToUpperInvariant();
                // The hyphen in "NVX-" is dropped later by FromBase32, so keys with or without it
                // both decode.
                if (body.StartsWith("NVX")) body = body.Substring(3);
                byte[] all = FromBase32(body);
                // 78 bytes is the 14-byte fixed header plus the 64-byte signature, with an empty
                // name. Byte 13 can only be read after this check.
                if (all.Length < 14 + 64) { info.Error = "Chave incompleta. Copie a chave inteira."; return info; }
                int nameLen = all[13];
                int payloadLen = 14 + nameLen;
                if (all.Length < payloadLen + 64) { info.Error = "Chave incompleta. Copie a chave inteira."; return info; }

                byte[] payload = all.Take(payloadLen).ToArray();
                byte[] sig = all.Skip(payloadLen).Take(64).ToArray();
                if (payload[0] != Version) { info.Error = "Versão de chave não suportada."; return info; }

                // The signature is checked before any payload field is trusted. This means the
                // machine ID and days that follow come only from keys signed by the private key.
                if (!P256.Verify(payload, sig, Convert.FromBase64String(publicKeyB64))) { info.Error = "Chave inválida."; return info; }

                byte[] mid = payload.Skip(1).Take(10).ToArray();
                info.Technician = mid.SequenceEqual(TechnicianId);
                // Technician keys skip the machine comparison, so they are accepted on any PC.
                if (!info.Technician && !mid.SequenceEqual(MachineIdBytes(machineId)))
                { info.Error = "Esta chave foi gerada para outro computador."; return info; }

                // The day count is big-endian. Zero means the key never expires.
                int days = (payload[11] << 8) | payload[12];
                info.Customer = Encoding.UTF8.GetString(payload, 14, nameLen);
                if (days > 0)
                {
                    info.Expires = Epoch.AddDays(days);
                    if (DateTime.UtcNow > info.Expires.Value)
                    {
                        info.Error = info.IsTrial
                            ? "Seu teste grátis terminou. Gostou? Garanta sua licença e entre com a conta da compra para continuar."
                            : "Sua licença expirou em " + info.Expires.Value.ToLocalTime().ToString("dd/MM/yyyy") + ".";
                        return info;
                    }
                }
                info.Valid = true;
            }
            catch (FormatException fe) { info.Error = fe.Message; }
            catch (Exception) { info.Error = "Chave inválida."; }
            return info;
        }

        /// <summary>Geração (método do GERADOR). validUntil null = vitalícia.</summary>
        public static string Generate(string privateKeyB64, string machineId, string customer, DateTime? validUntil)
        {
            byte[] mid = MachineIdBytes(machineId);
            byte[] name = Encoding.UTF8.GetBytes((customer ?? "").Trim());
            // The name is capped at 60 bytes so that its length fits in byte 13. For example, a
            // 5-byte name gives a 19-byte payload plus a 64-byte signature, which is 83 bytes or
            // 133 base32 characters.
            if (name.Length > 60) name = name.Take(60).ToArray();
            int days = 0;
            if (validUntil != null)
            {
                DateTime d = validUntil.Value;
                // The day count is rounded up, so any time after midnight still counts as that
                // day. The range 1..65535 keeps the value in the UInt16 field and away from 0,
                // which means lifetime.
                days = (int)Math.Ceiling((d.ToUniversalTime() - Epoch).TotalDays);
                if (days < 1 || days > 65535) throw new ArgumentException("Data de validade fora do intervalo.");
            }
            var payload = new byte[14 + name.Length];
            payload[0] = Version;
            Array.Copy(mid, 0, payload, 1, 10);
            payload[11] = (byte)(days >> 8); payload[12] = (byte)(days & 255);
            payload[13] = (byte)name.Length;
            Array.Copy(name, 0, payload, 14, name.Length);

            byte[] priv = Convert.FromBase64String(privateKeyB64);
            var ecp = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = priv.Take(32).ToArray(),
                Q = new ECPoint { X = priv.Skip(32).Take(32).ToArray(), Y = priv.Skip(64).Take(32).ToArray() }
            };
            byte[] sig;
            using (ECDsa ecdsa = ECDsa.Create())
            {
                ecdsa.ImportParameters(ecp);
                // On P-256 this returns R||S as 64 bytes, which is the size Verify slices off
                // after the payload.
                sig = ecdsa.SignData(payload, HashAlgorithmName.SHA256);     // fixo R||S (64 bytes)
            }
            return "NVX-" + ToBase32(payload.Concat(sig).ToArray());
        }

        /// <summary>
        /// This uses the same D||X||Y private-key layout as Generate, but signs arbitrary data. It
        /// is meant to be checked with VerifySignature.
        /// </summary>
        public static string SignB64(string privateKeyB64, byte[] data)
        {
            byte[] priv = Convert.FromBase64String(privateKeyB64);
            var ecp = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = priv.Take(32).ToArray(),
                Q = new ECPoint { X = priv.Skip(32).Take(32).ToArray(), Y = priv.Skip(64).Take(32).ToArray() }
            };
            using (ECDsa ecdsa = ECDsa.Create())
            {
                ecdsa.ImportParameters(ecp);
                return Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256));
            }
        }

        public static bool VerifySignature(byte[] data, string signatureB64, string publicKeyB64 = PublicKeyB64)
        {
            try
            {
                // Any decode or verification error, including a null signature, becomes false.
                return P256.Verify(data, Convert.FromBase64String(signatureB64.Trim()), Convert.FromBase64String(publicKeyB64));
            }
            catch { return false; }
        }

        public static Tuple<string, string> NewKeyPair()
        {
            using (ECDsa ecdsa = ECDsa.Create())
            {
                ecdsa.GenerateKey(ECCurve.NamedCurves.nistP256);
                ECParameters p = ecdsa.ExportParameters(true);
                // On P-256 the private key is 96 bytes and the public key is 64 bytes, matching
                // the layouts that Generate and PublicKeyB64 expect.
                byte[] priv = p.D.Concat(p.Q.X).Concat(p.Q.Y).ToArray();
                byte[] pub = p.Q.X.Concat(p.Q.Y).ToArray();
                return Tuple.Create(Convert.ToBase64String(priv), Convert.ToBase64String(pub));
            }
        }
    }
}
