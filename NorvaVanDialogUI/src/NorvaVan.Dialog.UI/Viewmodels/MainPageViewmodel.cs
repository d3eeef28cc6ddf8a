/*
 * A view model for a dialog's main page that fills its header and window title from a message-box
 * input passed to the constructor. The constructor stores the input and calls Initialize, which
 * copies the header and picks a window title. If the input gives no usable title, the title is
 * derived from the message type. Each step catches and logs its own exceptions, so failures leave
 * properties unset instead of stopping construction. The two overrides only write a log line.
 */
using NorvaVan.Dialog.Model;
using BambooLog = NorvaVan.Bamboo.Logs.Bamboo;

namespace NorvaVan.Dialog.UI.Viewmodels
{
    public class MainPageViewmodel : ViewmodelBase
    {
        #region Properties
        /// <summary>
        /// Set once in the constructor and read only by Initialize; it may be null, which
        /// Initialize checks for.
        /// </summary>
        private CustomMessageBoxInput _dialogInput;

        private string _topHeader;
        public string TopHeader {
            get => _topHeader;
            set
            {
                _topHeader = value;
                OnPropertyChanged();
            }
        }

        private string _windowTitle;
        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                _windowTitle = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region Public Methods
        public override void CleanUpResources()
        {
            try
            {
                BambooLog.LogInfo("Clean up resources");
            }
            catch (System.Exception ex)
            {
                BambooLog.LogException(ex);
            }
        }

        public override void PerformBuildSpecificOperations()
        {
            try
            {
                BambooLog.LogInfo("Perform build specific operations");
            }
            catch (System.Exception ex)
            {
                BambooLog.LogException(ex);
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Any exception is logged and swallowed, so an instance is always returned, possibly with
        /// TopHeader and WindowTitle still null.
        /// </summary>
        public MainPageViewmodel(CustomMessageBoxInput dialogInput)
        {
            try
            {
                BambooLog.LogInfo("Ctor");
                _dialogInput = dialogInput;
                this.Initialize();
            }
            catch (System.Exception ex)
            {
                BambooLog.LogException(ex);
            }
        }

        #endregion

        #region Methods
        private void Initialize()
        {
            try
            {
                // Returning here leaves both properties at their null defaults, so no change
                // notification is raised.
                if (_dialogInput == null)
                {
                    BambooLog.LogError("Dialog input is NULL");
                    return;
                }

                this.TopHeader = _dialogInput.TopHeader;
                // A null, empty or whitespace title falls back to the type name; for example,
                // WindowTitle "  " with MessageType Warning yields "Warning", while "Saved" is
                // used as given.
                this.WindowTitle = string.IsNullOrWhiteSpace(_dialogInput.WindowTitle) ?
                                    GetWindowTitle(_dialogInput.MessageType) : _dialogInput.WindowTitle;
            }
            catch (System.Exception ex)
            {
                BambooLog.LogException(ex);
            }
        }

        /// <summary>
        /// Maps each of the four handled enum values to its same-named string.
        /// </summary>
        private string GetWindowTitle(MessageTypeEnum messageType)
        {
            try
            {
                BambooLog.LogInfo($"Message type is: {messageType}");
                switch (messageType)
                {
                    case MessageTypeEnum.Message:
                        return "Message";
                    case MessageTypeEnum.Warning:
                        return "Warning";
                    case MessageTypeEnum.Error:
                        return "Error";
                    case MessageTypeEnum.Success:
                        return "Success";
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                BambooLog.LogException(ex);
            }

            // Reached when the switch hits its default case or when an exception is caught, so any
            // unmatched value gets "Message".
            return "Message";
        }
        #endregion
    }
}
