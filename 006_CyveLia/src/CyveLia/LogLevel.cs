/*
 * Orders log severities from All (0) to None (6); no level takes 5.
 */
using vc.cppcli.attributes.o;
using vc.cppcli.attributes.m;

namespace CyveLia
{
namespace Datafeed
{
   public enum LogLevel
   {
      All = 0,
      Debug = 1,
      Info = 2,
      Warning = 3,
      Error = 4,
      None = 6
   };
}
}
