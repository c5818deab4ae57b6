namespace TorleTec.Security.Encryption {

	/// <summary>
	/// Provides string encryption and decryption
	/// </summary>
	public static class StringSecurityExtesions {

		/// <summary>
		/// Every extension call goes through this one shared provider, so replacing it changes
		/// behaviour for all callers.
		/// </summary>
		private static ICryptographyProvider cryptoProvider = new SafeQCryptoProvider();

		/// <summary>
		///  Encrypts a string
		/// </summary>
		/// <param name="input"> string to encrypt </param>
		/// <returns> encrypted string </returns>
		public static string Encrypt(this string input) {
			var result = string.Empty;
			// Null and empty input both yield an empty string without reaching the provider, so
			// null is never returned.
			if (!string.IsNullOrEmpty(input)) {
				result = cryptoProvider.Encrypt(input);
			}

			return result;
		}

		/// <summary>
		/// Decrypts an encrypted string
		/// </summary>
		/// <param name="encryptedText"> string to be decrypted </param>
		/// <returns> decrypted string </returns>
		public static string Decrypt(this string encryptedText) {
			var result = string.Empty;
			// Same rule as Encrypt: null or empty gives an empty string.
			if (!string.IsNullOrEmpty(encryptedText)) {
				result = cryptoProvider.Decrypt(encryptedText);
			}

			return result;
		}


		/// <summary>
		/// Returns whenever the input string is encrypted or not
		/// </summary>
		/// <param name="probablyEncryptedText"> input string </param>
		/// <returns> true if string is encrypted, false if it is not </returns>
		public static bool IsEncrypted(this string probablyEncryptedText) {
			// Null is passed through, and NotSure counts as false, so only Positive gives true.
			var result = cryptoProvider.IsEncrypted(probablyEncryptedText);
			return result == DetectionResult.Positive;
		}

	}

}
