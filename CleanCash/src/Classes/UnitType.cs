using System;

namespace CleanCash.Classes
{
  public enum UnitType
  {
    /// <summary>Unknown unit type</summary>
    TypeUnknown = -1,
    /// <summary>Single user unit, max 6 PoSes (pre 2009)</summary>
    TypeA = 0,
    /// <summary>Multi user unit with no file storage for log data (2009-01-01 to 2009-01-09)</summary>
    TypeMultiUser = 2,
    /// <summary>Multi user unit with file storage for log data</summary>
    TypeC1 = 3,
    /// <summary>Multi user unit with file storage for log data (FLASH version)</summary>
    TypeC1F = 4
  }
}
