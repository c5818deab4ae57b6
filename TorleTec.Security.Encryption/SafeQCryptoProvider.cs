namespace TorleTec.Security.Encryption {
	using System;
	using eu.torletec.safeq.encryption;

	/// <summary>
	/// Implementation of SafeQ encryption algorithm
	/// </summary>
	public class SafeQCryptoProvider : ICryptographyProvider {
		private readonly SafeQCipher cipher = new SafeQCipher(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 });

		/// <summary>
		/// Encrypts a string
		/// </summary>
		/// <param name="input"> string to encrypt </param>
		/// <returns> encrypted string </returns>
		public string Encrypt(string input) {
			return cipher.Encrypt(input);
		}


		/// <summary>
		/// Decrypts an encrypted string
		/// </summary>
		/// <param name="input"> string to be decrypted </param>
		/// <returns> decrypted string </returns>
		public string Decrypt(string input) {
			// The string extensions screen out null and empty input before it reaches here.
			return cipher.Decrypt(input);
		}


		/// <summary>
		/// Tries to detect if an input is an encrypted string or not
		/// </summary>
		/// <param name="input"> input string </param>
		/// <returns>
		/// <para> DetectionResult.Positive -- if input looks like an encrypted string </para>
		/// <para> DetectionResult.Negative -- if input does NOT look like an encrypted string </para>
		/// </returns>
		public DetectionResult IsEncrypted(string input) {
			var result = DetectionResult.NotSure;
			// Detection rests only on a case-sensitive "code," prefix, so plain text that happens
			// to start with it reads as encrypted. Null and empty input give Negative, and this
			// implementation never returns NotSure.
			if (!string.IsNullOrEmpty(input) && input.StartsWith("code,")) {
				result = DetectionResult.Positive;
			} else {
				result = DetectionResult.Negative;
			}

			return result;
		}

	}
}
