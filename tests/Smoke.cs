using System.Collections.Generic;
using CommandQ;
using Xunit;

public class Smoke
{
    [Fact]
    public void InvalidCommandIsRejected()
    {
        Declaration._logWriter = new LogWriter.FileLogWriter();
        TaskItem item = new TaskItem(Declaration.Cmds.CMD_INVALID, null, 1, 0);
        item.Execute();
        Assert.Equal((int)Declaration.ResultCode.INVALID_COMMAND, item.Result);
    }
}
