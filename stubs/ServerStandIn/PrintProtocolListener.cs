// Stand-in for the print-management server: the version-5 line protocol on the print port.
// Lines are "%%%SafeQ-<Command>:<Param>\n" (UTF-8, '\r' ignored). Email/Login then
// Get-Authentication answer OK, FAILED DUPLICATE EMAIL or FAILED; For, LP, Title and
// Finishing-* describe a job; "Data:<n>" is followed by n raw bytes and "Data:0" ends the job,
// which is stored as <jobs>/<guid>.pdf and .json; Get-JobSize answers the size stored last.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStandIn
{
    internal class PrintProtocolListener : TcpServiceListener
    {
        private const string prefix = "%%%SafeQ-";

        private readonly StandIn standIn;

        public PrintProtocolListener(StandIn standIn, int port)
            : base(standIn.Address, port, "Print protocol listener")
        {
            this.standIn = standIn;
        }

        protected override void Serve(TcpClient client, NetworkStream stream)
        {
            var input = new ByteReader(stream);
            var session = new Session();
            var answered = 0;

            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (!line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    standIn.Log($"print: line ignored [{line}]");
                    continue;
                }

                var text = line.Substring(prefix.Length);
                var colon = text.IndexOf(':');
                var command = colon < 0 ? text : text.Substring(0, colon);
                var parameter = colon < 0 ? string.Empty : text.Substring(colon + 1);

                var answer = Handle(session, command, parameter, input);
                if (answer != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(prefix + answer + "\n");
                    stream.Write(bytes, 0, bytes.Length);
                    answered++;
                    standIn.Log($"print {command}:{parameter} -> {answer}");
                }
            }

            if (answered == 0 && session.JobsStored == 0)
            {
                standIn.Log("print: connection closed without a request (availability check)");
            }
        }

        /// <summary>Acts on one command; gives the answer line (without the prefix) or null.</summary>
        private string Handle(Session session, string command, string parameter, ByteReader input)
        {
            switch (command)
            {
                case "Check":
                case "ProtocolLevel":
                    return null;
                case "Email":
                case "Login":
                    session.Names[command] = parameter;
                    return null;
                case "Get-Authentication":
                    return "Authentication:" + Authenticate(session, parameter);
                case "For":
                case "LP":
                case "Title":
                case "Finishing-Duplex":
                case "Finishing-BW":
                case "Finishing-Copies":
                    session.OpenJob()[command] = parameter;
                    return null;
                case "Data":
                    ReceiveData(session, parameter, input);
                    return null;
                case "Get-JobSize":
                    return "JobSize:" + session.LastJobSize;
                default:
                    if (command.StartsWith("Get-", StringComparison.Ordinal))
                    {
                        return "Unknown:";
                    }

                    standIn.Log($"print: unknown command ignored [{command}:{parameter}]");
                    return null;
            }
        }

        private string Authenticate(Session session, string method)
        {
            session.Names.TryGetValue(method, out var name);
            if (method == "Login" && standIn.UserExists(name))
            {
                session.AuthenticatedUser = name;
                return "OK";
            }

            if (method == "Email")
            {
                var logins = standIn.FindLoginsByEmail(name);
                if (logins.Count == 1)
                {
                    session.AuthenticatedUser = logins[0];
                    return "OK";
                }

                if (logins.Count > 1)
                {
                    return "FAILED DUPLICATE EMAIL";
                }
            }

            return "FAILED";
        }

        private void ReceiveData(Session session, string parameter, ByteReader input)
        {
            if (!long.TryParse(parameter.Trim(), out var length) || length < 0 || length > int.MaxValue)
            {
                throw new InvalidDataException($"Bad data length [{parameter}].");
            }

            if (length > 0)
            {
                var data = input.ReadBytes((int)length);
                session.OpenJob();
                session.Data.Write(data, 0, data.Length);
                return;
            }

            if (session.Job == null)
            {
                // "Data:0" with no job open: nothing to end.
                return;
            }

            var id = Guid.NewGuid();
            var document = session.Data.ToArray();
            session.Job.TryGetValue("For", out var forUser);
            var info = new JObject
            {
                ["Id"] = id.ToString(),
                ["Title"] = Value(session.Job, "Title"),
                ["UserName"] = string.IsNullOrEmpty(forUser) ? session.AuthenticatedUser : forUser,
                ["AuthenticatedUser"] = session.AuthenticatedUser,
                ["Queue"] = Value(session.Job, "LP"),
                ["FinishingDuplex"] = Value(session.Job, "Finishing-Duplex"),
                ["FinishingBW"] = Value(session.Job, "Finishing-BW"),
                ["FinishingCopies"] = Value(session.Job, "Finishing-Copies"),
                ["Size"] = document.Length
            };

            standIn.SaveJob(id, document, info.ToString(Formatting.Indented));
            session.LastJobSize = document.Length;
            session.JobsStored++;
            session.Job = null;
            standIn.Log($"print: job {id} stored ({document.Length} bytes)");
        }

        private static string Value(Dictionary<string, string> job, string key)
        {
            return job.TryGetValue(key, out var value) ? value : null;
        }

        private class Session
        {
            public readonly Dictionary<string, string> Names = new Dictionary<string, string>();
            public string AuthenticatedUser;
            public Dictionary<string, string> Job;
            public MemoryStream Data;
            public long LastJobSize;
            public int JobsStored;

            public Dictionary<string, string> OpenJob()
            {
                if (Job == null)
                {
                    Job = new Dictionary<string, string>();
                    Data = new MemoryStream();
                }

                return Job;
            }
        }

        /// <summary>Reads lines and raw bytes from the same stream.</summary>
        private class ByteReader
        {
            private readonly Stream stream;
            private readonly byte[] buffer = new byte[8192];
            private int position;
            private int count;

            public ByteReader(Stream stream)
            {
                this.stream = stream;
            }

            /// <summary>A line without '\r' and '\n'; null at the end of the stream.</summary>
            public string ReadLine()
            {
                var line = new MemoryStream();
                while (true)
                {
                    if (!Fill())
                    {
                        return line.Length == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
                    }

                    var next = buffer[position++];
                    if (next == '\n')
                    {
                        return Encoding.UTF8.GetString(line.ToArray());
                    }

                    if (next != '\r')
                    {
                        line.WriteByte(next);
                    }
                }
            }

            public byte[] ReadBytes(int length)
            {
                var result = new byte[length];
                var done = 0;
                while (done < length)
                {
                    if (!Fill())
                    {
                        throw new EndOfStreamException($"Connection closed after {done} of {length} data bytes.");
                    }

                    var chunk = Math.Min(length - done, count - position);
                    Buffer.BlockCopy(buffer, position, result, done, chunk);
                    position += chunk;
                    done += chunk;
                }

                return result;
            }

            private bool Fill()
            {
                if (position < count)
                {
                    return true;
                }

                position = 0;
                count = stream.Read(buffer, 0, buffer.Length);
                return count > 0;
            }
        }
    }
}
