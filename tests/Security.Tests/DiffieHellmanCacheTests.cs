/*
 * Tests the Diffie-Hellman parameter cache from a server's settings. They cover the published
 * 2048-bit group, the round robin over added groups, Add's refusals, the key-size range rules, and
 * the on-demand generation of a size with no cached group. Primality is checked with a small
 * Fermat test, applied to both p and (p-1)/2.
 */
using System;
using System.Numerics;
using Rebex.Net.Servers;
using Rebex.Net.Servers.Core;
using Rebex.Security.Cryptography;
using Xunit;

namespace Security.Tests
{
	/// <summary>
	/// The settings' Diffie-Hellman cache, its published groups and its generation.
	/// </summary>
	public class DiffieHellmanCacheTests
	{
		/// <summary>
		/// Each call builds a new FileServer, so tests do not share settings changes.
		/// </summary>
		private static DiffieHellmanParametersCache NewCache()
		{
			return new FileServer().Settings.DiffieHellmanParametersCache;
		}

		/// <summary>
		/// Fermat test with ten small bases; a failure at any base proves n composite.
		/// </summary>
		private static bool IsProbablePrime(BigInteger n)
		{
			foreach (int a in new[] { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29 })
			{
				if (BigInteger.ModPow(a, n - 1, n) != 1)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Sets the top bit and the lowest bit, so P is an odd number of exactly bits bits. For
		/// example, Odd(1024) gives 128 bytes. It is not a prime.
		/// </summary>
		private static DiffieHellmanParameters Odd(int bits)
		{
			byte[] p = new byte[bits / 8];
			p[0] = 0x80;
			p[p.Length - 1] = 0x01;
			return new DiffieHellmanParameters { P = p, G = new byte[] { 2 } };
		}

		[Fact]
		public void PublishedGroupServes2048()
		{
			DiffieHellmanParameters group = NewCache().GetDiffieHellmanParameters(2048);
			Assert.Equal(256, group.P.Length);
			Assert.Equal(new byte[] { 2 }, group.G);
			// RFC 3526 group 14: FFFFFFFF FFFFFFFF C90FDAA2 2168C234 ... FFFFFFFF FFFFFFFF.
			Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xC9, 0x0F, 0xDA, 0xA2, 0x21, 0x68, 0xC2, 0x34 }, group.P[..16]);
			Assert.Equal(new byte[] { 0x15, 0x72, 0x8E, 0x5A, 0x8A, 0xAC, 0xAA, 0x68, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, group.P[^16..]);
			// Read as unsigned and big-endian, which matches the byte order checked above.
			BigInteger p = new BigInteger(group.P, true, true);
			Assert.True(IsProbablePrime(p));
			Assert.True(IsProbablePrime((p - 1) / 2));
		}

		[Fact]
		public void AddFilesBySizeAndRoundRobins()
		{
			DiffieHellmanParametersCache cache = NewCache();
			cache.Clear();
			DiffieHellmanParameters first = Odd(1024);
			DiffieHellmanParameters second = Odd(1024);
			// Changing one byte makes the second P distinct from the first, so the alternation can
			// be seen.
			second.P[1] = 0x01;
			cache.Add(first);
			cache.Add(second);
			DiffieHellmanParameters a = cache.GetDiffieHellmanParameters(1024);
			DiffieHellmanParameters b = cache.GetDiffieHellmanParameters(1024);
			DiffieHellmanParameters c = cache.GetDiffieHellmanParameters(1024);
			// Three gets on two groups give first, second, first, which shows the cache takes
			// turns.
			Assert.NotSame(a.P, b.P);
			Assert.Same(a.P, c.P);
			Assert.Contains(a.P, new[] { first.P, second.P });
		}

		[Fact]
		public void AddRefusesWhatCannotBeImported()
		{
			DiffieHellmanParametersCache cache = NewCache();
			DiffieHellmanParameters even = Odd(1024);
			// Ending in 0x02 makes P even. Add wraps the import's CryptographicException in
			// InvalidOperationException.
			even.P[even.P.Length - 1] = 0x02;
			InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => cache.Add(even));
			Assert.IsType<System.Security.Cryptography.CryptographicException>(error.InnerException);
			// Odd(1000) gives 125 bytes, a size Add refuses. Get also refuses 1000.
			Assert.Throws<InvalidOperationException>(() => cache.Add(Odd(1000)));
			Assert.Throws<InvalidOperationException>(() => cache.GetDiffieHellmanParameters(1000));
		}

		[Fact]
		public void KeySizeRangeRules()
		{
			DiffieHellmanParametersCache cache = NewCache();
			Assert.Throws<InvalidOperationException>(() => cache.SetDiffieHellmanKeySizeRange(256, 2048));
			Assert.Throws<InvalidOperationException>(() => cache.SetDiffieHellmanKeySizeRange(2048, 1024));
			Assert.Throws<InvalidOperationException>(() => cache.SetDiffieHellmanKeySizeRange(1024, 8192));
			cache.SetDiffieHellmanKeySizeRange(1024, 2048);
			Assert.False(cache.IsSupportedKeySize(512));
			Assert.True(cache.IsSupportedKeySize(1536));
			// 1600 lies inside 1024..2048 but is not among the listed sizes 1024, 1536 and 2048,
			// so it is refused.
			Assert.False(cache.IsSupportedKeySize(1600));
			Assert.False(cache.IsSupportedKeySize(3072));
			Assert.Equal(new[] { 1024, 1536, 2048 }, cache.GetSupportedKeySizes(0));
			Assert.Throws<InvalidOperationException>(() => cache.GetDiffieHellmanParameters(4096));
		}

		[Fact]
		public void UncachedSizeIsGeneratedOnceAsSafePrime()
		{
			DiffieHellmanParametersCache cache = NewCache();
			DiffieHellmanParameters generated = cache.GetDiffieHellmanParameters(512);
			BigInteger p = new BigInteger(generated.P, true, true);
			Assert.Equal(512, p.GetBitLength());
			Assert.True(IsProbablePrime(p));
			Assert.True(IsProbablePrime((p - 1) / 2));
			Assert.Equal(new byte[] { 2 }, generated.G);
			// The same P instance comes back, so the generated group is kept and not generated
			// again.
			Assert.Same(generated.P, cache.GetDiffieHellmanParameters(512).P);
		}
	}
}
