namespace Entities.Animation.Curves
{
    /// <summary>
    /// A curve that evaluates to a value of a given type at a position of a given type.
    /// </summary>
    public interface ICurveTypedEvaluater<TTime, TVal>
    {
        TVal Evaluate(TTime time);
    }
}
