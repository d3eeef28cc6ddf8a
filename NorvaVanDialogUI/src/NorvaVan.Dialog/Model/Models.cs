/*
 * Defines the data shapes passed between the agent and the dialog app. These are the request,
 * which names the dialog and carries its timeout and JSON input, and the answer, with the clicked
 * button and any output. The file also holds inputs for a custom message box, Wi-Fi details and a
 * generic result wrapper.
 */
using NorvaVan.Dialog.Constants;
using System.Collections.Generic;

namespace NorvaVan.Dialog.Model
{
    public enum MessageTypeEnum
    {
        Information,
        /// <summary>
        /// Message is an alias of Information, so both have the value 0. Warning still follows as
        /// 1.
        /// </summary>
        Message = Information,
        Warning,
        Error,
        Success
    }

    /// <summary>
    /// What the agent asks: the dialog to show, its timeout and its input as JSON.
    /// </summary>
    public class DialogInfo
    {
        public DialogTypeEnum DialogType { get; set; }
        /// <summary>
        /// Being a ushort, the timeout ranges from 0 to 65535 seconds.
        /// </summary>
        public ushort TimeoutInSeconds { get; set; }
        /// <summary>
        /// JSON text whose shape depends on DialogType.
        /// </summary>
        public string InputData { get; set; }
    }

    /// <summary>
    /// The user's answer.
    /// </summary>
    public class DialogOutput
    {
        public string ClickedButton { get; set; }
        /// <summary>
        /// Typed as object, so any output can be serialized. Read back through Newtonsoft, it
        /// arrives as a JSON token rather than its original type.
        /// </summary>
        public object OutputData { get; set; }
    }

    public class CustomMessageBoxInput
    {
        public MessageTypeEnum MessageType { get; set; }
        public List<MessageDetail> Message { get; set; }
        public List<ButtonDetail> DialogButtons { get; set; }
        public bool DisableClose { get; set; }
        public ushort TimeoutInSeconds { get; set; }
        public string TopHeader { get; set; }
        public string WindowTitle { get; set; }
    }

    public class MessageDetail
    {
        public string Message { get; set; }
        public bool IsBold { get; set; }
    }

    public class ButtonDetail
    {
        public string Name { get; set; }
        public bool IsDestructive { get; set; }
    }
}

namespace NorvaVan.Dialog.Model.IntelVPro
{
    public class VProWifiInfoDialogOutput
    {
        public string Name { get; set; }
        public string SSID { get; set; }
        public string WifiPassword { get; set; }
        public string SecurityType { get; set; }
        public string EncryptionMethod { get; set; }
    }
}

namespace NorvaVan.Dialog.Model.Inputs
{
    public class ResultOutput<T>
    {
        /// <summary>
        /// Result is set here but can still be reassigned afterwards.
        /// </summary>
        public ResultOutput(T result)
        {
            Result = result;
        }

        public T Result { get; set; }
    }
}
