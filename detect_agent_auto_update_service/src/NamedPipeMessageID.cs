/*
 * Holds the string message IDs sent over the pipe to the agent service.
 */
namespace detect_agent_auto_update_service
{
    public class NamedPipeMessageID
    {
        public const string UNINSTALL_AUTO_UPDATE_SERVICE = "UNINSTALL_AUTO_UPDATE_SERVICE";
        public const string GET_CURRENT_VERSION = "GET_CURRENT_VERSION";
        public const string GET_NEW_VERSION = "GET_NEW_VERSION";
    }
}
