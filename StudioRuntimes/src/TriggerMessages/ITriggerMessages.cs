namespace StudioRuntimes.TriggerMessages
{
    /// <summary>
    /// Sending and receiving of recording start/stop trigger messages over UDP.
    /// </summary>
    public interface ITriggerMessages
    {
        bool receiveTriggerMessages { get; }
        bool sendTriggerMessages { get; }
        int triggerPort { get; }

        void UpdateTriggerMessagesData(bool sendTriggerMessages, bool receiveTriggerMessages, int triggerPort);
        void StopTriggerMessages();
    }
}
