using Newtonsoft.Json;

namespace CymeNex.Common.Model.General
{
    public enum PipeMessageType
    {
        Response_TOTP = 21,
        Request_ServiceList = 22,
        Response_ServiceList = 23
    }

    /// <summary>
    /// A message between the agent and its clients over a named pipe, as JSON.
    /// </summary>
    public class PipeMessage
    {
        public PipeMessageType MessageType { get; set; }
        public string Message { get; set; }

        public string SerializeObject() => JsonConvert.SerializeObject(this);

        public static PipeMessage GetDeserializedObject(string json) => JsonConvert.DeserializeObject<PipeMessage>(json);
    }

    /// <summary>
    /// What the agent's service tells about itself to a pipe client.
    /// </summary>
    public class ServiceInfo
    {
    }
}
