/*
 * A boolean step curve that builds its own keys and lets outside code announce a requested time
 * change through an event that carries the new time.
 */
using System;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.FlatTime;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public class FlatTimeBoolCurve : FlatTimeCurve<TimeBoolKey, bool>
{
    public event EventHandler<Time> onChangeRequested;

    protected override TimeBoolKey CreateKey(Time time, bool value)
    {
        return new TimeBoolKey(time, value);
    }

    public void RaiseChangeRequested(Time newTime)
    {
        onChangeRequested?.Invoke(this, newTime);
    }
}
