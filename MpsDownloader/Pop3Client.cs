/*
 * Adapts the Aspose POP3 client to the EmailClient base by overriding its hooks for creating,
 * testing and destroying a connection. Messages are listed by unique ID, fetched into
 * AsposeEmailMessage by that ID and deleted by it.
 */
using System.Net.Security;
using System.Linq;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Pop3;
using System;
using System.Collections.Generic;

namespace MpsDownloader
{
	public class Pop3Client : EmailClient
	{
		private Aspose.Email.Clients.Pop3.Pop3Client client;

		public Pop3Client(Options options) : base(options)
		{
		}

		/// <summary>
		/// Fetching the message count needs a round trip to the server, so a login or connection
		/// failure surfaces here.
		/// </summary>
		protected override void TestConnection() => client.GetMessageCount();

		protected override void CreateClient(SecurityOptions securityOptions)
		{
			if (options.IgnoreCertificateChainErrors)
			{
				client = new Aspose.Email.Clients.Pop3.Pop3Client(options.Host, options.Port, options.UserName, options.Password, new RemoteCertificateValidationCallback(ValidateCertificateIgnoringChainErrors), securityOptions);
			}
			else
				client = new Aspose.Email.Clients.Pop3.Pop3Client(options.Host, options.Port, options.UserName, options.Password, securityOptions);

			// Restricts encryption to the protocols parsed from the last command-line argument.
			client.SupportedEncryption = this.options.securityProtocols;
		}

		public override IEnumerable<string> ListMessageHeaders() => client.ListMessages().Select(message => message.UniqueId);

		public override EmailMessage Fetch(string id) => new AsposeEmailMessage(id, client.FetchMessage(id), options);

		public override void Delete(string id)
		{
			client.DeleteMessage(id);
			// Committing after each delete makes the removal take effect at once rather than when
			// the session ends.
			client.CommitDeletes();
		}

		protected override void DestroyClient()
		{
			if (client == null)
				return;
			try
			{
				client.Dispose();
			}
			catch (Exception ex)
			{
				logger.Error(ex, "Destroying of Aspose client failed.");
			}
			finally
			{
				// Clearing the field in finally lets DestroyClient run again harmlessly, even
				// after a failed Dispose.
				client = null;
			}
		}
	}
}
