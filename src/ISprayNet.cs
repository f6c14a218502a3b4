using System;

namespace BigWalkSprays
{
    /// <summary>
    /// Abstraction over the networking transport for spray sync.
    /// </summary>
    public interface ISprayNet
    {
        /// <summary>
        /// Send a spray payload to all other connected clients.
        /// </summary>
        void Broadcast(byte[] payload);

        /// <summary>
        /// Poll for received messages.
        /// </summary>
        void Tick();

        /// <summary>
        /// Fired when a payload is received from a remote peer.
        /// </summary>
        event Action<byte[]> OnReceive;
    }
}
