/*
 * Stores a password as the SHA-256 of the password bytes followed by a random salt, together with
 * that salt. GenerateSaltedPasswordHash creates a new 32-byte salt and its hash. PasswordEquals
 * repeats the same concatenate-and-hash step with the stored salt and compares the digests without
 * an early exit. The codec registered by _RegisterBitStreamCodecs writes hash then salt, so
 * instances can be stored and sent through uGameDB bit streams.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace uLobby {
    /// <summary>
    ///   Represents a salted password hash.
    /// </summary>
    public class SaltedPasswordHash {
        private byte[] _passwordHash;
        private byte[] _salt;

        /// <summary>
        ///   Constructs a password hash.
        /// </summary>
        /// <param name="passwordHash">
        ///   The password hash. This is the result of hashing the raw password concatenated with the given salt.
        /// </param>
        /// <param name="salt">
        ///   The salt to use when hashing a password prefix for comparison.
        /// </param>
        public SaltedPasswordHash(byte[] passwordHash, byte[] salt) {
            // The arrays are kept as given, not copied, and the properties hand back these same
            // arrays, so changing one from outside changes this hash.
            _passwordHash = passwordHash;
            _salt = salt;
        }

        /// <summary>
        ///   Gets the password hash.
        /// </summary>
        /// <returns>
        ///   The password hash.
        /// </returns>
        public byte[] passwordHash {
            get { return _passwordHash; }
        }

        /// <summary>
        ///   Gets the salt.
        /// </summary>
        /// <returns>
        ///   The salt.
        /// </returns>
        public byte[] salt {
            get { return _salt; }
        }

        /// <summary>
        ///   Gets whether the given password equals this password hash.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the given password equals the the password in this password hash; <c>false</c> otherwise.
        /// </returns>
        /// <param name='password'>
        ///   The password to check.
        /// </param>
        public bool PasswordEquals(byte[] password) {
            // The salt is appended after the password, the same order GenerateSaltedPasswordHash
            // uses, so the same password and salt give the same digest.
            var hashToTest = GeneratePasswordHash(Utility.ConcatenateArrays(password, _salt));
            return _FixedTimeEquals(_passwordHash, hashToTest);
        }

        private static bool _FixedTimeEquals(byte[] left, byte[] right) {
            // Starting from the XOR of the lengths makes arrays of different length unequal even
            // when the shorter one is a prefix of the longer. Every byte pair within the shared
            // length is folded into diff, so the loop runs to the end wherever the first
            // difference is. For example, [1,2] against [1,3] leaves diff at 1, and the result is
            // false.
            var diff = left.Length ^ right.Length;
            for (var i = 0; i < left.Length && i < right.Length; i++)
                diff |= left[i] ^ right[i];
            return diff == 0;
        }

        /// <summary>
        ///   Generates a password hash (without a salt) from the given password.
        /// </summary>
        /// <returns>
        ///   The password hash.
        /// </returns>
        /// <param name="password">
        ///   The password to hash.
        /// </param>
        public static byte[] GeneratePasswordHash(string password) {
            // The string becomes UTF-16 bytes through Encoding.Unicode before hashing, so it
            // hashes the same as passing those bytes to the byte overload, not as its UTF-8 form
            // would.
            return GeneratePasswordHash(Encoding.Unicode.GetBytes(password));
        }

        /// <summary>
        ///   Generates a password hash (without a salt) from the given raw password.
        /// </summary>
        /// <returns>
        ///   The password hash.
        /// </returns>
        /// <param name="password">
        ///   The raw password to hash.
        /// </param>
        public static byte[] GeneratePasswordHash(byte[] password) {
            return SHA256.Create().ComputeHash(password);
        }

        /// <summary>
        ///   Generates a salted password hash from the given raw password.
        /// </summary>
        /// <returns>
        ///   The salted password hash.
        /// </returns>
        /// <param name="password">
        ///   The raw password to hash.
        /// </param>
        public static SaltedPasswordHash GenerateSaltedPasswordHash(byte[] password) {
            // Generate random salt
            var salt = new byte[_SaltLength];
            // The salt comes from the cryptographic random number generator, so each call yields a
            // different salt and hash even for the same password.
            var rng = RandomNumberGenerator.Create();
            rng.GetBytes(salt);

            // Generate salted hash
            var bytesToHash = Utility.ConcatenateArrays(password, salt);
            var hashed = SHA256.Create().ComputeHash(bytesToHash);

            // Store both hash and salt
            return new SaltedPasswordHash(hashed, salt);
        }

        /// <summary>
        ///   Registers bit stream codecs needed for serializing and deserializing password hashes properly.
        /// </summary>
        internal static void _RegisterBitStreamCodecs() {
            uGameDB.BitStreamCodec.AddAndMakeArray<SaltedPasswordHash>(_ReadFromStream,
                                                                       _WriteToStream,
                                                                       default(uGameDB.BitStreamTypeCode), false);
        }

        /// <summary>
        /// _ReadFromStream reads the two arrays back in this same order, hash then salt. Changing
        /// one order without the other would swap hash and salt on load.
        /// </summary>
        private static void _WriteToStream(uGameDB.BitStream stream, object value, params object[] codecOptions) {
            var passwordHash = (SaltedPasswordHash) value;
            stream.Write(passwordHash._passwordHash);
            stream.Write(passwordHash._salt);
        }

        private static object _ReadFromStream(uGameDB.BitStream stream, params object[] codecOptions) {
            return new SaltedPasswordHash(
                stream.Read<byte[]>(),
                stream.Read<byte[]>());
        }

        public override string ToString() {
            return "Password hash: " + System.Convert.ToBase64String(_passwordHash) +
                   ", salt: " + System.Convert.ToBase64String(_salt);
        }

        /// <summary>
        /// Length in bytes of each new salt. Existing hashes keep whatever salt they were created
        /// with, since the salt is stored alongside them.
        /// </summary>
        private static int _SaltLength = 32;
    }
}
