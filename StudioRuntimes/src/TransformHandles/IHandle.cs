namespace StudioRuntimes.TransformHandles
{
    /// <summary>
    /// A value edited continuously (a drag) and committed as one undoable command, or cancelled.
    /// </summary>
    public interface IHandle<T>
    {
        void InitiateContinuousUpdates();
        void UpdateContinuous(T newValue);
        void Commit();
        void Cancel();
        T GetCurrentValue();
        bool HasValueChanged();
    }
}
