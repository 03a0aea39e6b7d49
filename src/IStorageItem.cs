/*
 * Contract for items that ListStorage stores, finds and removes by order id.
 */
using System;

namespace iikoConnectorForSymelin
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
