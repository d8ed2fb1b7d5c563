using System;
using System.IO;
using System.Linq;
using Cylelix.Core;
using Xunit;

namespace IxsaLio.Tests
{
    public class LicensingTests
    {
        const string Pc = "AAAA-BBBB-CCCC-DDDD";

        static string Key(byte version, byte[] sig)
        {
            var payload = new byte[14];
            payload[0] = version;
            Array.Copy(License.MachineIdBytes(Pc), 0, payload, 1, 10);
            return "NVX-" + License.ToBase32(payload.Concat(sig).ToArray());
        }

        [Fact]
        public void VerifyRefusesEveryKeyWithoutAValidSignature()
        {
            Assert.Equal("Nenhuma chave informada.", License.Verify("  ", Pc).Error);
            Assert.StartsWith("Chave incompleta", License.Verify("NVX-ABCDEFGH", Pc).Error);
            Assert.Equal("Versão de chave não suportada.", License.Verify(Key(2, new byte[64]), Pc).Error);
            var forged = License.Verify(Key(1, Enumerable.Repeat((byte)7, 64).ToArray()), Pc);
            Assert.False(forged.Valid);
            Assert.Equal("Chave inválida.", forged.Error);
        }

        static byte[] Hex(string h) { return Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray(); }

        [Fact]
        public void P256VerifiesThePublishedP256Sha256Vector()
        {
            // RFC 6979 A.2.5: NIST P-256 key, SHA-256, message "sample".
            byte[] q = Hex("60FED4BA255A9D31C961EB74C6356D68C049B8923B61FA6CE669622E60F29FB6" +
                           "7903FE1008B8BC99A41AE9E95628BC64F2F1B20C2D7E9F5177A3C294D4462299");
            byte[] sig = Hex("EFD48B2AACB6A8FD1140DD9CD45E81D69D2C877B56AAF991C34D0EA84EAF3716" +
                             "F7CB1C942D657C41D436C7A1B6E29F65F3E900DBB9AFF4064DC4AB2F843ACDA8");
            byte[] msg = System.Text.Encoding.ASCII.GetBytes("sample");
            Assert.True(P256.Verify(msg, sig, q));
            Assert.False(P256.Verify(System.Text.Encoding.ASCII.GetBytes("samplf"), sig, q));
            sig[63] ^= 1;
            Assert.False(P256.Verify(msg, sig, q));
        }

        [Fact]
        public void CheckClockBlocksAnExpiringLicenceWhenTheClockWentBack()
        {
            string mark = Path.Combine(Brand.DataDir, "relogio.dat");
            try
            {
                Security.WriteSecret(mark, DateTime.UtcNow.AddDays(10).Ticks.ToString(), true);
                var lifetime = Security.CheckClock(new LicenseInfo { Valid = true });
                Assert.True(lifetime.Valid);
                var dated = Security.CheckClock(new LicenseInfo { Valid = true, Expires = DateTime.UtcNow.AddDays(30) });
                Assert.False(dated.Valid);
                Assert.Contains("data do seu PC", dated.Error);

                Security.WriteSecret(mark, DateTime.UtcNow.AddDays(-1).Ticks.ToString(), true);
                Assert.True(Security.CheckClock(new LicenseInfo { Valid = true, Expires = DateTime.UtcNow.AddDays(30) }).Valid);
            }
            finally { File.Delete(mark); }
        }
    }
}
