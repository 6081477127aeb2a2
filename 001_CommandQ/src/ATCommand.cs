/*
 * Holds one AT request: its id, command text and reply lines.
 */
using System.Collections.Generic;

namespace CommandQ
{
    public class ATCommand
    {
        public uint reqId;
        public string cmd;
        public List<string> response;
    };
}
