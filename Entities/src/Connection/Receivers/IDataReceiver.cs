using System;
using System.Threading.Tasks;

namespace Entities.Connection.Receivers
{
    /// <summary>
    /// Anything that receives data and can be aborted and disposed.
    /// </summary>
    public interface IReceiver : IDisposable
    {
        Task<bool> Abort();
    }

    public interface IDataReceiver : IReceiver
    {
        bool isListening { get; }

        Task<bool> StartListening(int port);
    }

    public interface IDataReceiver<T> : IDataReceiver
    {
        event EventHandler<T> onDataReceived;
    }
}
