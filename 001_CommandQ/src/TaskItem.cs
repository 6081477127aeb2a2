/*
 * Runs one command through CmdExecution and retries it in place, so the queue worker sees only the
 * final Result, CmdType and Output. Execute calls executeCmd up to RetryCnt times, sleeping
 * DelayMs between attempts. Only a result from -30 to -40 or a thrown exception leads to another
 * attempt. The queue reads Result and EmptyQIfErr afterwards to decide whether to clear the
 * remaining items.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.InteropServices.ComTypes;
using System.Management;
using static CommandQ.Declaration;

namespace CommandQ
{
    public class TaskItem
    {
        private MbnApi.IMbnInterface MbnInterface { get; }
        public Cmds Cmd { get; }
        private object Input { get; set; }
        private const int ATTEMPT_COUNT = 3;
        private int RetryCnt { get; }
        private const int DELAY_MILLISECONDS = 3000;
        private int DelayMs { get; }
        public bool EmptyQIfErr { get; }
        public int CmdType { get; private set; }
        public Dictionary<string, object> Output { get; private set; }
        public int Result { get; private set; }

        public TaskItem(MbnApi.IMbnInterface mbnInterface, Cmds cmd, object input, int retryCnt = ATTEMPT_COUNT,
            int delayMs = DELAY_MILLISECONDS, bool emptyQIfErr = true)
        {
            MbnInterface = mbnInterface;
            Cmd = cmd;
            Input = input;
            RetryCnt = retryCnt;
            DelayMs = delayMs;
            EmptyQIfErr = emptyQIfErr;
        }

        /// <summary>
        /// MbnInterface stays null here and is passed to executeCmd as is.
        /// </summary>
        public TaskItem(Cmds cmd, object input, int retryCnt = ATTEMPT_COUNT, int delayMs = DELAY_MILLISECONDS, 
            bool emptyQIfErr = true)
        {
            MbnInterface = null;
            Cmd = cmd;
            Input = input;
            RetryCnt = retryCnt;
            DelayMs = delayMs;
            EmptyQIfErr = emptyQIfErr;
        }

        /// <summary>
        /// Blocks its thread during delays; with the defaults, three attempts can add up to 6000 ms
        /// of waiting. If RetryCnt is zero or less, the loop never runs and Result stays 0 with
        /// Output null.
        /// </summary>
        public void Execute()
        {
            int retry = 0;

            CmdExecution cmdExec = new CmdExecution();

            while (retry < RetryCnt)
            {
                try
                {
                    // With RetryCnt 3, the inputs are false, false, then true on the last attempt;
                    // a non-retryable result on an earlier attempt ends the loop while Input is
                    // still false.
                    if (Cmd == Cmds.CMD_ARE_READY)
                    {
                        if (retry == RetryCnt - 1)
                        {
                            Input = true;
                        }
                        else
                        {
                            Input = false;
                        }
                    }

                    Result = cmdExec.executeCmd(MbnInterface, Cmd, Input, out int cmdType, 
                        out Dictionary<string, object> output);

                    CmdType = cmdType;
                    Output = output;

                    // Other results, including other negatives, end the loop at once. For example,
                    // -35 on attempt 3 of 3 breaks with Result -35.
                    if (Result <= -30 && Result >= -40)
                    {
                        retry++;
                        _logWriter.DebugLog(
                            $"Task \"{Cmd}\" failed on attempt {retry}.");

                        if (retry < RetryCnt)
                        {
                            // No delay follows the final attempt.
                            Task.Delay(DelayMs).Wait();
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }

                }
                catch (Exception ex)
                {
                    // An exception counts as an attempt just like a retryable result, and fails
                    // the item unless a later attempt succeeds; Output keeps whatever the last
                    // completed call set.
                    Result = (int)ResultCode.FAIL;
                    retry++;
                    _logWriter.ExceptionLog($"Task \"{Cmd}\" failed on attempt {retry}. Exception: {ex.Message}");
                    if (retry < RetryCnt)
                    {
                        Task.Delay(DelayMs).Wait(); // Wait before retrying
                    }
                    else
                    {
                        break;
                    }
                }
            }



        }
    }
}
