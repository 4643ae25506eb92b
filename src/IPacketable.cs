namespace NetworkingLibrary
{
    /// <summary>
    /// Types that can turn themselves into bytes. Packet does not accept such objects.
    /// </summary>
    public interface IPacketable
    {
        /// <summary>
        /// Get the object as bytes
        /// </summary>
        byte[] GetBytes();
    }
}
