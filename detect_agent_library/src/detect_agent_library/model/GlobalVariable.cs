/*
 * Holds a shared address list and converts IPv4 addresses between dotted strings and 32-bit
 * unsigned integers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace detect_agent_library.model {
    public static class GlobalVariable {
        public static List<string> ipscan = new List<string>();
    }

    public static class IpHelpers {
        public static string ToIpString(this uint value) {
            uint bitmask = 0xFF000000;
            string[] parts = new string[4];
            for (int i = 0; i < 4; i++) {
                // Masks one byte from the top down and shifts it to the low end; 0xC0A80001 gives
                // 192, 168, 0, 1.
                uint temp = (value & bitmask) >> ((3 - i) * 8);
                bitmask >>= 8;
                parts[i] = temp.ToString(CultureInfo.InvariantCulture);
            }
            return String.Join(".", parts);
        }
        public static uint ParseIp(this string ipAddress) {
            string[] ipAddressParts = ipAddress.Split('.');
            uint value = 0;
            for (int i = 0; i < 4; i++) {
                value = value << 8;
                value = value + uint.Parse(ipAddressParts[i]);
            }

            return value;
        }
    }
}
