/*
 * Fixed names for the two services, their named pipe IDs and the desktop app, shared so that every
 * component refers to the same strings.
 */
namespace detect_agent_auto_update_service
{
    public class Constants
    {
        public const string DetectAgentServiceName = "DetectAgentService";
        public const string DetectAgentServiceNamedPipeServerID = "detect_agent_named_pipe_lib";
        public const string DetectAgentAutoUpdateServiceName = "DetectAgentAutoUpdateService";
        public const string DetectAgentInteractDesktopNamedPipeServerID = "detect_agent_named_pipe_interact_desktop";
        public const string DetectAgentInteractDesktopAppName = "detect_agent_interact_desktop";
    }
}
