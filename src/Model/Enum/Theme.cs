using System;

namespace TivaCUpdater.Model.Enum
{
    /// <summary>
    /// Default is 0, so an unset Theme field reads as Default.
    /// </summary>
    public enum Theme
    {
        Default = 0,
        QuavinexRelease = 1,
        Foobar = 2,
    }
}
