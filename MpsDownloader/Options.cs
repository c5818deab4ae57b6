/*
 * Turns fifteen positional command-line strings into read-only settings for one mail download run.
 * The constructor reads them in a fixed order with a running index, so argument order is the
 * contract with the caller. Passwords may arrive encrypted and are decrypted, and the attachment
 * list is split on commas. Any parse failure throws out of the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Configuration;
using Contracts;

namespace MpsDownloader
{
	public class Options
	{
		public readonly EmailType Type;
		public readonly string Host;
		public readonly int Port;
		public readonly EmailSecure Secure;
		public readonly string UserName;
		public readonly string Password;
		public readonly bool IgnoreMailBody;
		public readonly bool IgnoreCertificateChainErrors;
		public readonly bool ImplicitSecurityMode;
		public readonly string DocumentPath;
		public readonly int MaxEmailsPerBatch;
		public readonly string AsposeLicensePassword;
		public readonly IEnumerable<string> IgnoredAttachments;
		public readonly string Domain;
		public readonly SecurityProtocolType securityProtocols;

		public Options(string[] args)
		{
			// Only an exact count passes: for example, fourteen strings throw before any field is
			// set.
			if (args.Length != 15)
		      throw new Exception("Incorrect count of input arguments received [" + args.Length + "] / expected [" + 15 + "].");
			int argIndex = 0;
			// Parsed by name without case sensitivity; an unknown name throws. A numeric argument
			// maps by position in EmailType.
			Type = (EmailType) Enum.Parse(typeof(EmailType), args[argIndex++], true);
			Host = args[argIndex++];
			Port = int.Parse(args[argIndex++], NumberStyles.Number);
			Secure = (EmailSecure) Enum.Parse(typeof(EmailSecure), args[argIndex++], true);
			UserName = args[argIndex++];
			Password = GetPassword(args[argIndex++]);
			IgnoreMailBody = bool.Parse(args[argIndex++]);
			IgnoreCertificateChainErrors = bool.Parse(args[argIndex++]);
			ImplicitSecurityMode = bool.Parse(args[argIndex++]);
			DocumentPath = args[argIndex++];
			MaxEmailsPerBatch = int.Parse(args[argIndex++], NumberStyles.Number);
			AsposeLicensePassword = GetPassword(args[argIndex++]);
			IgnoredAttachments = GetIngoredAttachments(args[argIndex++]);
			Domain = args[argIndex++];
			// The last argument is read without advancing the index, since nothing follows it.
			// Unlike the earlier enums it is case-sensitive, and Enum.Parse ORs comma-separated
			// names, so "Tls11, Tls12" enables both.
			securityProtocols = (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), args[argIndex]);
		}

		private IEnumerable<string> GetIngoredAttachments(string comaSeparatedAttachments)
		{
			// Select is deferred, so the split re-runs on each enumeration. " a.pdf , b.txt"
			// yields "a.pdf" and "b.txt", and an empty argument yields one empty entry.
			return comaSeparatedAttachments.Split(',').Select(x => x.Trim());
		}

		private static string GetPassword(string password) => !password.IsEncrypted() ? password : password.Decrypt();

		public override string ToString() => Type == EmailType.Exchange ? $"{Type}: https://{Host}/EWS/Exchange.asmx]" : $"{Type}: {Host}:{Port} {UserName}]";
	}
}
