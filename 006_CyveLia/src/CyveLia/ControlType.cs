/*
 * Numbers datafeed control events for connection, service and aggregation states, with UNKNOWN as
 * the zero default.
 */
using vc.cppcli.attributes.m;


namespace CyveLia
{
namespace Datafeed
{
    public enum ControlType
    {
        UNKNOWN = 0,
        DISCONNECTED = 1,
        CONNECTED = 2,
        SERVICE_ENABLE = 3,
        SERVICE_DISCONNECT = 4,
        SERVICE_DISABLE = 5,
        TERMINATE = 6,
        AGGREGATION_ENABLE = 7,
        AGGREGATION_DISABLE = 8
    };
}
}
