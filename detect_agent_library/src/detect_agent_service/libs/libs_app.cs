using System;

namespace detect_agent_service.libs
{
    /// <summary>
    /// Gives the machine's own base id; device_identity appends the stored suffix that tells
    /// cloned machines apart.
    /// </summary>
    internal class libs_app
    {
        public string GetDeviceId()
        {
            return Environment.MachineName;
        }
    }
}
