/*
 * HTTP verb strings, kept as constants for request code to pass.
 */
namespace detect_agent_auto_update_service
{
    public class HTTP_METHOD
    {
        public const string GET = "GET";
        public const string POST = "POST";
    }
}
