#region TalviMex

using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using TalviMex.Manager;
using TalviMex.Math;

namespace TalviMex.Math
{
    /// <summary>
    /// Counts registered working threads and hands out thread names; Verify relies on the exact
    /// name string Register returns.
    /// </summary>
    public static class WorkingThread
    {

        static int WorkingThreadsCount;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string Register()
        {
            WorkingThreadsCount = ((WorkingThreadsCount + 1));
            if (((WorkingThreadsCount) > (Environment.ProcessorCount)))
            {
                ProcessThreadCollection threads = System.Diagnostics.Process.GetCurrentProcess().Threads;
                // A count above the process's own thread count cannot be real, so it is reset to 1
                // and the thread gets the regular name.
                if (((WorkingThreadsCount) > (threads.Count)))
                {
                    WorkingThreadsCount = 1;
                }
                else if (true == GlobalProfile.IsWebApplication)
                {
                    // Verify compares against this exact text, so both literals must stay
                    // identical.
                    return "LIMITED TalviMex working thread";
                }
            }
            return "TalviMex working thread";
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Unregister()
        {
            // Guarded so extra Unregister calls never drive the count below zero.
            if (WorkingThreadsCount > 0)
                WorkingThreadsCount--;
        }

        public static WorkingThreadState Verify(bool allowException = true)
        {
            // ThreadState is a flag set, so the abort bit is masked out rather than compared
            // directly.
            if ((System.Threading.ThreadState.AbortRequested == (System.Threading.Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested)))
            {
                if (!allowException)
                {
                    return WorkingThreadState.AbortRequested;
                }
                throw new GeneralException(Errors.ThreadCancel);
            }
            if (true == GlobalProfile.IsWebApplication &&
               "LIMITED TalviMex working thread" == System.Threading.Thread.CurrentThread.Name &&
               WorkingThreadsCount > Environment.ProcessorCount)
            {
                return WorkingThreadState.LimitedResources;
            }
            return WorkingThreadState.Regular;
        }
    }
}
#endregion
