/*
 * Lists datafeed error codes: zero means success, every failure is negative.
 */
using System;
using vc.cppcli.attributes.o;
using vc.cppcli.attributes.m;

namespace CyveLia
{
namespace Datafeed
{
    public enum ErrorCode
    {
        NoError = 0,
        Unknown = -51,
        NoServ = -52,
        NotFound = -53,
        Rename = -54,
        Exists = -56,
        Limit = -57,
        Protocol = -58,
        Inval = -59,
        Resource = -60,
        NoConn = -61,
        Version = -62,
        Shutdown = -63,
        Access = -64,
        /// <summary>
        /// TimedOut fills the -55 gap, so failure codes run contiguously from -51 to -64.
        /// </summary>
        TimedOut = -55
    };
}
}
