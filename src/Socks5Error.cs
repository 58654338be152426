/*
 * Byte-sized failure codes for a SOCKS5 exchange, numbered in declaration order from zero, where
 * zero is an unknown error.
 */
namespace libctxutilsWinDotNet
{
    public enum Socks5Error : byte
    {
        UNKNOWN_ERROR = 0,
        GENERAL_SERVER_FAILURE,
        RULESET_PROHIBITS,
        NETWORK_UNREACHABLE,
        HOST_UNREACHABLE,
        CONNECTION_REFUSED,
        TTL_EXPIRED,
        UNSUPPORTED_COMMAND,
        UNSUPPORTED_ADDRESS_TYPE,
        BAD_SOCKET_SUPPLIED,
        PROXY_UNABLE_TO_COMPLY,
        PREMATURE_EOF
    }
}
