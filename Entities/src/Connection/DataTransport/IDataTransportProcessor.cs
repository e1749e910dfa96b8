using System;

namespace Entities.Connection.DataTransport
{
    /// <summary>
    /// Raises the objects built from the data a transport received.
    /// </summary>
    public interface IDataTransportProcessor<T>
    {
        event EventHandler<DataTransportResult<T>> onDataProcessed;
    }
}
