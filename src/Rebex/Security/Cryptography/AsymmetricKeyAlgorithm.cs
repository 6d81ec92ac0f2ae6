using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Checks imported Diffie-Hellman parameters and tells their key size; also generates new
	/// parameters (a safe prime with generator 2).
	/// </summary>
	internal sealed class AsymmetricKeyAlgorithm : IDisposable
	{
		/// <summary>
		/// Small primes (3 to 65521) used to sieve candidates before the probable-prime test.
		/// </summary>
		private static readonly Lazy<int[]> SmallPrimes = new Lazy<int[]>(CreateSmallPrimes);

		/// <summary>
		/// Number of candidates sieved at once.
		/// </summary>
		private const int WindowSize = 1 << 14;

		/// <summary>
		/// Miller-Rabin rounds with random bases, after a candidate has passed base 2.
		/// </summary>
		private const int MillerRabinRounds = 32;

		private bool disposed;

		/// <summary>
		/// Gets the key size in bits: the bit length of the imported prime, or 0 before a key is
		/// imported.
		/// </summary>
		public int KeySize { get; private set; }

		/// <summary>
		/// Imports Diffie-Hellman parameters. P must be an odd number above 3 and G must lie
		/// between 2 and P - 2; anything else throws <see cref="CryptographicException"/>.
		/// </summary>
		public void ImportKey(DiffieHellmanParameters parameters)
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
			if (parameters.P == null || parameters.P.Length == 0)
			{
				throw new CryptographicException("Diffie-Hellman prime is missing.");
			}
			if (parameters.G == null || parameters.G.Length == 0)
			{
				throw new CryptographicException("Diffie-Hellman generator is missing.");
			}
			BigInteger p = new BigInteger(parameters.P, true, true);
			BigInteger g = new BigInteger(parameters.G, true, true);
			if (p <= 3 || p.IsEven)
			{
				throw new CryptographicException("Invalid Diffie-Hellman prime.");
			}
			if (g < 2 || g > p - 2)
			{
				throw new CryptographicException("Invalid Diffie-Hellman generator.");
			}
			this.KeySize = (int)p.GetBitLength();
		}

		/// <summary>
		/// Generates Diffie-Hellman parameters: a safe prime P = 2Q + 1 (Q prime) of exactly
		/// <paramref name="keySize"/> bits, with P ≡ 7 (mod 8) so that the generator 2 spans the
		/// subgroup of order Q.
		/// </summary>
		public static DiffieHellmanParameters GenerateDiffieHellmanParameters(int keySize)
		{
			if (keySize < 64)
			{
				throw new ArgumentOutOfRangeException("keySize", keySize, "Key size must be at least 64 bits.");
			}
			BigInteger p = GenerateSafePrime(keySize);
			DiffieHellmanParameters result;
			result.P = p.ToByteArray(true, true);
			result.G = new byte[] { 2 };
			return result;
		}

		/// <summary>
		/// Ends the use of this instance; a later import throws.
		/// </summary>
		public void Dispose()
		{
			this.KeySize = 0;
			this.disposed = true;
		}

		private static BigInteger GenerateSafePrime(int bits)
		{
			int[] primes = SmallPrimes.Value;
			bool[] composite = new bool[WindowSize];
			byte[] buffer = new byte[(bits - 1 + 7) / 8];
			while (true)
			{
				// Q gets bits - 1 bits with the top bit set, so P = 2Q + 1 has exactly the requested
				// size; Q ≡ 3 (mod 4) makes P ≡ 7 (mod 8).
				RandomNumberGenerator.Fill(buffer);
				BigInteger start = new BigInteger(buffer, true, true);
				start &= (BigInteger.One << (bits - 1)) - 1;
				start |= BigInteger.One << (bits - 2);
				start = start - (start % 4) + 3;

				// Candidate k is Q = start + 4k. It is struck out when a small prime r divides Q
				// (k ≡ -start / 4) or divides P = 2Q + 1 (Q ≡ (r - 1) / 2, k ≡ ((r - 1) / 2 - start) / 4).
				Array.Clear(composite, 0, composite.Length);
				foreach (int r in primes)
				{
					int residue = (int)(start % r);
					int inverse4 = ModInverse(4, r);
					long first = ((long)(r - residue) % r) * inverse4 % r;
					long second = ((long)((r - 1) / 2 - residue + r) % r) * inverse4 % r;
					for (long k = first; k < WindowSize; k += r)
					{
						composite[k] = true;
					}
					for (long k = second; k < WindowSize; k += r)
					{
						composite[k] = true;
					}
				}

				for (int k = 0; k < WindowSize; k++)
				{
					if (composite[k])
					{
						continue;
					}
					BigInteger q = start + 4 * (BigInteger)k;
					BigInteger p = 2 * q + 1;
					if (p.GetBitLength() != bits)
					{
						break;
					}
					if (!MillerRabinRound(q, 2) || !MillerRabinRound(p, 2))
					{
						continue;
					}
					if (IsProbablePrime(q) && IsProbablePrime(p))
					{
						return p;
					}
				}
			}
		}

		/// <summary>
		/// Miller-Rabin test with <see cref="MillerRabinRounds"/> random bases.
		/// </summary>
		internal static bool IsProbablePrime(BigInteger n)
		{
			if (n < 2)
			{
				return false;
			}
			foreach (int r in new int[] { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 })
			{
				if (n % r == 0)
				{
					return n == r;
				}
			}
			byte[] buffer = new byte[n.GetByteCount(true)];
			for (int i = 0; i < MillerRabinRounds; i++)
			{
				// A random base in [2, n - 2].
				RandomNumberGenerator.Fill(buffer);
				BigInteger a = new BigInteger(buffer, true, true) % (n - 3) + 2;
				if (!MillerRabinRound(n, a))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// One Miller-Rabin round for odd <paramref name="n"/> &gt; 3 with base <paramref name="a"/>:
		/// false means n is certainly composite.
		/// </summary>
		private static bool MillerRabinRound(BigInteger n, BigInteger a)
		{
			BigInteger nMinusOne = n - 1;
			BigInteger d = nMinusOne;
			int s = 0;
			while (d.IsEven)
			{
				d >>= 1;
				s++;
			}
			BigInteger x = BigInteger.ModPow(a, d, n);
			if (x.IsOne || x == nMinusOne)
			{
				return true;
			}
			for (int i = 1; i < s; i++)
			{
				x = BigInteger.ModPow(x, 2, n);
				if (x == nMinusOne)
				{
					return true;
				}
				if (x.IsOne)
				{
					return false;
				}
			}
			return false;
		}

		private static int ModInverse(int value, int modulus)
		{
			return (int)BigInteger.ModPow(value, modulus - 2, modulus);
		}

		private static int[] CreateSmallPrimes()
		{
			const int limit = 65536;
			bool[] sieve = new bool[limit];
			List<int> result = new List<int>();
			for (int i = 3; i < limit; i += 2)
			{
				if (sieve[i])
				{
					continue;
				}
				result.Add(i);
				for (long j = (long)i * i; j < limit; j += 2 * i)
				{
					sieve[j] = true;
				}
			}
			return result.ToArray();
		}
	}
}
