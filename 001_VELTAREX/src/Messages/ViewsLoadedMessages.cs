/*
 * Message payload that pairs an untyped object with a list of byte arrays.
 */
using System.Collections.Generic;

namespace VELTAREX.Messages
{
    public class ViewsLoadedMessages
    {
        public object Data { get; set; }
        public List<byte[]> DataLoaded { get; set; }
    }
}
