/*
 * Package location; Memory is 1 and SdCard is 2, so the values do not follow declaration order.
 */
using System;

namespace Elvidor.Phone
{
    public enum PackageStorage
    {
        SdCard =2,
        Memory=1,
    }
}
