/*
 * Keeps one lazily created client named-pipe connection to a local service, sends encrypted
 * requests and turns replies into UpdateReceived events. Start and RestartPipe open the connection
 * on a background task, and CreateClientPipe wires the data and close handlers before connecting.
 * When the pipe closes, the handler clears its state and calls Start again, so the connection
 * keeps rebuilding itself. Listeners read lastUpdateType after the event to learn what happened.
 */
using CymeNex.Common.Encryption;
using CymeNex.Common.Helpers.CommonUtil;
using CymeNex.Common.Logs;
using CymeNex.Common.Model.General;
using CymeNex.Common.NamedPipes;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OneAuthClient.Helper
{
    class SendTOTPRequest
    {
        /// <summary>
        /// Lazy builds the single instance on first access to Instance, and the private constructor
        /// stops any other instance.
        /// </summary>
        private static readonly Lazy<SendTOTPRequest> lazy =
        new Lazy<SendTOTPRequest>(() => new SendTOTPRequest());

        public static SendTOTPRequest Instance { get { return lazy.Value; } }

        private ClientPipe clientPipe = null;
		public ServiceInfo ServiceInfo { get; private set; }

		/// <summary>
		/// 0 after a start or connect, -1 after the pipe closes, otherwise the int value of the
		/// last received message type.
		/// </summary>
		public int lastUpdateType;

		public event EventHandler<EventArgs> UpdateReceived;

		public enum PipeState
		{
			Unknown = 0,
			WaitingForService,
			Connected
		}

		private SendTOTPRequest()
        {
            
        }

        public void Start()
        {
            lastUpdateType = 0;

            Task.Run(() => CreateClientPipe());
        }

        /// <summary>
        /// With a live pipe, closing it lets ClientPipe_PipeClosed clear the field and call Start,
        /// so both branches end with a new pipe.
        /// </summary>
        public void RestartPipe()
        {
            if (clientPipe != null)
                clientPipe.Close();
            else 
                Task.Run(() => CreateClientPipe());
        }

        /// <summary>
        /// Unknown while no pipe object exists, Connected once it reports connected, and
        /// WaitingForService when it exists but isn't connected yet.
        /// </summary>
        public PipeState GetPipeState()
        {
			PipeState pipeState = PipeState.Unknown;

			if (clientPipe != null)
			{
				if (clientPipe?.isConnected ?? false)
				{
					pipeState = PipeState.Connected;
				}
				else
				{
					pipeState = PipeState.WaitingForService;
				}
			}
			return pipeState;
        }

		void CreateClientPipe()
        {
            LogsManager.Log("Create Notification pipe called");
            // The null check keeps a repeated call from building a second pipe.
            if (clientPipe == null)
            {
                LogsManager.Log("Creating new pipe");
                clientPipe = new ClientPipe(".", "com.norvavan.service", (p) =>
                {
                    p.StartStringReaderAsync();
                }, ClientPipe_Connected);
                this.clientPipe.DataReceived += ClientPipe_DataReceived;
                this.clientPipe.PipeClosed += ClientPipe_PipeClosed;
                this.clientPipe.Connect(5000);
            }
        }

        public void SendTOTP(string requestID, string serviceID)
        {
            string userSID = OneAuthHelper.CurrentUserSID;
            if (string.IsNullOrWhiteSpace(userSID))
            {
                userSID = Util.GetCurrentUserSIDULevel();
            }

			LogsManager.Log("Sending confirm topt request for logged in user " + userSID);

			// The fields are joined with semicolons; for example, request "r1" and service "s2"
			// give "r1;s2;" followed by the SID.
			SendMessage(PipeMessageType.Response_TOTP, requestID + ";" + serviceID + ";" + userSID);
        }

        public void SendFetchServiceList()
        {
            SendMessage(PipeMessageType.Request_ServiceList, OneAuthHelper.CurrentUserSID);
        }

        /// <summary>
        /// The message is encrypted before the connection is checked. If the pipe is missing or not
        /// connected, it is dropped with no notice, and write errors are logged rather than thrown.
        /// </summary>
        void SendMessage(PipeMessageType messageType, string message)
        {
            PipeMessage pipeMessage = new PipeMessage { MessageType = messageType, Message = message};
            string serialized_data = SymmetricKeyEncryptionHelper.EncryptString(pipeMessage.SerializeObject());

            LogsManager.Log("Sending Message from Notification Pipe");
            try
            {
                if (clientPipe?.isConnected??false)
                {
                    if(clientPipe?.isDisconnected==false)
                        clientPipe?.WriteString(serialized_data);
                }
            }
            catch (Exception exception)
            {
                LogsManager.Log("Exception while trying to write message to pipe: " + exception);
            }

            return;
        }

        private void ClientPipe_Connected(object sender, EventArgs e)
        {
			LogsManager.Log("Notification Pipe Connected");
			lastUpdateType = 0;
			UpdateReceived?.Invoke(sender, EventArgs.Empty);
		}

		private void ClientPipe_PipeClosed(object sender, EventArgs e)
		{
			LogsManager.Log("Notification Pipe Closed");
			// Clearing the field before Start lets CreateClientPipe pass its null check and build
			// a fresh pipe.
			clientPipe = null;
            ServiceInfo = null;
			Start();
			// This is set after Start, which resets the value to 0, so listeners see -1 for a
			// close.
			lastUpdateType = -1;
			UpdateReceived?.Invoke(sender, EventArgs.Empty);
        }

        private void ClientPipe_DataReceived(object sender, PipeEventArgs e)
        {
            if (e.String != null)
            {
                try
                {
                    string serialized_data = SymmetricKeyEncryptionHelper.DecryptString(e.String);
                    var pipeMessage = PipeMessage.GetDeserializedObject(serialized_data);

                    LogsManager.Log("Notification pipe data received");
                    lastUpdateType = (int)pipeMessage.MessageType;

                    // Only a service-list reply reloads the user's SID and data, after a
                    // half-second pause, before listeners are notified.
                    if (pipeMessage.MessageType == PipeMessageType.Response_ServiceList)
                    {
						Thread.Sleep(500);
						OneAuthHelper.GetUserSID();
						OneAuthHelper.one_authData = OneAuthHelper.GetOneAUthInfoForCurrentUser();
					}
					UpdateReceived?.Invoke(sender, EventArgs.Empty);

                }
                catch (Exception exception)
                {
                    // A decrypt or parse failure is logged, and UpdateReceived isn't raised for
                    // that message.
                    LogsManager.Log(exception);
                }
            }
        }

    }
}
