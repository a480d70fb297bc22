/*
 * Lists the supported KNX data types of group addresses, each named by an underscore before digits
 * because a C# identifier cannot start with a digit.
 */
namespace Welsaria.Peldenor.Core.Configuration.Controller
{
  /// <summary>Supported KNX data types of group addresses.</summary>
  public enum KnxDataType
  {
    /// <summary>
    /// With no explicit values, members take their declared position rather than their digits: _1
    /// is 0 and _2 is 15.
    /// </summary>
    _1,
    _1001,
    _1002,
    _1003,
    _1004,
    _1005,
    _1006,
    _1007,
    _1008,
    _1009,
    _1010,
    _1011,
    _1012,
    _1013,
    _1014,
    _2,
    _3,
    _3007,
    _4,
    _5,
    _5001,
    _5003,
    _6,
    _7,
    _8,
    _9,
    _9001,
    _10,
    _11,
    _12,
    _13,
    _14,
    _15,
    _16,
    _16002,
    _29,
    _232,
    _232600,
    _255
  }
}
