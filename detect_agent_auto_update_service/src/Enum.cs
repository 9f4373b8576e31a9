/*
 * Declares the enumerations for log levels, operation outcome codes, HTTP request body formats and
 * the text encodings for requests.
 */
namespace detect_agent_auto_update_service
{
    public enum LOG_TYPE_ENUM
    {
        DEBUG,
        INFO,
        ERROR
    }
    internal enum RESULT_ENUM
    {
        RS_OK,
        RS_FAIL,
        RS_FAILED_NOT_LOGIN,
        RS_EXCEPTION,
        RS_TIMEOUT
    }
    internal enum HTTP_CONTENT_TYPE
    {
        JSON,
        FORM_DATA,
        FORM_URLENCODED,
        FILE_FORM_DATA
    }
    internal enum HTTP_CONTENT_ENCODING
    {
        UTF8,
        ASCII,
        SHIFT_JIS,
    }
}
