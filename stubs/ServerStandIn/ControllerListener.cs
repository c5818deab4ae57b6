// Stand-in for the print-management server: the Controller's Ymq methods on the controller port,
// in the wire format of Ymq.Wire (configuration map, roaming controllers, user look-ups).
using System;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Ymq;

namespace ServerStandIn
{
    internal class ControllerListener : TcpServiceListener
    {
        private readonly StandIn standIn;

        public ControllerListener(StandIn standIn, int port)
            : base(standIn.Address, port, "Controller listener")
        {
            this.standIn = standIn;
        }

        protected override void Serve(TcpClient client, NetworkStream stream)
        {
            using (var reader = Wire.CreateReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Wire.Request request;
                    try
                    {
                        request = Wire.ParseRequest(line);
                    }
                    catch (Exception ex)
                    {
                        standIn.Log($"ymq: unreadable request ignored: {ex.Message}");
                        continue;
                    }

                    var reply = Answer(request);
                    Wire.WriteLine(stream, Wire.FormatReply(reply));
                    standIn.Log($"ymq {request.Method} -> {(reply.Error == null ? "ok" : "error: " + reply.Error)}");
                }
            }
        }

        private Wire.Reply Answer(Wire.Request request)
        {
            var reply = new Wire.Reply { Id = request.Id };
            try
            {
                switch (request.Method)
                {
                    case "ConfigurationService.getConfigurationAsMap":
                        var map = standIn.GetConfiguration();
                        if (map == null)
                        {
                            reply.Error = StandIn.NoConfigurationMessage;
                        }
                        else
                        {
                            reply.Result = Wire.ToJson(map);
                        }

                        break;
                    case "ConfigurationService.getNearRoamingControllerIPs":
                        reply.Result = Wire.ToJson(standIn.GetRoamingControllers());
                        break;
                    case "UserService.checkUserExists":
                        reply.Result = Wire.ToJson(standIn.UserExists(Wire.FromJson<string>(request.Body)));
                        break;
                    case "UserService.loadOrCreateUserLoginByEmail":
                        reply.Result = FindUserByEmail(Wire.FromJson<string>(request.Body));
                        break;
                    default:
                        reply.Error = $"Unknown method [{request.Method}].";
                        break;
                }
            }
            catch (Exception ex)
            {
                reply.Result = null;
                reply.Error = $"Request [{request.Method}] failed: {ex.Message}";
            }

            return reply;
        }

        /// <summary>The reply that Contracts.UsernameByEmail reads (status by enum name).</summary>
        private JToken FindUserByEmail(string email)
        {
            var logins = standIn.FindLoginsByEmail(email);
            switch (logins.Count)
            {
                case 0:
                    return new JObject { ["Status"] = "NoUserFound" };
                case 1:
                    return new JObject { ["Status"] = "UserFound", ["UserName"] = logins[0] };
                default:
                    return new JObject { ["Status"] = "DuplicateUsers" };
            }
        }
    }
}
