namespace TorleTec.Security.Encryption {
	/// <summary>
	/// Cryptographic service for string encryption and decryption
	/// </summary>
	public interface ICryptographyProvider {

		/// <summary>
		/// Encrypts a string
		/// </summary>
		/// <param name="input"> string to encrypt </param>
		/// <returns> encrypted string </returns>
		string Encrypt(string input);


		/// <summary>
		/// Decrypts an encrypted string
		/// </summary>
		/// <param name="input"> string to be decrypted </param>
		/// <returns> decrypted string </returns>
		string Decrypt(string input);


		/// <summary>
		/// Tries to detect if an input is already encrypted or not
		/// </summary>
		/// <param name="input"> input string </param>
		/// <returns>
		/// <para> DetectionResult.NotSure  -- if it cannot be decided</para>
		/// <para> DetectionResult.Positive -- if input looks like an encrypted string </para>
		/// <para> DetectionResult.Negative -- if input does NOT look like an encrypted string </para>
		/// </returns>
		DetectionResult IsEncrypted(string input);
	}


	/// <summary>
	/// Callers that reduce this to a bool, as StringSecurityExtesions.IsEncrypted does, treat
	/// NotSure like Negative. Member order fixes the numeric values, so Negative is 0 and the
	/// default.
	/// </summary>
	public enum DetectionResult {
		Negative,
		Positive,
		NotSure
	}
}
