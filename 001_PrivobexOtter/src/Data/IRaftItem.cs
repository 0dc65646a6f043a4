/*
 * Exposes an integer id and raw byte content for a raft item.
 */
using System;

namespace Privobex.Otter.Data
{
    public interface IRaftItem
    {
        Int32 RaftItem_Id { get; }
        Byte[] Content_Bytes { get; }
    }
}
