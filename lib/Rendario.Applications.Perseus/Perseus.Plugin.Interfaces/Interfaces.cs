using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public enum MicroscopeConnectionState
    {
        Disconnected,
        ConnectingGood,
        ConnectingMessage,
        Connected
    }

    /// <summary>
    /// A plugin: its guid, whether it is active, and the services it offers.
    /// </summary>
    public interface IPlugin
    {
        Guid Guid { get; }

        bool Active { get; }

        IEnumerable<T> GetServices<T>();
    }
}
