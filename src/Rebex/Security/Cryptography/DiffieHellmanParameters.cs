namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Diffie-Hellman domain parameters: the prime modulus and the generator, both as unsigned
	/// big-endian integers.
	/// </summary>
	public struct DiffieHellmanParameters
	{
		/// <summary>
		/// The prime modulus P (big-endian).
		/// </summary>
		public byte[] P;

		/// <summary>
		/// The generator G (big-endian).
		/// </summary>
		public byte[] G;
	}
}
