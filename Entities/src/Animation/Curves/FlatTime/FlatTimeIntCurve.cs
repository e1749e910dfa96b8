/*
 * An integer step curve that builds its own keys and lets outside code announce a requested time
 * change through an event that carries the new time.
 */
using System;
using Entities.Animation.Keys.TimeKeys;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Curves.FlatTime;

[Obsolete("Replaced by new AnimX based curves.")]
[MessagePackObject]
public class FlatTimeIntCurve : FlatTimeCurve<TimeIntKey, int>
{
    public event EventHandler<Time> onChangeRequested;

    protected override TimeIntKey CreateKey(Time time, int value)
    {
        return new TimeIntKey(time, value);
    }

    public void RaiseChangeRequested(Time newTime)
    {
        onChangeRequested?.Invoke(this, newTime);
    }
}
