/*
 * Counts registered worker threads and gives each a name string, where threads registered beyond
 * the processor count in a web application get the limited name. Verify reads the current thread's
 * abort flag and name to report whether work should stop, back off or go on.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using TalviMex.Manager;

namespace TalviMex.Math
{
    public static class WorkingThread
    {

        /// <summary>
        /// Shared counter changed only inside the synchronized methods; Verify reads it without
        /// that lock.
        /// </summary>
        static int workingThreadsCount;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string Register()
        {
            workingThreadsCount++;
            if (workingThreadsCount > Environment.ProcessorCount)
            {
                // A count above the process's thread count is treated as stale and reset, e.g. 8
                // processors, count 9, 6 process threads: count becomes 1.
                if (workingThreadsCount > Process.GetCurrentProcess().Threads.Count)
                {
                    workingThreadsCount = 1;
                }
                else if (GlobalProfile.IsWebApplication)
                {
                    return "LIMITED TalviMex working thread";
                }
            }
            return "TalviMex working thread";
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Unregister()
        {
            if (workingThreadsCount > 0)
                workingThreadsCount--;
        }

        public static WorkingThreadState Verify(bool allowException = true)
        {
            // ThreadState is a flag set, so the abort bit is masked out.
            if (System.Threading.ThreadState.AbortRequested == (System.Threading.Thread.CurrentThread.ThreadState & System.Threading.ThreadState.AbortRequested))
            {
                if (!allowException)
                {
                    return WorkingThreadState.AbortRequested;
                }
                throw new GeneralException(Errors.ThreadCancel);
            }
            // A thread counts as limited only if it carries the name Register returned and
            // registrations still exceed the processor count, so it turns regular once others
            // unregister.
            if (GlobalProfile.IsWebApplication &&
               "LIMITED TalviMex working thread" == System.Threading.Thread.CurrentThread.Name &&
               workingThreadsCount > Environment.ProcessorCount)
            {
                return WorkingThreadState.LimitedResources;
            }
            return WorkingThreadState.Regular;
        }
    }
}
