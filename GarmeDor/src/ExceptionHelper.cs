/*
 * Decides whether an exception is an expected failure while a socket starts: true for the cases
 * below, false for anything else. WebSocketException, IOException and HttpRequestException count
 * only with the exact HResult values checked. OperationCanceledException, which also covers
 * TaskCanceledException, and ObjectDisposedException count whatever their details. Only the
 * exception itself is tested, not its inner exceptions.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.IO;

namespace GarmeDor
{
    internal static class ExceptionHelper
    {
        internal static bool IsKnownException(Exception exception)
        {
            // StartAsync socket ConnectionClosedPrematurely
            if (exception is WebSocketException webSocketException)
            {
                // Both the error code and the HResult must match; a prematurely closed connection
                // with another HResult is not treated as known.
                if (webSocketException.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely &&
                    webSocketException.HResult == -2147467259)
                {
                    return true;
                }
            }

            // StartAsync socket ssl timeout
            if (exception is IOException ioException)
            {
                if (ioException.HResult == -2146232800)
                {
                    return true;
                }
            }
            
            // StartAsync socket ssl timeout
            if (exception is HttpRequestException httpRequestException)
            {
                if (httpRequestException.HResult == -2146233088)
                {
                    return true;
                }
            }

            // StartAsync socket TimeoutException
            if (exception is OperationCanceledException)
            {
                return true;
            }

            // StartAsync socket ObjectDisposedException
            if (exception is ObjectDisposedException)
            {
                return true;
            }

            return false;
        }
    }
}
