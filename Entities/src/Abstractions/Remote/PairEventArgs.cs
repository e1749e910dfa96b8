using System;

namespace Entities.Abstractions.Remote
{
    /// <summary>
    /// Raised by a <see cref="IJalvorixGenericDevice"/> when it is paired or unpaired.
    /// </summary>
    public class PairEventArgs : EventArgs
    {
    }
}
