using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers.Core
{
    /// <summary>
    /// Provides a key cache for Diffie-Hellman keys whose sizes are multiplications of 512.
    /// </summary>
    public class DiffieHellmanParametersCache
    {
        /// <summary>
        /// Default initializer.
        /// </summary>
        public DiffieHellmanParametersCache()
        {
            // These bounds match the 512 to 4096 range enforced by SetDiffieHellmanKeySizeRange.
            _minKeySize = 512;
            _maxKeySize = 4096;

            _cache = new Dictionary<int, List<DiffieHellmanParameters>>();

            UpdateSupportedKeySizes();
        }

        /// <summary>
        /// Sets minimal and maximal usable key sizes.
        /// </summary>
        public void SetDiffieHellmanKeySizeRange(int minKeySize, int maxKeySize)
        {
            // Sizes that are not multiples of 512 are accepted here, but they only narrow the
            // range. IsSupportedKeySize still requires a multiple of 512.
            if (minKeySize < 512 || maxKeySize > 4096 || maxKeySize < minKeySize)
            {
                throw new InvalidOperationException("Invalid key size range.");
            }

            _minKeySize = minKeySize;
            _maxKeySize = maxKeySize;

            // The list of supported sizes is rebuilt so that GetSupportedKeySizes reflects the new
            // range.
            UpdateSupportedKeySizes();
        }

        /// <summary>
        /// Gets minimal and maximal usable key sizes.
        /// </summary>
        public void GetDiffieHellmanKeySizeRange(out int minKeySize, out int maxKeySize)
        {
            minKeySize = _minKeySize;
            maxKeySize = _maxKeySize;
        }

        private void UpdateSupportedKeySizes()
        {
            var supportedKeySizes = new List<int>();

            foreach (int keySize in new int[] { 512, 1024, 1536, 2048, 2560, 3072, 3584, 4096 })
            {
                if (IsSupportedKeySize(keySize))
                {
                    supportedKeySizes.Add(keySize);
                }
            }

            _supportedKeySizes = supportedKeySizes.ToArray();
        }

        /// <summary>
        /// If true, the keySize is supported.
        /// </summary>
        public bool IsSupportedKeySize(int keySize)
        {
            // For non-negative values, masking with 511 tests divisibility by 512. For example,
            // 1536 & 511 is 0, while 1000 & 511 is 488.
            if ((keySize & (512 - 1)) != 0)
            {
                // KeySize must be multiplication of 512.
                return false;
            }

            if (keySize < _minKeySize)
            {
                return false;
            }

            if (keySize > _maxKeySize)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets supported keys sizes in range from minSize to maxSize, both inclusive.
        /// </summary>
        /// <param name="minSize">minimal key size.</param>
        /// <param name="maxSize">maximal key size.</param>
        public int[] GetSupportedKeySizes(int minSize, int maxSize)
        {
            var result = new List<int>();
            // The result follows _supportedKeySizes in ascending order. When no size falls inside
            // the bounds, the array is empty.
            for (int i = 0; i < _supportedKeySizes.Length; i++)
            {
                int keySize = _supportedKeySizes[i];
                if (keySize >= minSize && keySize <= maxSize)
                {
                    result.Add(keySize);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Gets supported keys starting from minSize.
        /// </summary>
        /// <param name="minSize">minimal key size.</param>
        public int[] GetSupportedKeySizes(int minSize)
        {
            return GetSupportedKeySizes(minSize, int.MaxValue);
        }

        private void ValidateKeySize(int keySize)
        {
            if ((keySize & (512-1)) != 0)
            {
                throw new InvalidOperationException("Key cache only supports key sizes that are multiple of 512.");
            }

            if (keySize < _minKeySize)
            {
                throw new InvalidOperationException("Key is too short.");
            }

            if (keySize > _maxKeySize)
            {
                throw new InvalidOperationException("Key is too long.");
            }
        }

        /// <summary>
        /// Gets diffie-hellman parameters from cache for specified key size.
        /// </summary>
        /// <param name="keySize">
        /// Key size.
        /// KeySize must be multiplication of 512. Key size must be in [512, 4096] interval.
        /// </param>
        public DiffieHellmanParameters GetDiffieHellmanParameters(int keySize)
        {
            ValidateKeySize(keySize);

            List<DiffieHellmanParameters> parametersList;
            // A missing key leaves parametersList null, which is the signal that parameters must
            // be generated.
            _cache.TryGetValue(keySize, out parametersList);

            if (parametersList == null)
            {
                // No parameters for required algorithm, we have to create new one.

                DiffieHellmanParameters parameters = AsymmetricKeyAlgorithm.GenerateDiffieHellmanParameters(keySize);
                // Newly generated parameters are stored so later calls for the same size reuse
                // them. Generation may be slow.
                Add(parameters);

                return parameters;
            }
            else
            {
                // Get key round-robin by key size.

                return parametersList[_round++ % parametersList.Count];
            }
        }

        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void Clear()
        {
            // The size range and the supported-size list are kept. Only the stored parameters are
            // dropped.
            _cache.Clear();
        }

        /// <summary>
        /// Adds key to cache. Key is assigned to bucket according to its length.
        /// </summary>
        /// <param name="parameters">Diffie-Hellman key parameters.</param>
        public void Add(DiffieHellmanParameters parameters)
        {
            // Find out key size.
            using (var algorithm = new AsymmetricKeyAlgorithm())
            {
                try
                {
                    // Importing the parameters reveals their size. Parameters that cannot be
                    // imported are rejected with InvalidOperationException.
                    algorithm.ImportKey(parameters);
                }
                catch (CryptographicException e)
                {
                    throw new InvalidOperationException("Key not supported.", e);
                }

                int keySize = algorithm.KeySize;
                AddParameters(parameters, keySize);
            }
        }

        /// <summary>
        /// Files the parameters under the given size without importing them, so the caller must
        /// pass the true size.
        /// </summary>
        internal void AddParameters(DiffieHellmanParameters parameters, int keySize)
        {
            ValidateKeySize(keySize);

            List<DiffieHellmanParameters> parametersList;
            _cache.TryGetValue(keySize, out parametersList);

            if (parametersList == null)
            {
                parametersList = new List<DiffieHellmanParameters>();
                _cache.Add(keySize, parametersList);
            }

            parametersList.Add(parameters);
        }

        #region Private fields

        /// <summary>
        /// Current 512-multiplication limiting bounds. Inclusive.
        /// </summary>
        private int _minKeySize;

        /// <summary>
        /// Current 512-multiplication limiting bounds. Inclusive.
        /// </summary>
        private int _maxKeySize;

        /// <summary>
        /// Dictionary containing DH parameters in buckets grouped by key length.
        /// </summary>
        private Dictionary<int, List<DiffieHellmanParameters>> _cache;

        /// <summary>
        /// Contains array of supported key sizes.
        /// </summary>
        private int[] _supportedKeySizes;

        /// <summary>
        /// Round-robin counter.
        /// </summary>
        private int _round;

        #endregion

    }
}
