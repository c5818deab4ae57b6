/*
 * Talks to the print server over raw TCP using newline-terminated command lines built by
 * ClientProtocolCommand. Each exchange opens with a Check and ProtocolLevel 4 header, then sends
 * the real commands and reads one reply line. Authenticate and SendDocument each open their own
 * connection and run the whole conversation on that one stream, while IsAvailable only checks that
 * a connection can be opened and written. After a job is sent, SendDocument queries the JobSize
 * variable on the same stream and treats the job as printed only if the reported size equals the
 * byte count it sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Configuration;
using Contracts;
using NLog;

namespace RemoteProxies
{
    class ClientProtocolConnection : IClientProtocolConnection
    {
        private const int copies = 1;
        private const string queueAndTag = "secure:Mobile";
        private const string failedDuplicateEmail = "FAILED DUPLICATE EMAIL";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public PrintServerSettings PrintServerSettings { get; }
        private readonly string loggerInfo;
        private const string safeQAuthenticationOk = "SafeQ-Authentication:OK";

        /// <summary>
        /// Header written by IsAvailable; the same two commands are rebuilt inline before every
        /// authentication and variable query.
        /// </summary>
        private readonly byte[][] protocolHeader = new[]
                    {
                        SqCommand("Check",""),
                        SqCommand("ProtocolLevel","4")
                    };
        public ClientProtocolConnection(PrintServerSettings printServerSettings)
        {
            loggerInfo = printServerSettings.IpAddress + ", " + printServerSettings.Port;
            this.PrintServerSettings = printServerSettings;
        }

        /// <summary>
        /// Opens a fresh connection and writes the header without reading any reply, so true only
        /// means the connect and write succeeded; socket and IO failures are logged at debug level
        /// and give false.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                try
                {
                    SendBuffers(protocolHeader);
                    return true;
                }
                catch (SocketException exception)
                {
                    logger.Debug(exception, $"[{loggerInfo}] Could not connect to SafeQ server.");
                }
                catch (IOException exception)
                {
                    logger.Debug(exception, $"[{loggerInfo}] Could not write to SafeQ server.");
                }
                return false;
            }
        }

        /// <summary>
        /// Joins the buffers into one array and writes it in a single call on a new connection that
        /// is closed right after.
        /// </summary>
        private void SendBuffers(params byte[][] args)
        {
            using (var sendStream = new MemoryStream())
            {
                foreach (var buffer in args)
                {
                    sendStream.Write(buffer, 0, buffer.Length);
                }
                var sendBytes = sendStream.ToArray();

                using (var connection = new TcpClient(PrintServerSettings.IpAddress, PrintServerSettings.Port))
                using (var peer = connection.GetStream())
                {
                    peer.Write(sendBytes, 0, sendBytes.Length);
                }
            }
        }
        private static void SendBuffersOnConnection(Stream connection, params byte[][] args)
        {
            // Null buffers are skipped, which lets callers pass an optional command such as the
            // For line as null; a null ClientProtocolCommand converts to a null byte[].
            var buffersToSend = args.Where(a => a != null);
            var bufferLength = buffersToSend.Select(a => a.Length).Sum();

            using (var sendStream = new MemoryStream(bufferLength))
            {
                foreach (var buffer in buffersToSend)
                {
                    sendStream.Write(buffer, 0, buffer.Length);
                }
                var sendBytes = sendStream.ToArray();
                connection.Write(sendBytes, 0, sendBytes.Length);
            }
        }


        /// <summary>
        /// Tries the Email method first and, unless the reply reports a duplicate email or already
        /// contains the OK marker, retries with Login on the same stream; the result is Accepted
        /// only if the last reply read contains the OK marker.
        /// </summary>
        public AuthenticationResult Authenticate(string userName)
        {
            var result = AuthenticationResult.Refused;
            var answer = string.Empty;

            try
            {
                using (var client = new TcpClient(PrintServerSettings.IpAddress, PrintServerSettings.Port))
                using (var stream = client.GetStream())
                {
                    answer = AuthenticateByMethodOnConnection(stream, userName, "Email");
                    if (answer.Contains(failedDuplicateEmail))
                        result = AuthenticationResult.DuplicateUser;
                    else if (!answer.Contains(safeQAuthenticationOk))
                        answer = AuthenticateByMethodOnConnection(stream, userName, "Login");
                }
            }
            catch (SocketException exception)
            {
                logger.Error(exception, $"[{loggerInfo}] Could not connect to SafeQ to authenticate user.");
                result = AuthenticationResult.ConnectionFailure;
            }
            catch (IOException exception)
            {
                logger.Error(exception, $"[{loggerInfo}] Could not write to SafeQ to authenticate user.");
                result = AuthenticationResult.ConnectionFailure;
            }

            // Checked outside the try, so a successful reply read before a failure still decides
            // the outcome.
            if (answer.Contains(safeQAuthenticationOk))
                result = AuthenticationResult.Accepted;

            return result;
        }

        /// <summary>
        /// Sends header, the method command carrying the name, and Get-Authentication for that
        /// method in one write, then returns the single reply line.
        /// </summary>
        private string AuthenticateByMethodOnConnection(Stream connection, string name, string method)
        {
            logger.Debug($"[{loggerInfo}] Trying to authenticate [{name}] with method [{method}].");
            // The method None skips the network and returns the OK marker directly.
            if (method == "None")
                return safeQAuthenticationOk;
            var buffer = CreateCommandBuffer(
                SqCommand("Check", ""),
                SqCommand("ProtocolLevel", "4"),
                SqCommand(method, name),
                SqCommand("Get-Authentication", method));
            WriteAll(connection, buffer);
            return ReadLine(connection);
        }




        /// <summary>
        /// OK is tested before the duplicate marker, so a reply containing both counts as Accepted;
        /// anything else is Refused.
        /// </summary>
        private static AuthenticationResult GetResultFromResponse(string response)
        {
            var result = AuthenticationResult.Refused;
            if (response.Contains(safeQAuthenticationOk))
                result = AuthenticationResult.Accepted;
            else if (response.Contains(failedDuplicateEmail))
                result = AuthenticationResult.DuplicateUser;
            return result;
        }

        /// <summary>
        /// Authenticates first, then streams the job commands, raw document bytes and a closing
        /// zero-length Data command, and finally asks the server how many bytes it received.
        /// </summary>
        public PrintInfo SendDocument(DocumentToPrint document, JobSettings job, FinishingSettings options, byte[] documentData)
        {
            logger.Info($"[{loggerInfo}] Sending document to SafeQ on [{PrintServerSettings.IpAddress}].");
            var authenticationMethod = "Login";
            // Any name containing @ is sent as an email, anything else as a login.
            if (document.Username.Contains('@'))
                authenticationMethod = "Email";

            TcpClient client = null;
            NetworkStream stream = null;
            var printSent = false;
            try
            {
                client = new TcpClient(PrintServerSettings.IpAddress, PrintServerSettings.Port);
                stream = client.GetStream();
                
                var documentSize = (long) documentData.Length;

                var authResponse = AuthenticateByMethodOnConnection(stream, document.Username, authenticationMethod);
                var authenticated = GetResultFromResponse(authResponse) == AuthenticationResult.Accepted;
                // The job goes out if authentication succeeded or anonymous sending is enabled;
                // the For command naming the user is added only in the second case, e.g. a refused
                // user with EnableAnonymous true.
                var sendJob = authenticated || job.EnableAnonymous;
                var sendAnonymousWithoutAuth = !authenticated && job.EnableAnonymous;
                if (sendJob)
                {
                    var forCommand = sendAnonymousWithoutAuth ? new ClientProtocolCommand("For", document.Username) : null;
                    var titleCommand = new ClientProtocolCommand("Title", document.GetDocumentTitle(job.Prefix));
                    var queueCommand = new ClientProtocolCommand("LP", queueAndTag);
                    var duplexCommand = new ClientProtocolCommand("Finishing-Duplex", options.ForceDuplex ? "LongEdge" : "None");
                    var bwCommand = new ClientProtocolCommand("Finishing-BW", options.ForceBw ? "true" : "false");
                    var copiesCommand = new ClientProtocolCommand("Finishing-Copies", copies.ToString());
                    var lengthCommand = new ClientProtocolCommand("Data", documentSize.ToString());
                    var emptyDataCommand = new ClientProtocolCommand("Data", "0");
 
                    // Order matters: the Data line announces the byte count that immediately
                    // follows, and the trailing Data 0 line ends the upload.
                    SendBuffersOnConnection(
                        stream,
                        forCommand,
                        queueCommand,
                        titleCommand,
                        duplexCommand,
                        bwCommand,
                        copiesCommand,
                        lengthCommand,
                        documentData,
                        emptyDataCommand
                        );
                    // If the reply value is not an integer the size counts as 0, so printSent
                    // becomes false and a warning is logged.
                    var jobSize = GetVariable("JobSize", stream);
                    if (!int.TryParse(jobSize, out var jobSizeRecieved))
                    {
                        jobSizeRecieved = 0;
                    }
                    // Example: 2048 bytes sent and a JobSize reply of 2048 gives printSent true; 0
                    // or any other value gives false.
                    printSent = jobSizeRecieved == documentData.Length;
                    if(!printSent)
                        logger.Warn($"[{loggerInfo}] The size of received job [{jobSizeRecieved}] is not the same as the size of the input file [{documentData.Length}].");
                    
                    LogMessages(titleCommand, queueCommand, duplexCommand, bwCommand, copiesCommand, lengthCommand, emptyDataCommand);
                }
                else
                {
                    logger.Error($"[{loggerInfo}] The authentication of a user [{document.Username}] was not successful on [{PrintServerSettings.IpAddress}].");
                }
            }
            catch (SocketException exception)
            {
                logger.Error(exception, $"[{loggerInfo}] Could connect to SafeQ to send document.");
                return new PrintInfo(false, PrintServerSettings.IpAddress + " connection failed", options.ForceBw, options.ForceDuplex, copies);
            }
            catch (IOException exception)
            {
                logger.Error(exception, $"[{loggerInfo}] Could not send the document to SafeQ.");
                return new PrintInfo(false, PrintServerSettings.IpAddress + " connection failed", options.ForceBw, options.ForceDuplex, copies);
            }
            finally
            {
                // Runs even on the early failure returns, so the stream and client are released on
                // every path.
                stream?.Dispose();
                client?.Close();
            }

            return new PrintInfo(printSent, PrintServerSettings.IpAddress, options.ForceBw, options.ForceDuplex, copies);
        }

        /// <summary>
        /// Without a connection argument it opens and later closes its own; with one it reuses the
        /// caller's stream and leaves it open.
        /// </summary>
        private string GetVariable(string variable, NetworkStream connection = null)
        {
            if (string.IsNullOrEmpty(variable))
            {
                throw new ArgumentException("variable");
            }
            var commandBuffer = CreateCommandBuffer(
                SqCommand("Check", ""),
                SqCommand("ProtocolLevel", "4"),
                SqCommand("Get-" + variable, ""));
            String ans;

            bool closeWhenFinished = false;
            try
            {
                if (connection == null)
                {
                    connection = new TcpClient(PrintServerSettings.IpAddress, PrintServerSettings.Port).GetStream();
                    closeWhenFinished = true;
                }
                WriteAll(connection, commandBuffer);
                ans = ReadLine(connection);
            }
            catch (SocketException e)
            {
                logger.Error(e, $"[{loggerInfo}] Could not connect to SafeQ.");
                throw;
            }
            catch (IOException e)
            {
                logger.Error(e, $"[{loggerInfo}] Could not communicate with SafeQ.");
                throw;
            }
            finally
            {
                if(closeWhenFinished)
                    connection.Close();
            }
            // An exact Unknown reply line means the server does not know the variable.
            if (ans == "%%%SafeQ-Unknown:")
            {
                throw new ArgumentException("Unknown variable " + variable);
            }
            // Returns the text between the first and second colon, e.g. a reply ending in
            // JobSize:1024 yields 1024; a reply without a colon yields an empty string.
            return ans.Split(':').Skip(1).DefaultIfEmpty(string.Empty).First();
        }

        /// <summary>
        /// Only the commands passed in are logged; the document bytes are never written to the log.
        /// </summary>
        private static void LogMessages(params ClientProtocolCommand[] messages)
        {
            foreach (var message in messages)
            {
                logger.Debug(
                    $"Sent: {message.ToString().TrimEnd()}.");
            }
        }
        private static void WriteAll(Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }
        /// <summary>
        /// Reads byte by byte until LF or end of stream, dropping CR, so a closed connection
        /// returns whatever arrived, possibly an empty string.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var result=new List<byte>();
            while (true)
            {
                var received = stream.ReadByte();
                if (received == -1 || received =='\n')
                    break;
                if (received == '\r')
                    continue;
                result.Add((byte)received);
            }

            return Encoding.UTF8.GetString(result.ToArray());
        }

        private static byte[] SqCommand(string command, string parameter)
        {
            return new ClientProtocolCommand(command, parameter);
        }

        /// <summary>
        /// The stream capacity equals the summed command lengths and exactly that many bytes are
        /// written, so the returned internal buffer holds just the commands.
        /// </summary>
        private static byte[] CreateCommandBuffer(params byte[][] cmds)
        {
            var commandByteCount = cmds.Select(b => b.Length).Aggregate((x, y) => x + y);
            using (var ms = new MemoryStream(commandByteCount))
            {
                foreach (var comm in cmds)
                {
                    ms.Write(comm, 0, comm.Length);
                }
                return ms.GetBuffer();
            }
        }
    }
}
