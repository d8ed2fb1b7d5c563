/*
 * Verifies ECDSA P-256 signatures with BigInteger arithmetic. Points stay in Jacobian coordinates
 * so Add and Double need no modular inverse per step, and Mul builds scalar multiples from them.
 * Verify converts the final sum back to an affine x only once. Inputs are raw 64-byte big-endian
 * pairs, and malformed input or any exception yields false.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Cylelix.Core {
    /// <summary>
    /// Verificacao de assinatura ECDSA P-256/SHA-256 em .NET puro (BigInteger).
    /// </summary>
    public static class P256 {
        // Parametros da curva NIST P-256 (secp256r1)
        private static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        /// <summary>
        /// P - 3 is -3 mod P, the curve coefficient that the slope formula in Double relies on.
        /// </summary>
        private static readonly BigInteger A = P - 3;
        private static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        private static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        private static readonly BigInteger Gx = Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
        private static readonly BigInteger Gy = Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");

        /// <summary>
        /// The leading "0" stops HexNumber from reading a high first digit as a negative
        /// two's-complement value (e.g. "FF" alone would parse as -1).
        /// </summary>
        private static BigInteger Hex(string h) { return BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber); }
        private static BigInteger FromBytes(byte[] bigEndian) {
            return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray()); // little-endian + sinal 0 = positivo
        }
        /// <summary>
        /// C# % keeps the dividend's sign, so the result is shifted into range, e.g. -5 mod 7 gives
        /// -5 then 2.
        /// </summary>
        private static BigInteger Mod(BigInteger x, BigInteger m) { var r = x % m; return r.Sign < 0 ? r + m : r; }
        /// <summary>
        /// Fermat inverse x^(m-2) mod m; an input of 0 yields 0 rather than an error.
        /// </summary>
        private static BigInteger Inv(BigInteger x, BigInteger m) { return BigInteger.ModPow(Mod(x, m), m - 2, m); }   // m primo

        // Ponto em Jacobiano (X,Y,Z); Z=0 representa o ponto no infinito
        private struct J { public BigInteger X, Y, Z; public bool Inf { get { return Z.IsZero; } } }

        private static J Double(J p) {
            // Doubling infinity, or a point with Y = 0, gives infinity, marked by Z = 0.
            if (p.Inf || p.Y.IsZero) return new J { X = 1, Y = 1, Z = 0 };
            var s = Mod(p.Y * p.Y, P);
            var sc = Mod(4 * p.X * s, P);
            var zz = Mod(p.Z * p.Z, P);
            // 3(X - Z^2)(X + Z^2) equals 3X^2 - 3Z^4, the tangent slope numerator for a = -3.
            var m = Mod(3 * (p.X - zz) * (p.X + zz), P);   // a = -3 (curva P-256)
            var x3 = Mod(m * m - 2 * sc, P);
            var y3 = Mod(m * (sc - x3) - 8 * s * s, P);
            var z3 = Mod(2 * p.Y * p.Z, P);
            return new J { X = x3, Y = y3, Z = z3 };
        }

        private static J Add(J p, J q) {
            if (p.Inf) return q;
            if (q.Inf) return p;
            var z1z1 = Mod(p.Z * p.Z, P);
            var z2z2 = Mod(q.Z * q.Z, P);
            var u1 = Mod(p.X * z2z2, P);
            var u2 = Mod(q.X * z1z1, P);
            var s1 = Mod(p.Y * q.Z * z2z2, P);
            var s2 = Mod(q.Y * p.Z * z1z1, P);
            // Equal u values mean equal affine x: different s means opposite points, while equal s
            // means the same point, where h would be 0, so Double handles it.
            if (u1 == u2) {
                if (s1 != s2) return new J { X = 1, Y = 1, Z = 0 }; // P + (-P) = inf
                return Double(p);
            }
            var h = Mod(u2 - u1, P);
            var r = Mod(s2 - s1, P);
            var hh = Mod(h * h, P);
            var hhh = Mod(h * hh, P);
            var v = Mod(u1 * hh, P);
            var x3 = Mod(r * r - hhh - 2 * v, P);
            var y3 = Mod(r * (v - x3) - s1 * hhh, P);
            var z3 = Mod(h * p.Z * q.Z, P);
            return new J { X = x3, Y = y3, Z = z3 };
        }

        /// <summary>Multiplicacao escalar k*P (double-and-add). k qualquer tamanho.</summary>
        private static J Mul(J p, BigInteger k) {
            // Starts at infinity and reads k from its lowest bit, e.g. k = 5 (binary 101) adds q
            // and 4q; k = 0 returns infinity.
            var r = new J { X = 1, Y = 1, Z = 0 };
            var q = p;
            while (k > 0) {
                if (!k.IsEven) r = Add(r, q);
                q = Double(q);
                k >>= 1;
            }
            return r;
        }

        public static byte[] Sha256(byte[] data) {
            // SHA256Managed (managed puro) evita dependencia do provedor nativo/FIPS do Windows.
            try { using (var m = new SHA256Managed()) return m.ComputeHash(data); }
            catch { using (var cp = new SHA256CryptoServiceProvider()) return cp.ComputeHash(data); }
        }

        private static bool OnCurve(BigInteger x, BigInteger y) {
            // Both coordinates must lie in [0, P) and satisfy y^2 = x^3 + ax + b mod P.
            if (x < 0 || x >= P || y < 0 || y >= P) return false;
            return Mod(y * y - (x * x * x + A * x + B), P).IsZero;
        }

        /// <summary>
        /// Verifica assinatura R||S (64 bytes, big-endian) de
        /// SHA256(data) contra a chave publica (Qx||Qy, 64 bytes).
        /// </summary>
        public static bool Verify(byte[] data, byte[] signature, byte[] publicKey) {
            try {
                if (signature == null || signature.Length != 64 || publicKey == null || publicKey.Length != 64) return false;
                var qx = FromBytes(publicKey.Take(32).ToArray());
                var qy = FromBytes(publicKey.Skip(32).Take(32).ToArray());
                if (!OnCurve(qx, qy)) return false; // chave nao esta na curva P-256
                var r = FromBytes(signature.Take(32).ToArray());
                var s = FromBytes(signature.Skip(32).Take(32).ToArray());
                // r and s must each lie in 1..N-1.
                if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
                // The full 256-bit digest is used as the integer; u1 reduces it mod N.
                var hash = FromBytes(Sha256(data));
                var w = Inv(s, N);
                var u1 = Mod(hash * w, N);
                var u2 = Mod(r * w, N);
                var G = new J { X = Gx, Y = Gy, Z = 1 };
                var Q = new J { X = qx, Y = qy, Z = 1 };
                var X = Add(Mul(G, u1), Mul(Q, u2));
                if (X.Inf) return false;
                var zInv = Inv(X.Z, P);
                // Jacobian X/Z^2 gives the affine x.
                var xAffine = Mod(X.X * zInv * zInv, P);
                // The signature holds when that x, reduced mod N, equals r.
                return Mod(xAffine, N) == r;
            } catch {
                return false;
            }
        }
    }
}
