namespace NetworkingLibrary
{
    /// <summary>
    /// Types that can turn themselves into bytes. Packet takes such objects as the bytes their
    /// GetBytes returns.
    /// </summary>
    public interface IPacketable
    {
        /// <summary>
        /// Get the object as bytes
        /// </summary>
        byte[] GetBytes();
    }
}
